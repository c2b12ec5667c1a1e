/*
 * Turns the parse tree of a grammar description into scanner and LALR parser tables.
 * Semantics_START handles one tree section after another in a fixed order: parameters, then
 * charsets (registered, defaulted, then evaluated), then terminals, each compiled into its own
 * NFA, then productions, which become a graph of DynamicParseObject nodes under a synthetic start
 * production. Unreachable productions are then dropped and terminal ids renumbered. If no error
 * was recorded, the NFAs are merged by subset construction into DFAStateNodes; in mode 0 the LR
 * item sets, FIRST/FOLLOW sets and LR table are also built and packed into a CompilerInput. The
 * lists held as fields are shared by all these steps, and list positions double as ids in the
 * generated tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Renberel.Compilers;
using System.Windows.Forms;

namespace Renberel.Compilers.VisualBNF
{
	public class Semantics
	{
		/// <summary>
		/// Name of the production hung under the synthetic start production. An Entry parameter
		/// replaces this default, and if no production has that name, SE1005 is reported.
		/// </summary>
		public string EntryProductionName = "BNF";
		/// <summary>
		/// Set by both AddError overloads, warnings included. If it is true when Semantics_START
		/// reaches its check, no DFA or LR tables are built and the returned CompilerInput stays
		/// empty.
		/// </summary>
		private bool semanticError = false;
		/// <summary>
		/// Set only when the CaseInsensitive parameter has the exact text True. ConstructNFANodes
		/// then adds transitions for both the lower and the upper case of each character.
		/// </summary>
		private bool caseInsensitive = false;

		/// <summary>
		/// The synthetic production with Value S' whose only child is the entry production. It is
		/// created first, so it keeps index 0 and Id 0 among productions, which GenerateLRTables
		/// uses to spot the accepting reduction.
		/// </summary>
		private DynamicParseObject MainProduction;
		private List<Parameter> Parameters;
		private List<Charset> Charsets;
		/// <summary>
		/// After the renumbering in Semantics_START, each terminal's Id equals its index here, and
		/// that index is the terminal's column in the LR table and its value in the DFA stop
		/// tables.
		/// </summary>
		public List<Terminal> Terminals;
		/// <summary>
		/// Holds every grammar node in this order: Start, then the named productions, then the OR,
		/// AND, SCAN and NULL nodes created while bodies are read. Lookups match on Value, not
		/// Name.
		/// </summary>
		public List<DynamicParseObject> DynamicParseObjects = new List<DynamicParseObject>();
		/// <summary>
		/// Count of PE_PROD objects left after unused ones are removed. Production columns in the
		/// LR table begin at Terminals.Count and run this many columns.
		/// </summary>
		public int MaxProductions = 0;

		public DFAStateNode DFAStartNode;
		/// <summary>
		/// DFA states in creation order. A state's Id is its index, so index 0 is the start state.
		/// </summary>
		public List<DFAStateNode> DFAStateNodes;

		/// <summary>
		/// Holds the current section node during the tree walks. Semantics_Productions also uses it
		/// as the error location for unknown names.
		/// </summary>
		private ParseTree WalkTree;

		public LRItemSetCollecton LRItemSets;
		/// <summary>
		/// Rows are item sets; columns are terminals, then productions. -1 is empty, a value below
		/// 1000000000 is a destination item set, 1000000000 + n is reduction n, and 2000000000 + n
		/// is reduction n of the start production on Eof.
		/// </summary>
		public int[,] LRTable;
		/// <summary>
		/// Indexed by reduction number. This list holds the production Id to reduce, and
		/// LRReductionSize holds the number of symbols to pop.
		/// </summary>
		public List<int> LRReductionProds;
		public List<int> LRReductionSize;
		/// <summary>
		/// Dot position, and in LRTableDotCount the serialized length, of the first item of each
		/// item set, indexed by item set.
		/// </summary>
		public int[] LRTableDotPosition;
		public int[] LRTableDotCount;
		public List<CompilerError> Errors;

		/// <summary>
		/// Records an error with the source span of the given tree node and sets semanticError. A
		/// warning added through here before the check in Semantics_START therefore also stops
		/// table generation.
		/// </summary>
		private void AddError(ParseTree tree, string errorId, string errorText, CompilerError.ErrorTypeEnum errorType)
		{
			CompilerError error = new CompilerError();
			error.StartIndex = tree.StartIndex;
			error.EndIndex = tree.EndIndex;
			error.ErrorId = errorId;
			error.ErrorText = errorText;
			error.ErrorType = errorType;

			Errors.Add(error);

			semanticError = true;
		}

		/// <summary>
		/// Same as the other overload but records no source span. Used for problems tied to no
		/// single tree node, such as a missing entry production or LR conflicts.
		/// </summary>
		private void AddError(string errorId, string errorText, CompilerError.ErrorTypeEnum errorType)
		{
			CompilerError error = new CompilerError();
			error.ErrorId = errorId;
			error.ErrorText = errorText;
			error.ErrorType = errorType;

			Errors.Add(error);

			semanticError = true;
		}

		/// <summary>
		/// Returns 1 in every case. Callers learn of problems only through the errors list, and
		/// compilerInput stays an empty CompilerInput unless there were no errors and mode is 0.
		/// </summary>
		public int Semantics_START(ParseTree Tree, out CompilerInput compilerInput, List<CompilerError> errors, int mode, ToolStripProgressBar progress)
		{
			// DFAStateNodes must start empty because ConstructDFANodes returns element 0 as the
			// start state.
			Parameters = new List<Parameter>();
			Charsets = new List<Charset>();
			Terminals = new List<Terminal>();
			DFAStateNodes = new List<DFAStateNode>();
			// The caller's list is kept and appended to, not copied.
			Errors = errors;

			WalkTree = Tree;

			TreeSearch ts;

			//PARAMS
			ts = new TreeSearch();
			// Parameter nodes with more than four children are read as an identifier at child 1
			// and a quoted value at child 4. The first definition of a name wins, and each later
			// one raises SE1000.
			ts.MarkStartPoint(Tree, "PARAMS", true, "", false);
			while ((WalkTree = ts.Find()) != null)
			{
				if (WalkTree.ChildNodes.Count > 4)
				{
					Parameter parameter = new Parameter();
					parameter.Name = WalkTree.ChildNodes[1].ValueName; //identifier
					if (FindParameterByName(parameter.Name) == null)
					{
						parameter.Value = UnescapeString(WalkTree.ChildNodes[4].ValueName); //value
						Parameters.Add(parameter);
					}
					else
					{
						AddError(WalkTree, "SE1000", "duplicated parameter", CompilerError.ErrorTypeEnum.FatalError);
					}
				}
			}

			// Looked up only after all parameters are read, so an Entry parameter anywhere in
			// PARAMS takes effect.
			if (FindParameterByName("Entry") != null)
				EntryProductionName = FindParameterByName("Entry").Value;

			// Reset before the parameter is read, so no value from an earlier call carries over.
			caseInsensitive = false;

			// The value is compared exactly, so true or TRUE leave matching case sensitive.
			if (FindParameterByName("CaseInsensitive") != null && FindParameterByName("CaseInsensitive").Value == "True")
				caseInsensitive = true;

			//CHARSETS
			ts.MarkStartPoint(Tree, "CHARSETS", true, "", false);
			// The first charset pass only registers names, so the second pass can resolve
			// references to charsets defined later in the source. A repeated name raises SE1001,
			// and the first definition is kept.
			while ((WalkTree = ts.Find()) != null)
			{
				if (WalkTree.ChildNodes.Count > 3)
				{
					Charset charset = new Charset();
					charset.Name = WalkTree.ChildNodes[1].ValueName; //identifier
					if (FindCharsetByName(charset.Name) == null)
						Charsets.Add(charset);
					else
						AddError(WalkTree, "SE1001", "duplicated charset", CompilerError.ErrorTypeEnum.FatalError);
				}
			}

			// Defaults are added after user charsets, so a user definition with the same name
			// replaces the built-in one. They are added before the second pass, so user charsets
			// can refer to defaults by name.
			AddDefaultCharsets();

			//CHARSETS - PROCESSING
			ts.MarkStartPoint(Tree, "CHARSETS", true, "", false);
			// Each charset's expression starts at child 4 and is walked through its siblings.
			// Every custom or named set becomes an add or subtract operation, depending on the
			// last operator seen.
			while ((WalkTree = ts.Find()) != null)
			{
				// 0 means add and 1 means subtract. The mode starts as add and stays until the
				// next operator, so A + B - C adds A and B, then subtracts C.
				int type = 0;

				ParseTree walkParseTree = WalkTree.ChildNodes[4];

				// Finds the first charset with this name; for a duplicated name that is the one
				// registered in the first pass, so the operations of both definitions gather
				// there.
				Charset charset = FindCharsetByName(WalkTree.ChildNodes[1].ValueName);

				do
				{
					// A CHARSETS2 node is entered through its first child, and the walk then
					// continues through that child's siblings.
					if (walkParseTree.LabelName == "CHARSETS2")
						walkParseTree = walkParseTree.ChildNodes[0];

					if (walkParseTree.LabelName == "CUSTOM_CHARSETS")
					{
						if (type == 0)
							charset.CharsetOperations.Add(new CharsetOperation(StringToList(UnescapeSubsetString(walkParseTree.ChildNodes[1].ValueName)), CharsetOperation.OperationTypeEnum.Add));
						else
							charset.CharsetOperations.Add(new CharsetOperation(StringToList(UnescapeSubsetString(walkParseTree.ChildNodes[1].ValueName)), CharsetOperation.OperationTypeEnum.Subtract));
					}
					else if (walkParseTree.LabelName == "NAMED_CHARSETS")
					{
						// Named references resolve against all registered and default charsets. An
						// unknown name adds SE1004 and contributes no operation.
						Charset charsetparam = FindCharsetByName(walkParseTree.ChildNodes[1].ValueName);
						if (charsetparam != null)
						{
							if (type == 0)
								charset.CharsetOperations.Add(new CharsetOperation(charsetparam, CharsetOperation.OperationTypeEnum.Add));
							else
								charset.CharsetOperations.Add(new CharsetOperation(charsetparam, CharsetOperation.OperationTypeEnum.Subtract));
						}
						else
						{
							AddError(WalkTree, "SE1004", "charset '" + walkParseTree.ChildNodes[1].ValueName + "' doesn't exist", CompilerError.ErrorTypeEnum.FatalError);
						}
					}
					else if (walkParseTree.LabelName == "CHARSET_OP")
					{
						if (walkParseTree.ChildNodes[0].ValueName == "+")
							type = 0;
						else
							type = 1;
					}

					ParseTree temp = walkParseTree.GetNextSibling();
					walkParseTree = temp;
				}
				while (walkParseTree != null);
			}

			// Run only after every charset has its full operation list, so references between
			// charsets resolve whatever order they were defined in.
			CalculateCharsets();

			//TERMINALS
			ts.MarkStartPoint(Tree, "TERMINALS", true, "", false);
			// Each terminal definition gets the next Id and is added to Terminals before its body
			// is read. It then gets its own NFA, from a new start node to a stop node that carries
			// the terminal.
			while ((WalkTree = ts.Find()) != null)
			{
				if (WalkTree.ChildNodes.Count > 3)
				{
					Terminal terminal = new Terminal(Terminal.TypeEnum.And);
					terminal.Name = WalkTree.ChildNodes[0].ValueName; //identifier
					// The body of a repeated name is never read; the repeat only raises SE1002.
					if (FindTerminalByName(terminal.Name) == null)
					{
						terminal.Id = Terminals.Count;
						Terminals.Add(terminal);
						// The definition body becomes a tree of And, Or and single-character
						// terminals. It has to be attached as a child, because ConstructNFANodes
						// walks ChildNodes.
						Terminal t = Semantics_Terminals(WalkTree.ChildNodes[2]); //terminaldefs

						terminal.ChildNodes.Add(t); //important: add recognized terminal to tree!

						NFAStateNode snode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
						NFAStateNode fnode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
						fnode.Terminal = terminal;

						ConstructNFANodes(terminal, snode, fnode);

						terminal.BeginNFANode = snode;

						// Propagates the stop state back along epsilon edges, so nodes that reach
						// fnode without consuming input also end this terminal.
						MarkStopTerminals(snode, terminal);
					}
					else
					{
						AddError(WalkTree, "SE1002", "duplicated terminal", CompilerError.ErrorTypeEnum.FatalError);
					}
				}
			}

			//Whitespace
			Terminal tws = FindTerminalByName("Whitespace");
			// A Whitespace terminal always exists. If none was defined, one is built that matches
			// one or more of the characters in the first operation of the Whitespace charset.
			if (tws == null)
			{
				tws = new Terminal(Terminal.TypeEnum.And);
				tws.Name = "Whitespace";
				tws.Id = Terminals.Count;
				// With OneOrMore, ConstructNFANodes inserts a node that loops back to snode and
				// exits to fnode, so any run of these characters forms one token.
				tws.Modifier = Terminal.ModifierEnum.OneOrMore;

				Terminals.Add(tws);

				Terminal t = new Terminal(Terminal.TypeEnum.Or);

				// Reads the raw characters of the first operation rather than CalculatedChars. For
				// the default charset these are space, tab, LF, VT, FF, CR and the no-break space.
				List<char> charList = FindCharsetByName("Whitespace").CharsetOperations[0].Chars;
				string chars = "";
				foreach (char c in charList)
				{
					chars += c;
				}

				AddLiteralTerminal(t, chars);

				tws.ChildNodes.Add(t); //important: add recognized terminal to tree!

				//construct nfanodes
				NFAStateNode snode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
				NFAStateNode fnode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
				fnode.Terminal = tws;

				ConstructNFANodes(tws, snode, fnode);

				tws.BeginNFANode = snode;

				//mark stop terminals
				MarkStopTerminals(snode, tws);
			}

			// Marked used whether it was defined or generated. GenerateCompilerInput and
			// GenerateLRTables look Whitespace and Eof up by name.
			tws.Used = true; //so won't try to erase it later if it wasn't used


			//E.O.F.
			Terminal terminalEof = FindTerminalByName("Eof");
			// Eof is built like Whitespace but with modifier One, so it matches a single character
			// from the first operation of the EOF charset. By default that is only the NUL
			// character.
			if (terminalEof == null)
			{
				terminalEof = new Terminal(Terminal.TypeEnum.And);
				terminalEof.Name = "Eof";
				terminalEof.Id = Terminals.Count;
				terminalEof.Modifier = Terminal.ModifierEnum.One;

				Terminals.Add(terminalEof);

				Terminal t = new Terminal(Terminal.TypeEnum.Or);

				List<char> charList = FindCharsetByName("EOF").CharsetOperations[0].Chars;
				string chars = "";
				foreach (char c in charList)
				{
					chars += c;
				}

				AddLiteralTerminal(t, chars);

				terminalEof.ChildNodes.Add(t); //important: add recognized terminal to tree!

				//construct nfanodes
				NFAStateNode snode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
				NFAStateNode fnode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
				fnode.Terminal = terminalEof;

				ConstructNFANodes(terminalEof, snode, fnode);

				terminalEof.BeginNFANode = snode;

				//mark stop terminals
				MarkStopTerminals(snode, terminalEof);
			}

			terminalEof.Used = true; //so won't try to erase it later if it wasn't used

			//Production Start &
			DynamicParseObject dpo = new DynamicParseObject();
			// Added first so that its Id becomes 0. It survives the unused sweep because
			// ReduceProductions starts from it.
			dpo.Name = "Start";
			dpo.Value = "S'";
			dpo.Type = ParseBaseObject.PE_TYPE.PE_PROD;

			DynamicParseObjects.Add(dpo);
			MainProduction = dpo;

			int id = 1;

			//PRODS
			ts.MarkStartPoint(Tree, "PRODS", true, "", false);
			// Registers every production name before any body is read, so bodies can refer to
			// productions defined later. A name already used by a terminal raises SE1007, and a
			// repeated name raises SE1003.
			while ((WalkTree = ts.Find()) != null)
			{
				if (WalkTree.ChildNodes.Count > 0)
				{
					if (FindDynamicObjectByName(WalkTree.ChildNodes[0].ValueName) == null)
					{
						if (FindTerminalByName(WalkTree.ChildNodes[0].ValueName) == null)
						{
							AddDynamicObject(WalkTree.ChildNodes[0], ParseBaseObject.PE_TYPE.PE_PROD);
							id++;
						}
						else
						{
							AddError(WalkTree, "SE1007", "'" + WalkTree.ChildNodes[0].ValueName + "' production collides with regular expression variable", CompilerError.ErrorTypeEnum.FatalError);
						}
					}
					else
					{
						AddError(WalkTree, "SE1003", "duplicated production", CompilerError.ErrorTypeEnum.FatalError);
					}
				}
			}

			DynamicParseObject pEntry = FindDynamicObjectByName(EntryProductionName);
			if (pEntry == null)
				AddError("SE1005", "missing entry '" + EntryProductionName + "' production", CompilerError.ErrorTypeEnum.FatalError);
			else
				dpo.ChildNodes.Add(pEntry);

			// Builds each body and attaches it as a child of the production object found by name.
			// Names that collide with a terminal are skipped, since no production object exists
			// for them.
			ts.MarkStartPoint(Tree, "PRODS", true, "", false);
			id = 1;
			while ((WalkTree = ts.Find()) != null)
			{
				if (WalkTree.ChildNodes.Count > 0)
				{
					if (FindTerminalByName(WalkTree.ChildNodes[0].ValueName) == null)
					{
						DynamicParseObject pparent = FindDynamicObjectByName(WalkTree.ChildNodes[0].ValueName);
						DynamicParseObject poptic = Semantics_Productions(WalkTree.ChildNodes[2]);

						AddSubObject(pparent, poptic);

						id++;
					}
				}
			}

			//reduce
			ReduceProductions(dpo);

			//delete unused productions
			for (int i = DynamicParseObjects.Count - 1; i >= 0; i--)
			{
				// Walks backwards so RemoveAt does not shift entries still to be visited. Every
				// unreachable object is removed, but only named productions produce a warning.
				if (!DynamicParseObjects[i].Used)
				{
					if (DynamicParseObjects[i].Value != "" && DynamicParseObjects[i].Type == ParseBaseObject.PE_TYPE.PE_PROD)
					{
						// The warning must not block table generation, so the error flag is saved
						// and restored around AddError.
						bool rsemanticError = semanticError;
						AddError("SEW1000", "production '" + DynamicParseObjects[i].Value + "' not used", CompilerError.ErrorTypeEnum.Warning);
						semanticError = rsemanticError;
					}

					DynamicParseObjects.RemoveAt(i);
				}
			}

			//mark scan objects as used
			for (int i = 0; i < DynamicParseObjects.Count; i++)
			{
				// Flags the terminals that the reachable grammar refers to.
				if (DynamicParseObjects[i].Type == ParseBaseObject.PE_TYPE.PE_SCAN)
				{
					Terminal t = FindTerminalByName(DynamicParseObjects[i].Value);
					if (t != null)
						t.Used = true;
				}
			}

			//fix ids of terminals (some erased, some added)
			for (int i = 0; i < Terminals.Count; i++)
				Terminals[i].Id = i;

			compilerInput = new CompilerInput();

			// Tables are built only when no error has been recorded up to this point.
			if (!semanticError)
			{
				//Super DFA Node Start
				NFAStateNode dfaNFANodeStart = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
				// All terminals feed one DFA through a fresh start node with an epsilon edge to
				// each terminal's start, so the scanner tries every terminal at once.
				for (int i = 0; i < Terminals.Count; i++)
				{
					dfaNFANodeStart.AddTransition(Terminals[i].BeginNFANode);
				}

				//make DFA
				DFAStartNode = ConstructDFANodes(dfaNFANodeStart);

				// Only mode 0 builds parser tables; any other mode leaves compilerInput empty.
				if (mode == 0) //LALR
				{
					//LALR
					LRItemSets = GenerateLRItemSets(progress);

					//find Fi* for all productions
					int indexFi = 0;
					// Ids are given in list order. All PE_PROD objects come first in
					// DynamicParseObjects (Start, then the named productions), so each Id equals
					// its list index, and GenerateCompilerInput relies on that for
					// ProductionSymbols.
					for (int i = 0; i < DynamicParseObjects.Count; i++)
					{
						if (DynamicParseObjects[i].Type == ParseBaseObject.PE_TYPE.PE_PROD)
						{
							DynamicParseObjects[i].First = FindFirst(DynamicParseObjects[i]);
							DynamicParseObjects[i].Follow = FindFollow(DynamicParseObjects[i]);
							DynamicParseObjects[i].Id = indexFi;
							indexFi++;
						}
					}
					this.MaxProductions = indexFi;

					//make LRTable
					GenerateLRTables(LRItemSets);

					compilerInput = GenerateCompilerInput();
				}
			}

			return 1;
		}

		/// <summary>
		/// Packs terminals, DFA and LR data into flat arrays. Characters up to 255 index a state's
		/// own DFATable row directly. For higher characters, DFAUnicodeTable maps the high byte to
		/// an extra DFATable row, and identical extra rows are shared between states.
		/// </summary>
		private CompilerInput GenerateCompilerInput()
		{
			CompilerInput compilerInput = new CompilerInput();

			//Terminals
			string[,] symb = new string[Terminals.Count, 2];

			for (int i = 0; i < Terminals.Count; i++)
			{
				// Column 0 holds the terminal name and column 1 its text: the unescaped string of
				// a literal, or the name when Value is null.
				symb[i, 0] = Terminals[i].Name;
				if (Terminals[i].Value != null)
					symb[i, 1] = Terminals[i].Value;
				else
					symb[i, 1] = Terminals[i].Name;
			}

			compilerInput.TerminalSymbols = symb;
			compilerInput.TerminalEofIndex = FindTerminalByName("Eof").Id;
			compilerInput.TerminalWSIndex = FindTerminalByName("Whitespace").Id;

			//DFA
			compilerInput.DFAUnicodeTable = new int[DFAStateNodes.Count, 256];

			// Distinct 256-entry rows, indexed by low byte, for characters above 255. Row r is
			// stored in DFATable at index DFAStateNodes.Count + r.
			ArrayList filledRows = new ArrayList();

			for (int i = 0; i < DFAStateNodes.Count; i++)
			{
				// One slot per high byte. -1 means no transitions; 1 is a temporary mark meaning
				// this high byte has transitions, replaced at the last transition by a row index;
				// slot 0 gets the state's own index.
				int[] filledCells = new int[256];

				for (int j = 0; j < 256; j++)
				{
					filledCells[j] = -1;
				}

				DFAStateNode dfaNode = DFAStateNodes[i];
				// Destination state indexed by high byte and low byte, for this state only.
				int[,] newTable = new int[256, 256];

				for (int j = 0; j < 256; j++)
				{
					for (int k = 0; k < 256; k++)
					{
						newTable[j, k] = -1;
					}
				}

				for (int j = 0; j < dfaNode.Transitions.Count; j++)
				{
					DFAStateTransition if1 = dfaNode.Transitions[j];

					if ((if1.Character >> 8) == 0) //is first group only?
					{
						filledCells[0] = i;
					}
					else
					{
						//doesn't fit in a table, use filledrows
						uint index = ((uint)(if1.Character) >> 8);
						uint index2 = ((uint)(if1.Character) & 0x000000ff);

						newTable[index, index2] = if1.DestinationNode.Id;
						filledCells[index] = 1;
					}

					// Rows are shared once the last transition has been placed. Example with 3
					// states: state 1 going to state 2 on character 0x0410 sets newTable[4,16] to
					// 2 and marks slot 4. If no identical row exists, it becomes filledRows[0] and
					// slot 4 becomes 3, so the scanner reads DFATable[3,16], which is 2.
					if (j == dfaNode.Transitions.Count - 1)
					{
						//too long for a UTF for table, have to do something
						for (int l = 1; l < 256; l++) //If it is the first group, pass!
						{
							if (filledCells[l] == 1)
							{
								int found = -1;

								// Looks for an identical stored row. found is reset to -1 at the
								// first differing cell, so only an exact match is reused.
								for (int p = 0; p < filledRows.Count; p++)
								{
									found = p;
									int[] filledrow = (int[])filledRows[p];

									for (int k = 0; k < 256; k++)
									{
										if (filledrow[k] != newTable[l, k]) //No encontrado, no sigas buscando.. 
										{
											found = -1;
											break;
										}
									}

									if (found != -1)
										break;
								}

								if (found == -1)
								{
									found = filledRows.Count;
									int[] row = new int[256];

									for (int k = 0; k < 256; k++)
									{
										row[k] = newTable[l, k];
									}

									filledRows.Add(row);
								}

								filledCells[l] = (found + DFAStateNodes.Count);
							}
						}
					}
				}

				for (int l = 0; l < 256; l++)
				{
					compilerInput.DFAUnicodeTable[i, l] = filledCells[l];
				}
			}

			//from UTF to scanner table

			compilerInput.DFATable = new int[DFAStateNodes.Count + filledRows.Count, 256];

			// Direct rows: for a character up to 255, its low byte indexes the destination state.
			// -1 means there is no transition.
			for (int i = 0; i < DFAStateNodes.Count; i++)
			{
				for (int j = 0; j < 256; j++)
				{
					compilerInput.DFATable[i, j] = -1;
				}

				DFAStateNode dfaNode = DFAStateNodes[i];

				for (int j = 0; j < dfaNode.Transitions.Count; j++)
				{
					DFAStateTransition if1 = dfaNode.Transitions[j];

					if (if1.Character <= 255)
					{
						compilerInput.DFATable[i, if1.Character & 0xFF] = if1.DestinationNode.Id;
					}
				}
			}

			// The extra rows for higher characters are appended after the state rows.
			for (int i = 0; i < filledRows.Count; i++)
			{
				for (int j = 0; j < 256; j++)
				{
					compilerInput.DFATable[DFAStateNodes.Count + i, j] = ((int[])filledRows[i])[j];
				}
			}

			// For each state, the winning terminal (the one with the highest Id among its stop NFA
			// nodes), or -1.
			compilerInput.DFAStopTable = new int[DFAStateNodes.Count];
			for (int i = 0; i < DFAStateNodes.Count; i++)
			{
				DFAStateNode dfaNode = DFAStateNodes[i];

				if (dfaNode.State == DFAStateNode.StateType.Stop)
					compilerInput.DFAStopTable[i] = dfaNode.StopTerminal.Id;
				else
					compilerInput.DFAStopTable[i] = -1;
			}

			// Lists all terminals that end in each stop state. Non-stop states get a one-element
			// array holding -1, so no entry is null.
			compilerInput.DFAMultiStopTable = new int[DFAStateNodes.Count][];
			for (int i = 0; i < DFAStateNodes.Count; i++)
			{
				DFAStateNode dfaNode = DFAStateNodes[i];

				if (dfaNode.State == DFAStateNode.StateType.Stop)
				{
					compilerInput.DFAMultiStopTable[i] = new int[dfaNode.StopTerminals.Count];
					for (int j = 0; j < dfaNode.StopTerminals.Count; j++)
					{
						compilerInput.DFAMultiStopTable[i][j] = dfaNode.StopTerminals[j].Id;
					}
				}
				else
				{
					compilerInput.DFAMultiStopTable[i] = new int[] { -1 };
				}
			}

			//Productions Symbols - Those included in the LALR Table
			compilerInput.ProductionSymbols = new string[MaxProductions]; //0 means 1st production: BNF.. 1 second.

			// Index i is production Id i, because production objects lead DynamicParseObjects in
			// Id order. Entry 0 is therefore S', the synthetic start production.
			for (int i = 0; i < MaxProductions; i++)
			{
				compilerInput.ProductionSymbols[i] = DynamicParseObjects[i].Value;
			}

			//LALR
			compilerInput.ReductionProds = new int[this.LRReductionProds.Count];
			for (int i = 0; i != this.LRReductionProds.Count; i++)
				compilerInput.ReductionProds[i] = this.LRReductionProds[i];

			compilerInput.ReductionSize = new int[this.LRReductionSize.Count];
			for (int i = 0; i != this.LRReductionSize.Count; i++)
				compilerInput.ReductionSize[i] = this.LRReductionSize[i];

			//LALR
			compilerInput.LRTableDotPosition = new int[LRItemSets.Count];

			for (int i = 0; i < LRItemSets.Count; i++)
			{
				compilerInput.LRTableDotPosition[i] = LRTableDotPosition[i];
			}

			//LALR
			compilerInput.LRTableDotCount = new int[LRItemSets.Count];

			for (int i = 0; i < LRItemSets.Count; i++)
			{
				compilerInput.LRTableDotCount[i] = LRTableDotCount[i];
			}

			//LR
			compilerInput.LRTable = new int[this.LRItemSets.Count, (Terminals.Count + MaxProductions)];

			// A copy of the encoded LR table; the LRTable field describes how entries encode
			// shifts, gotos and reductions.
			for (int i = 0; i < this.LRItemSets.Count; i++)
			{
				for (int j = 0; j < (Terminals.Count + MaxProductions); j++)
				{
					compilerInput.LRTable[i, j] = LRTable[i, j];
				}
			}
			

			return compilerInput;
		}

		/// <summary>
		/// Recursively converts a terminal definition subtree. Or and And nodes combine their two
		/// operands and return at once, so a modifier is read only for TERM_ARG nodes, from child
		/// 1, and applied to evaltree.
		/// </summary>
		public Terminal Semantics_Terminals(ParseTree tree) //terminaldefs - returns a type terminal tree with the nested terminals
		{
			Terminal t = null;
			Terminal evaltree = null;

			if (tree.LabelName == "TERM_ARG")
			{
				ParseTree evaltreeV1 = tree.ChildNodes[0]; //quotedstring or named charset

				if (evaltreeV1.LabelName == "QUOTEDSTRING")
				{
					t = new Terminal(Terminal.TypeEnum.And);
					AddLiteralTerminal(t, UnescapeString(evaltreeV1.ValueName));
					// A modifier after a quoted string applies to its last character only. For the
					// string ab with +, the terminal matches a followed by one or more b.
					evaltree = t.ChildNodes[t.ChildNodes.Count - 1];
				}
				else if (evaltreeV1.LabelName == "CUSTOM_CHARSETS")
				{
					t = new Terminal(Terminal.TypeEnum.Or);
					// A custom set becomes an Or of its characters, so a modifier applies to the
					// whole choice.
					AddLiteralTerminal(t, this.UnescapeSubsetString(evaltreeV1.ChildNodes[1].ValueName));
					evaltree = t;
				}
				else if (evaltreeV1.LabelName == "NAMED_CHARSETS")
				{
					t = new Terminal(Terminal.TypeEnum.Or);

					Charset charset = FindCharsetByName(evaltreeV1.ChildNodes[1].ValueName);

					StringBuilder sb = new StringBuilder();

					// A missing charset reports SE1006 and leaves an Or with no children.
					if (charset != null)
					{
						List<char> charList = charset.CalculatedChars;

						for (int i = 0; i < charList.Count; i++)
						{
							sb.Append(charList[i]);
						}
					}
					else
					{
						AddError(
							evaltreeV1.ChildNodes[1],
							"SE1006",
							"missing '" + evaltreeV1.ChildNodes[1].ValueName + "' charset",
							CompilerError.ErrorTypeEnum.FatalError);
					}

					AddLiteralTerminal(t, sb.ToString());
					evaltree = t;
				}
				else if (evaltreeV1.LabelName == "TERM_EXPR")
				{
					//continue expansion
					t = Semantics_Terminals(evaltreeV1.ChildNodes[1]);
					
					evaltree = t;			
				}
			}
			else if (tree.LabelName == "TERM_ARG_OR")
			{
				// Children 0 and 2 are the two alternatives; child 1 is not read.
				Terminal tOr1 = Semantics_Terminals(tree.ChildNodes[0]);
				Terminal tOr2 = Semantics_Terminals(tree.ChildNodes[2]);

				Terminal tReturnOr = new Terminal(Terminal.TypeEnum.Or);

				AddTerminalSubObject(tReturnOr, tOr1, tOr2);

				return tReturnOr;
			}
			else if (tree.LabelName == "TERM_ARG_AND")
			{
				// Children 0 and 1 are the operands, in sequence.
				Terminal tAnd1 = Semantics_Terminals(tree.ChildNodes[0]);
				Terminal tAnd2 = Semantics_Terminals(tree.ChildNodes[1]);

				Terminal tReturnAnd = new Terminal(Terminal.TypeEnum.And);

				AddTerminalSubObject(tReturnAnd, tAnd1, tAnd2);

				return tReturnAnd;
			}

			//mods
			if (tree.ChildNodes[1].ChildNodes.Count > 0) //modifier
			{
				if (tree.ChildNodes[1].ChildNodes[0].ValueName == "?")
				{
					evaltree.Modifier = Terminal.ModifierEnum.NoneOrOne;
				}
				else if (tree.ChildNodes[1].ChildNodes[0].ValueName == "+")
				{
					evaltree.Modifier = Terminal.ModifierEnum.OneOrMore;
				}
				else if (tree.ChildNodes[1].ChildNodes[0].ValueName == "*")
				{
					evaltree.Modifier = Terminal.ModifierEnum.NoneOrMore;
				}
			}

			return t;
		}

		/// <summary>
		/// Recursively turns a production body into DynamicParseObject nodes, registering each new
		/// node in DynamicParseObjects. A reference to a production returns the existing shared
		/// object, so the result is a graph that contains cycles for recursive rules. Returns null
		/// for node kinds it does not handle.
		/// </summary>
		public DynamicParseObject Semantics_Productions(ParseTree tree)
		{
			// An alternative: children 0 and 2 become the two branches of a PE_OR, and child 1 is
			// not read.
			if (tree.LabelName == "OR") //PROD_ALT1
			{
				DynamicParseObject pprod1 = Semantics_Productions(tree.ChildNodes[0]);
				DynamicParseObject pprod2 = Semantics_Productions(tree.ChildNodes[2]);

				DynamicParseObject d1 = AddDynamicObject(tree, ParseBaseObject.PE_TYPE.PE_OR);

				AddSubObject(d1, pprod1, pprod2);

				return d1;
			}
			else if (tree.LabelName == "AND")
			{

				DynamicParseObject pprod1 = Semantics_Productions(tree.ChildNodes[0]);
				DynamicParseObject pprod2 = Semantics_Productions(tree.ChildNodes[1]);

				DynamicParseObject d1 = AddDynamicObject(tree, ParseBaseObject.PE_TYPE.PE_AND);

				AddSubObject(d1, pprod1, pprod2);

				return d1;
			}
			if (tree.LabelName == "OBJECT")
			{
				ParseTree objectTree = tree.ChildNodes[0];

				if (objectTree.LabelName == "IDENTIFIER")
				{
					// A production name resolves to the single object registered in the first
					// PRODS pass. Otherwise a terminal name gives a new PE_SCAN whose Value is
					// that name.
					DynamicParseObject dpo1 = FindDynamicObjectByName(objectTree.ValueName);
					if (dpo1 != null)
						return dpo1;
					else
					{
						if (FindTerminalByName(objectTree.ValueName) != null)
						{
							return AddDynamicObject(objectTree, ParseBaseObject.PE_TYPE.PE_SCAN);
						}
						else
						{
							// Unknown names raise SE1008 and yield a PE_NULL, so the rest of the
							// body can still be checked. The error location is the whole
							// production being read.
							AddError(
								WalkTree,
								"SE1008",
								"production or regular expression with name '" + objectTree.ValueName + "' doesn't exist",
								CompilerError.ErrorTypeEnum.FatalError);

							return AddDynamicObject(objectTree, ParseBaseObject.PE_TYPE.PE_NULL); //fake it so it can continue analyzing
						}
					}
				}
				else if (objectTree.LabelName == "NULL_TERMINAL")
				{
					return AddDynamicObject(objectTree, ParseBaseObject.PE_TYPE.PE_NULL);
				}
				else if (objectTree.LabelName == "QUOTEDSTRING")
				{
					// Quoted strings in productions become terminals that are shared by their
					// unescaped text through Label, so the same literal written twice yields one
					// terminal.
					Terminal t = FindTerminalByLabel("LITERAL_" + UnescapeString(objectTree.ValueName));

					if (t == null)
					{
						t = new Terminal(Terminal.TypeEnum.And);
						// The Name is LITERAL_ plus the index the terminal is added at, which
						// equals its Id until the renumbering in Semantics_START. The Name itself
						// never changes after that.
						t.Name = "LITERAL_" + Terminals.Count.ToString();
						t.Label = "LITERAL_" + UnescapeString(objectTree.ValueName);
						t.Value = UnescapeString(objectTree.ValueName);
						t.Id = Terminals.Count;

						Terminals.Add(t);

						AddLiteralTerminal(t, UnescapeString(objectTree.ValueName));

						NFAStateNode snode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
						NFAStateNode fnode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
						fnode.Terminal = t;

						ConstructNFANodes(t, snode, fnode);

						t.BeginNFANode = snode;

						MarkStopTerminals(snode, t);
					}

					// Rewrites the parse tree node so that the new PE_SCAN's Value equals the
					// terminal's Name, which is how GenerateLRTables finds the terminal's column.
					// Id still matches the number in the Name here, because renumbering happens
					// only after all bodies are read.
					objectTree.ValueName = "LITERAL_" + t.Id.ToString();

					return AddDynamicObject(objectTree, ParseBaseObject.PE_TYPE.PE_SCAN);
				}
				else if (objectTree.ValueName == "(")
				{
					// A parenthesised group is wrapped in an unnamed PE_AND with a single child.
					DynamicParseObject dpo = Semantics_Productions(tree.ChildNodes[1]);
					DynamicParseObject dporesult = AddDynamicObject(null, ParseBaseObject.PE_TYPE.PE_AND);
					AddSubObject(dporesult, dpo);

					return dporesult;
				}
				else if (objectTree.ValueName == "[")
				{
					DynamicParseObject dpo = Semantics_Productions(tree.ChildNodes[1]);
					// An optional group becomes a PE_OR of the group and a PE_NULL.
					DynamicParseObject dporesult = GetOptionalObject(dpo);
					return dporesult;
				}
			}

			return null;
		}

		/// <summary>
		/// Drops the first and last characters, the quotes, and decodes backslash escapes. \x or \X
		/// takes exactly four hex digits as one UTF-16 code unit, and any other escaped character
		/// is copied as itself. Example: the quoted text a\tb gives a, a tab, then b.
		/// </summary>
		public string UnescapeString(string s) //eliminates ""
		{
			s = s.Substring(1, s.Length - 2);

			string sc = "";

			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\')
				{
					if (s[i + 1] == '\\')
						sc += "\\";
					else if (s[i + 1] == '"')
						sc += "\"";
					else if (s[i + 1] == '0')
						sc += "\0";
					else if (s[i + 1] == 'r')
						sc += "\r";
					else if (s[i + 1] == 't')
						sc += "\t";
					else if (s[i + 1] == 'n')
						sc += "\n";
					else if (s[i + 1] == 'v')
						sc += "\v";
					else if (s[i + 1] == 'f')
						sc += "\f";
					else if ((s[i + 1] == 'x') || (s[i + 1] == 'X')) //Unicode
					{
						int intChar = Int32.Parse("" + s[i + 2] + s[i + 3] + s[i + 4] + s[i + 5], System.Globalization.NumberStyles.HexNumber);
						sc += ((char)intChar);
						// Advances to the last hex digit. The continue bypasses the i++ below, and
						// the loop increment then moves past that digit.
						i += 5;
						continue;
					}
					else
						sc += s[i + 1];

					// Skips the escaped character that was just decoded.
					i++;
				}
				else
					sc += s[i];
			}

			return sc;
		}

		/// <summary>
		/// Builds the character list of a custom set. It strips the quotes, decodes escapes as
		/// UnescapeString does, expands dash ranges and, with a leading ^, complements the set
		/// within codes 0 to 255. Single characters come first in the result, then range
		/// characters, each in source order.
		/// </summary>
		public string UnescapeSubsetString(string s)
		{
			s = s.Substring(1, s.Length - 2);

			string scannedString = "";
			string subsetString = "";
			bool isExclusiveSubset = false;

			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\')
				{
					if (s[i + 1] == '\\')
						scannedString += "\\";
					else if (s[i + 1] == '"')
						scannedString += "\"";
					else if (s[i + 1] == '0')
						scannedString += "\0";
					else if (s[i + 1] == 'r')
						scannedString += "\r";
					else if (s[i + 1] == 't')
						scannedString += "\t";
					else if (s[i + 1] == 'n')
						scannedString += "\n";
					else if (s[i + 1] == 'v')
						scannedString += "\v";
					else if (s[i + 1] == 'f')
						scannedString += "\f";
					else if ((s[i + 1] == 'x') || (s[i + 1] == 'X')) //Unicode
					{
						int intChar = Int32.Parse("" + s[i + 2] + s[i + 3] + s[i + 4] + s[i + 5], System.Globalization.NumberStyles.HexNumber);
						scannedString += ((char)intChar);
						i += 5;
						continue;
					}
					else
						scannedString += s[i + 1];

					i++;
				}
				else if (s[i] == '-')
				{
					// A dash at either end is literal. Otherwise the range runs between the raw
					// source characters on each side, inclusive and in either order. For a-c, a is
					// appended first, removed again here, then a, b and c go to subsetString and c
					// is skipped.
					if (i != 0 && i != s.Length - 1)
					{
						int c1 = s[i - 1];
						int c2 = s[i + 1];

						if (c1 > c2) //swap
						{
							int btemp = c2;
							c2 = c1;
							c1 = btemp;
						}

						for (int j = c1; j <= c2; j++)
						{
							subsetString += (char)j;
						}

						scannedString = scannedString.Remove(scannedString.Length - 1, 1);
						i++;
					}
					else
						scannedString += s[i];
				}
				else if (i == 0 && s[i] == '^')
				{
					isExclusiveSubset = true;
				}
				else
					scannedString += (char)s[i];
			}

			string total = scannedString + subsetString;

			if (isExclusiveSubset)
			{
				// Example: ^a yields every code from 0 to 255 except a, which is 255 characters in
				// ascending order. Characters above 255 in the set have no effect on the
				// complement.
				if (total.Length > 0)
				{
					Hashtable hash = new Hashtable(256);

					for (int i = 0; i < 256; i++)
					{
						hash.Add(i, (char)i);
					}

					for (int i = 0; i < total.Length; i++)
					{
						if (hash.ContainsKey((int)(total[i])))
							hash.Remove((int)(total[i]));
					}

					StringBuilder sb = new StringBuilder(256, 256);

					for (int i = 0; i < 256; i++)
					{
						if (hash.ContainsKey(i))
							sb.Append(hash[i]);
					}

					total = sb.ToString();
				}
				else
				{
					// A lone ^ has nothing to exclude and is returned as the literal character ^.
					total = total + "^";
				}
			}

			return total;
		}

		private Parameter FindParameterByName(string name)
		{
			for (int i = 0; i < Parameters.Count; i++)
			{
				if (Parameters[i].Name == name)
					return Parameters[i];
			}

			return null;
		}

		/// <summary>
		/// Each built-in set is added, as a single Add operation, only if no charset of that name
		/// exists yet. Printable covers 32 to 126 plus 160, ControlCharacters 0 to 31 and 127 to
		/// 159, PrintableExtended 161 to 255, and All every UTF-16 code unit from 0 to 65535.
		/// </summary>
		public void AddDefaultCharsets()
		{
			if (FindCharsetByName("EOF") == null)
			{
				Charset charset = new Charset();
				charset.Name = "EOF";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\0"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("HT") == null)
			{
				Charset charset = new Charset();
				charset.Name = "HT";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\t"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("LF") == null)
			{
				Charset charset = new Charset();
				charset.Name = "LF";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\n"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("VT") == null)
			{
				Charset charset = new Charset();
				charset.Name = "VT";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\v"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("FF") == null)
			{
				Charset charset = new Charset();
				charset.Name = "FF";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\f"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("CR") == null)
			{
				Charset charset = new Charset();
				charset.Name = "CR";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\r"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("Space") == null)
			{
				Charset charset = new Charset();
				charset.Name = "Space";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList(" "), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("NBSP") == null)
			{
				Charset charset = new Charset();
				charset.Name = "NBSP";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("\xA0"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("Digit") == null)
			{
				Charset charset = new Charset();
				charset.Name = "Digit";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("0123456789"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("Letter") == null)
			{
				Charset charset = new Charset();
				charset.Name = "Letter";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("Alphanumeric") == null)
			{
				Charset charset = new Charset();
				charset.Name = "Alphanumeric";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("Printable") == null)
			{
				Charset charset = new Charset();
				charset.Name = "Printable";

				List<char> charsetChars = new List<char>();
				GenerateCharsRange(charsetChars, 32, 126);
				GenerateCharsRange(charsetChars, 160, 160);

				charset.CharsetOperations.Add(new CharsetOperation(charsetChars, CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("Whitespace") == null)
			{
				Charset charset = new Charset();
				charset.Name = "Whitespace";
				charset.CharsetOperations.Add(new CharsetOperation(StringToList(" \t\n\v\f\r\xa0"), CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("ControlCharacters") == null)
			{
				Charset charset = new Charset();
				charset.Name = "ControlCharacters";

				List<char> charsetChars = new List<char>();
				GenerateCharsRange(charsetChars, 0, 31);
				GenerateCharsRange(charsetChars, 127, 159);

				charset.CharsetOperations.Add(new CharsetOperation(charsetChars, CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("LetterExtended") == null)
			{
				Charset charset = new Charset();
				charset.Name = "LetterExtended";

				List<char> charsetChars = new List<char>();
				GenerateCharsRange(charsetChars, 192, 214);
				GenerateCharsRange(charsetChars, 216, 246);
				GenerateCharsRange(charsetChars, 248, 255);

				charset.CharsetOperations.Add(new CharsetOperation(charsetChars, CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("PrintableExtended") == null)
			{
				Charset charset = new Charset();
				charset.Name = "PrintableExtended";

				List<char> charsetChars = new List<char>();
				GenerateCharsRange(charsetChars, 161, 255);

				charset.CharsetOperations.Add(new CharsetOperation(charsetChars, CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			if (FindCharsetByName("All") == null)
			{
				Charset charset = new Charset();
				charset.Name = "All";

				List<char> charsetChars = new List<char>();
				GenerateCharsRange(charsetChars, 0, 65535);

				charset.CharsetOperations.Add(new CharsetOperation(charsetChars, CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
			//Unicode Languaje Group Ranges

			AddLanguageCharset("LatinExtended", 0x0100, 0x02af);
			AddLanguageCharset("Greek", 0x0370, 0x03ff);
			AddLanguageCharset("Cyrillic", 0x0400, 0x04ff);
			AddLanguageCharset("CyrillicSupplementary", 0x0500, 0x052f);
			AddLanguageCharset("Armenian", 0x0530, 0x058f);
			AddLanguageCharset("Hebrew", 0x0590, 0x05ff);
			AddLanguageCharset("Arabic", 0x0600, 0x06ff);
			AddLanguageCharset("Syriac", 0x0700, 0x074f);
			AddLanguageCharset("Thaana", 0x0780, 0x07bf);
			AddLanguageCharset("Devanagari", 0x0900, 0x097f);
			AddLanguageCharset("Bengali", 0x0980, 0x09ff);
			AddLanguageCharset("Germukhi", 0x0a00, 0x0a7f);
			AddLanguageCharset("Gujarati", 0x0a80, 0x0aff);
			AddLanguageCharset("Oriya", 0x0b00, 0x0b7f);
			AddLanguageCharset("Tamil", 0x0b80, 0x0bff);
			AddLanguageCharset("Telugu", 0x0c00, 0x0c7f);
			AddLanguageCharset("Kannada", 0x0c80, 0x0cff);
			AddLanguageCharset("Malayalam", 0x0d00, 0x0d7f);
			AddLanguageCharset("Sinhala", 0x0d80, 0x0dff);
			AddLanguageCharset("Thai", 0x0e00, 0x0e7f);
			AddLanguageCharset("Lao", 0x0e80, 0x0eff);
			AddLanguageCharset("Tibetan", 0x0f00, 0x0fff);
			AddLanguageCharset("Myanmar", 0x1000, 0x109f);
			AddLanguageCharset("Georgian", 0x10a0, 0x10ff);
			AddLanguageCharset("HangulJamo", 0x1100, 0x11ff);
			AddLanguageCharset("Ethiopic", 0x1200, 0x137f);
			AddLanguageCharset("Cherokee", 0x13a0, 0x13ff);
			AddLanguageCharset("Ogham", 0x1680, 0x169f);
			AddLanguageCharset("Runic", 0x16a0, 0x16ff);
			AddLanguageCharset("Tagalog", 0x1700, 0x171f);
			AddLanguageCharset("Hanunoo", 0x1720, 0x173f);
			AddLanguageCharset("Buhid", 0x1740, 0x175f);
			AddLanguageCharset("Tagbanwa", 0x1760, 0x177f);
			AddLanguageCharset("Khmer", 0x1780, 0x17ff);
			AddLanguageCharset("Mongolian", 0x1800, 0x18af);
			AddLanguageCharset("LatinExtendedAdditional", 0x1e00, 0x1eff);
			AddLanguageCharset("GreekExtended", 0x1f00, 0x1fff);
			AddLanguageCharset("Hiragana", 0x3040, 0x309f);
			AddLanguageCharset("Katakana", 0x30a0, 0x30ff);
			AddLanguageCharset("Bopomofo", 0x3100, 0x312f);
			AddLanguageCharset("Kanbun", 0x3190, 0x319f);
			AddLanguageCharset("BopomofoExtended", 0x31a0, 0x31bf);
		}

		/// <summary>
		/// Adds a charset of the inclusive range min to max, unless a charset of that name already
		/// exists.
		/// </summary>
		public void AddLanguageCharset(string name, int min, int max)
		{
			if (FindCharsetByName(name) == null)
			{
				Charset charset = new Charset();
				charset.Name = name;

				List<char> charsetChars = new List<char>();
				GenerateCharsRange(charsetChars, min, max);

				charset.CharsetOperations.Add(new CharsetOperation(charsetChars, CharsetOperation.OperationTypeEnum.Add));
				Charsets.Add(charset);
			}
		}

		/// <summary>
		/// Appends min to max inclusive; if min is greater than max, nothing is added.
		/// </summary>
		public void GenerateCharsRange(List<char> a, int min, int max)
		{
			for (int i = min; i <= max; i++)
			{
				a.Add((char)i);
			}
		}

		/// <summary>
		/// Returns the first charset whose name matches exactly, case included, or null.
		/// </summary>
		public Charset FindCharsetByName(string name)
		{
			for (int i = 0; i < Charsets.Count; i++)
			{
				if (Charsets[i].Name == name)
					return Charsets[i];
			}

			return null;
		}

		public List<char> StringToList(string chars)
		{
			List<char> list = new List<char>();
			foreach (char c in chars)
			{
				list.Add(c);
			}

			return list;
		}

		/// <summary>
		/// Appends characters not already present to CalculatedChars and keeps insertion order. The
		/// hashtable is updated as it goes, so duplicates within charList are skipped too.
		/// </summary>
		public void AddCharsToCharset(Charset cs, List<char> charList)
		{
			Hashtable hash = new Hashtable();

			foreach (char c in cs.CalculatedChars)
				hash.Add(c, c);

			foreach (char c in charList)
			{
				if (!hash.Contains(c))
				{
					cs.CalculatedChars.Add(c);
					hash.Add(c, c);
				}
			}		
		}

		/// <summary>
		/// Removes each listed character from CalculatedChars. Adds never create duplicates, so one
		/// Remove call takes a character out completely.
		/// </summary>
		public void RemoveCharsFromCharset(Charset cs, List<char> charList)
		{
			Hashtable hash = new Hashtable();

			foreach (char c in cs.CalculatedChars)
				hash.Add(c, c);

			foreach (char c in charList)
			{
				if (hash.Contains(c))
					cs.CalculatedChars.Remove(c);
			}
		}
		
		/// <summary>
		/// Applies the operations in order to CalculatedChars without clearing it first. An Add of
		/// A followed by a Subtract of B gives A minus B, and a later Add can bring removed
		/// characters back.
		/// </summary>
		public void CalculateCharset(Charset charset)
		{	
			for (int i = 0; i < charset.CharsetOperations.Count; i++)
			{
				CharsetOperation charsetOperation = charset.CharsetOperations[i];
				
				if (charsetOperation.ObjectType == CharsetOperation.OperationObjectTypeEnum.Char)
				{
					if (charsetOperation.OperationType == CharsetOperation.OperationTypeEnum.Add)
					{
						AddCharsToCharset(charset, charsetOperation.Chars);
					}
					else
					{
						RemoveCharsFromCharset(charset, charsetOperation.Chars);
					}
				}
				else
				{
					// The referenced charset is evaluated first so that its CalculatedChars are
					// filled. Evaluating a charset again gives the same set, since adds skip
					// characters already present and subtracts remove the same characters again.
					CalculateCharset(charsetOperation.Charset); //just in case that other charset wasn't calculated once
                    
					if (charsetOperation.OperationType == CharsetOperation.OperationTypeEnum.Add)
					{
						AddCharsToCharset(charset, charsetOperation.Charset.CalculatedChars);
					}
					else
					{
						RemoveCharsFromCharset(charset, charsetOperation.Charset.CalculatedChars);
					}
				}
			}
		}
		
		public void CalculateCharsets()
		{
			for (int i = 0; i < Charsets.Count; i++)
			{
				CalculateCharset(Charsets[i]);
			}
		}

		/// <summary>
		/// Linear search by Name. It serves user terminals, Whitespace, Eof and, through a
		/// PE_SCAN's Value, the LITERAL_ terminals.
		/// </summary>
		public Terminal FindTerminalByName(string name)
		{
			for (int i = 0; i < Terminals.Count; i++)
			{
				if (Terminals[i].Name == name)
					return Terminals[i];
			}

			return null;
		}

		/// <summary>
		/// Matches on Label, which only the literal terminals created from productions set.
		/// </summary>
		public Terminal FindTerminalByLabel(string name)
		{
			for (int i = 0; i < Terminals.Count; i++)
			{
				if (Terminals[i].Label == name)
					return Terminals[i];
			}

			return null;
		}

		public void AddTerminalSubObject(Terminal t, params Terminal[] tSubParams)
		{
			foreach(Terminal tSubParam in tSubParams)
			{
				t.ChildNodes.Add(tSubParam);
			}
		}

		/// <summary>
		/// Appends one single-character Terminal child for each character of the string. Under an
		/// And parent the string is matched in sequence; under an Or parent any one of its
		/// characters matches.
		/// </summary>
		public void AddLiteralTerminal(Terminal t, string literal)
		{
			string s = literal;
			//BREAKS LITERALS IN PIECES
			foreach (char c in s)
			{
				Terminal t2 = new Terminal(Terminal.TypeEnum.Terminal);
				t2.Character = c;

				t.ChildNodes.Add(t2);
			}
		}

		/// <summary>
		/// Depth-first walk from a terminal's start node; a node becomes a stop node for t when one
		/// of its epsilon edges leads to a stop node. The Marked flag stops revisits on loops. For
		/// Whitespace, the loop node reaches fnode by epsilon and becomes a stop node, while snode
		/// reaches the loop node only by characters and stays a start node.
		/// </summary>
		public bool MarkStopTerminals(NFAStateNode node, Terminal t)
		{
			if (!node.Marked)
			{
				node.Marked = true;

				for (int i = 0; i < node.Transitions.Count; i++)
				{
					if (MarkStopTerminals(node.Transitions[i].DestinationNode, t))
					{
						if (node.Transitions[i].IsEpsilon)
						{
							node.StateType = NFAStateNode.StateTypeEnum.Stop;
							node.Terminal = t;
						}
					}
				}
			}

			return ((node.StateType == NFAStateNode.StateTypeEnum.Stop));
		}

		/// <summary>
		/// Builds the NFA for a terminal tree between leftNode and rightNode. The caller supplies
		/// both ends, and Or children share them.
		/// </summary>
		public void ConstructNFANodes(Terminal terminal, NFAStateNode leftNode, NFAStateNode rightNode)
		{
			if ((terminal.Type == Terminal.TypeEnum.And) || (terminal.Type == Terminal.TypeEnum.Or))
			{
				// Group modifiers: NoneOrOne adds an epsilon bypass. OneOrMore makes the body end
				// at a new node with epsilon edges back to leftNode and on to rightNode.
				// NoneOrMore does both.
				if (terminal.Modifier == Terminal.ModifierEnum.NoneOrOne)
				{
					leftNode.AddTransition(rightNode);
				}
				else if (terminal.Modifier == Terminal.ModifierEnum.OneOrMore)
				{
					NFAStateNode sTemp = new NFAStateNode();
					sTemp.AddTransition(leftNode);
					sTemp.AddTransition(rightNode);
					rightNode = sTemp;
				}
				else if (terminal.Modifier == Terminal.ModifierEnum.NoneOrMore)
				{
					leftNode.AddTransition(rightNode);

					NFAStateNode sTemp = new NFAStateNode();
					sTemp.AddTransition(leftNode);
					sTemp.AddTransition(rightNode);
					rightNode = sTemp;
				}

				// Sequence: children are chained through new middle nodes, and the last child ends
				// at rightNode. With children a and b this gives leftNode, then a to a middle node
				// m, then b from m to rightNode.
				if (terminal.Type == Terminal.TypeEnum.And)
				{
					NFAStateNode nodeLeftTemp = leftNode;
					NFAStateNode nodeRightTemp = null;

					for (int i = 0; i < terminal.ChildNodes.Count; i++)
					{
						if (i == terminal.ChildNodes.Count - 1)
						{
							nodeRightTemp = rightNode;
						}
						else
						{
							nodeRightTemp = new NFAStateNode();
						}

						ConstructNFANodes(terminal.ChildNodes[i], nodeLeftTemp, nodeRightTemp);

						nodeLeftTemp = nodeRightTemp;
					}
				}
				else if (terminal.Type == Terminal.TypeEnum.Or)
				{
					// Choice: every child is built between the same two nodes.
					for (int i = 0; i < terminal.ChildNodes.Count; i++)
					{
						ConstructNFANodes(terminal.ChildNodes[i], leftNode, rightNode);
					}
				}
			}
			else if (terminal.Type == Terminal.TypeEnum.Terminal)
			{
				if (terminal.Modifier == Terminal.ModifierEnum.One)
				{
					// The character is lowered, and the upper case of that lowered form is added
					// as well if it differs, so both cases lead to rightNode.
					if (caseInsensitive)
					{
						char buppercase = terminal.Character;
						buppercase = Char.ToLower(buppercase);
						char blowercase = Char.ToUpper(buppercase);

						leftNode.AddTransition(buppercase, rightNode);

						if (buppercase != blowercase)
							leftNode.AddTransition(blowercase, rightNode);
					}
					else
						leftNode.AddTransition(terminal.Character, rightNode);
				}
				else if (terminal.Modifier == Terminal.ModifierEnum.NoneOrOne)
				{
					if (caseInsensitive)
					{
						char buppercase = terminal.Character;
						buppercase = Char.ToLower(buppercase);
						char blowercase = Char.ToUpper(buppercase);

						leftNode.AddTransition(buppercase, rightNode);

						if (buppercase != blowercase)
							leftNode.AddTransition(blowercase, rightNode);

						// The epsilon edge lets the character be skipped.
						leftNode.AddTransition(rightNode);
					}
					else
					{
						leftNode.AddTransition(terminal.Character, rightNode);
						leftNode.AddTransition(rightNode);
					}
				}
				else if (terminal.Modifier == Terminal.ModifierEnum.OneOrMore)
				{
					// One or more: the first character leads to snodetemp, which loops on the
					// character and leaves to rightNode by epsilon.
					NFAStateNode snodetemp = new NFAStateNode();

					if (caseInsensitive)
					{
						char buppercase = terminal.Character;
						buppercase = Char.ToLower(buppercase);
						char blowercase = Char.ToUpper(buppercase);

						leftNode.AddTransition(buppercase, snodetemp);

						snodetemp.AddTransition(terminal.Character, snodetemp);
						snodetemp.AddTransition(buppercase, snodetemp);

						if (buppercase != blowercase)
						{
							leftNode.AddTransition(blowercase, snodetemp);
							snodetemp.AddTransition(blowercase, snodetemp);
						}
					}
					else
					{
						leftNode.AddTransition(terminal.Character, snodetemp);
						snodetemp.AddTransition(terminal.Character, snodetemp);
					}

					snodetemp.AddTransition(rightNode);
				}
				else if (terminal.Modifier == Terminal.ModifierEnum.NoneOrMore)
				{
					// None or more is built as one or more plus an epsilon bypass from leftNode to
					// rightNode.
					leftNode.AddTransition(rightNode);
					NFAStateNode snodetemp = new NFAStateNode();

					if (caseInsensitive)
					{
						char buppercase = terminal.Character;
						buppercase = Char.ToLower(buppercase);
						char blowercase = Char.ToUpper(buppercase);

						leftNode.AddTransition(buppercase, snodetemp);

						snodetemp.AddTransition(terminal.Character, snodetemp);
						snodetemp.AddTransition(buppercase, snodetemp);

						if (buppercase != blowercase)
						{
							leftNode.AddTransition(blowercase, snodetemp);
							snodetemp.AddTransition(blowercase, snodetemp);
						}
					}
					else
					{
						leftNode.AddTransition(terminal.Character, snodetemp);
						snodetemp.AddTransition(terminal.Character, snodetemp);
					}

					snodetemp.AddTransition(rightNode);
				}
			}
		}

		/// <summary>
		/// Subset construction from the super start node. The first state created, index 0 of
		/// DFAStateNodes, is the closure of the start node and is the one returned.
		/// </summary>
		public DFAStateNode ConstructDFANodes(NFAStateNode node)
		{
			List<NFAStateNode> NFAInputStateNodes = new List<NFAStateNode>();
			NFAInputStateNodes.Add(node);

			RecursiveConstructDFANodes(NFAInputStateNodes, true, '\0');

			return DFAStateNodes[0];
		}

		/// <summary>
		/// Creates or reuses the DFA state for the epsilon closure of NFANodes and, for a new
		/// state, recursively follows each character leaving the closure. A new state is added to
		/// DFAStateNodes before its transitions are followed, so loops back to it find it instead
		/// of recursing without end.
		/// </summary>
		public DFAStateNode RecursiveConstructDFANodes(List<NFAStateNode> NFANodes, bool epsilonSeek, char characterSeek)
		{
			List<NFAStateNode> NFANodesFound = new List<NFAStateNode>();
			List<char> charactersFound = new List<char>();

			FillClosure(NFANodes, NFANodesFound, charactersFound, epsilonSeek, characterSeek);

			// States are identified by their set of NFA nodes, so the same set reached by
			// different paths yields one state.
			DFAStateNode dfaNode = FindDFAStateNode(DFAStateNodes, NFANodesFound);

			if (dfaNode == null)
			{
				dfaNode = new DFAStateNode(DFAStateNodes.Count, NFANodesFound);

				foreach (NFAStateNode nodeT in dfaNode.NFAStateNodes)
				{
					if (nodeT.StateType == NFAStateNode.StateTypeEnum.Stop)
					{
						dfaNode.State = DFAStateNode.StateType.Stop;

						// When several terminals end in the same state, the one with the highest
						// Id wins. Literal terminals from productions come after user terminals in
						// Terminals, so a literal such as if beats a user terminal that also
						// matches if.
						if (dfaNode.StopTerminal == null || nodeT.Terminal.Id > dfaNode.StopTerminal.Id)
							dfaNode.StopTerminal = nodeT.Terminal;

						if (!dfaNode.StopTerminals.Contains(nodeT.Terminal))
							dfaNode.StopTerminals.Add(nodeT.Terminal);
					}
				}

				DFAStateNodes.Add(dfaNode);

				List<NFAStateNode> dfaRecursive = new List<NFAStateNode>();

				// For each character, StepToCharacter collects the NFA targets, and their closure
				// becomes the next state. dfaRecursive is cleared after each use; the recursive
				// call only reads it and fills its own lists.
				foreach (char c in charactersFound)
				{
					StepToCharacter(NFANodesFound, c, dfaRecursive);
					DFAStateNode dfaReturn = RecursiveConstructDFANodes(dfaRecursive, false, c);

					dfaNode.AddTransition(c, dfaReturn);

					dfaRecursive.Clear();
				}
			}

			return dfaNode;
		}

		/// <summary>
		/// Equal counts, plus every node of the stored state being present in the new list, means
		/// the two sets are equal, since closure lists hold no duplicates.
		/// </summary>
		public DFAStateNode FindDFAStateNode(List<DFAStateNode> DFANodes, List<NFAStateNode> NFAStateNodes)
		{
			for (int i = 0; i < DFANodes.Count; i++)
			{
				if (DFANodes[i].NFAStateNodes.Count == NFAStateNodes.Count)
				{
					bool found = true;
                    
					foreach (NFAStateNode nodet in DFANodes[i].NFAStateNodes)
					{
						if (NFAStateNodes.IndexOf(nodet) == -1)
							found = false;
					}
                    
					if (found)
					{
						return DFANodes[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Adds NFANodes and everything reachable from them by epsilon edges to NFANodesFound. It
		/// also gathers in charactersFound each distinct character on a non-epsilon edge leaving
		/// any node added. Only epsilon edges are followed; StepToCharacter handles character
		/// edges.
		/// </summary>
		public void FillClosure(List<NFAStateNode> NFANodes, List<NFAStateNode> NFANodesFound, List<char> charactersFound, bool epsilonSeek, char characterSeek)
		{
            foreach(NFAStateNode nodeT1 in NFANodes)
			{
				// Nodes already present are skipped, which ends epsilon cycles.
				if (!NFANodesFound.Contains(nodeT1))
				{
					NFANodesFound.Add(nodeT1);

					foreach (NFAStateTransition nodetrT in nodeT1.Transitions)
					{
						if (nodetrT.IsEpsilon || ((!epsilonSeek) && nodetrT.Character == characterSeek))
						{
							List<NFAStateNode> nodeexpand = new List<NFAStateNode>();
							nodeexpand.Add(nodetrT.DestinationNode); //expand destination node				
						
							if (nodetrT.IsEpsilon)
							{
								FillClosure(nodeexpand, NFANodesFound, charactersFound, epsilonSeek, characterSeek);
							}
						}

						if (!nodetrT.IsEpsilon && !charactersFound.Contains(nodetrT.Character))
							charactersFound.Add(nodetrT.Character);
					}
				}
			}
		}

		/// <summary>
		/// Collects, without duplicates, the target of every non-epsilon edge on the given
		/// character from any of the nodes.
		/// </summary>
		public void StepToCharacter(List<NFAStateNode> NFANodes, char character, List<NFAStateNode> NFACharacterNodes)
		{
            foreach(NFAStateNode nodeT in NFANodes)
			{
				foreach (NFAStateTransition nodetrT in nodeT.Transitions)
				{
					if (!nodetrT.IsEpsilon &&
						nodetrT.Character == character &&
						!NFACharacterNodes.Contains(nodetrT.DestinationNode))
					{
						NFACharacterNodes.Add(nodetrT.DestinationNode);
					}
				}
			}
		}

		/// <summary>
		/// Marks every object reachable from dpo through ChildNodes as Used, and the flag also
		/// stops the walk on recursive productions. Semantics_START removes everything not reached.
		/// </summary>
		public void ReduceProductions(DynamicParseObject dpo)
		{
			if (dpo.Used == false)
			{
				dpo.Used = true;

				for (int i = 0; i < dpo.ChildNodes.Count; i++)
				{
					ReduceProductions(dpo.ChildNodes[i]);
				}
			}
		}

		/// <summary>
		/// Optional x becomes x or nothing.
		/// </summary>
		public DynamicParseObject GetOptionalObject(DynamicParseObject dpo)
		{
			DynamicParseObject dpoN = AddDynamicObject(null, ParseBaseObject.PE_TYPE.PE_NULL);

			DynamicParseObject dpoOp = AddDynamicObject(null, ParseBaseObject.PE_TYPE.PE_OR);

			AddSubObject(dpoOp, dpo, dpoN);

			return dpoOp;
		}

		/// <summary>
		/// Matches on Value, which holds the production identifier, while Name holds the parse tree
		/// label. Returns the first match or null.
		/// </summary>
		public DynamicParseObject FindDynamicObjectByName(string name)
		{
			for (int i = 0; i < DynamicParseObjects.Count; i++)
			{
				if (DynamicParseObjects[i].Value == name)
					return DynamicParseObjects[i];
			}

			return null;
		}

		/// <summary>
		/// With a null tree, Name and Value keep their defaults, so such helper nodes are never
		/// found by name.
		/// </summary>
		public DynamicParseObject AddDynamicObject(ParseTree tree, ParseBaseObject.PE_TYPE type)
		{
			DynamicParseObject dpotemp = new DynamicParseObject();

			if (tree != null)
			{
				dpotemp.Name = tree.LabelName;
				dpotemp.Value = tree.ValueName;
			}

			dpotemp.Type = type;

			// Every object created is registered here, so unreachable helper nodes are also
			// cleared by the unused sweep.
			DynamicParseObjects.Add(dpotemp);

			return dpotemp;
		}

		public void AddSubObject(DynamicParseObject dpo, params DynamicParseObject[] dpoSubParams)
		{
			foreach (DynamicParseObject dpoSubParam in dpoSubParams)
			{
				dpo.ChildNodes.Add(dpoSubParam);
			}
		}

		/// <summary>
		/// Produces Graphviz DOT text for the item sets: one box per set, labelled with its id,
		/// main productions, items and the first item's dot position, plus one edge per transition.
		/// Set contents come from the LRItemSets field and only the count from itemSets, so callers
		/// pass that same collection.
		/// </summary>
		public string PrintDotNodes(LRItemSetCollecton itemSets)
		{
			String result = "";
			result += "digraph G {\r\n";
			result += "size = \"1000,1000\";\r\n";
			result += "ordering=out;\r\n";
			result += "node [shape = box, fontsize = 7];\r\n";
			result += "edge [fontsize = 7];\r\n";

			//nodes
			for (int i = 0; i < itemSets.Count; i++)
			{
				string prodNames = "";
				for (int j = 0; j < LRItemSets[i].MainProductions.Count; j++)
				{
					prodNames = prodNames + LRItemSets[i].MainProductions[j].Value + " ";
				}

				// The doubled backslashes put literal \r sequences into the DOT label, which
				// Graphviz reads as right-aligned line breaks.
				result = result + "I" + LRItemSets[i].Id.ToString() + " [label=\"I" + LRItemSets[i].Id.ToString() + ": (" + prodNames + ")" + "\\r\\r" + LRItemSets[i].ToString() + "\\r\\r" + "dot:" + itemSets[i].LRItems[0].DotPosition.ToString() + " of " + itemSets[i].LRItems[0].SerializedProduction.Count.ToString() + "\"];\r\n";
			}

			//transitions
			for (int i = 0; i < this.LRItemSets.Count; i++)
			{
				for (int j = 0; j < LRItemSets[i].Transitions.Count; j++)
				{
					LRItemSetTransition trt = LRItemSets[i].Transitions[j];
					result = result + "I" + LRItemSets[i].Id.ToString() + " -> I" + trt.DestinationItemSet.Id.ToString() + " [label=\"" + trt.ToString() + "\"];\r\n";
				}
			}

			result = result + "}";
			return result;
		}

		#region LALR
		/// <summary>
		/// Seeds item set 0 with the synthetic start production, closes it, and lets the collection
		/// derive all further sets and transitions. The result is also kept in the LRItemSets
		/// field, which PrintDotNodes and GenerateCompilerInput read.
		/// </summary>
		public LRItemSetCollecton GenerateLRItemSets(ToolStripProgressBar progress)
		{
			LRItemSets = new LRItemSetCollecton();
			LRItemSet itemSet = new LRItemSet();
			itemSet.MainProductions.Add(MainProduction);
			itemSet.Id = 0;
			itemSet.GenerateProductionWithoutAlternatives();
			itemSet.MakeClosure(true);

			LRItemSets.Add(itemSet);
			LRItemSets.MakeTransitionsAndItemSets(progress);

			return LRItemSets;
		}

		/// <summary>
		/// Fills LRTable row by row, shifts and gotos from transitions first, then reductions from
		/// complete items. A reduction that meets an existing shift is therefore seen as a
		/// shift/reduce conflict, and the shift is kept.
		/// </summary>
		public void GenerateLRTables(LRItemSetCollecton itemSets)
		{
			//Estados X (simbolos + producciones)
			this.LRTable = new int[itemSets.Count, (Terminals.Count + MaxProductions)];
			this.LRReductionProds = new List<int>();
			this.LRReductionSize = new List<int>();
			this.LRTableDotPosition = new int[itemSets.Count];
			this.LRTableDotCount = new int[itemSets.Count];

			for (int i = 0; i < itemSets.Count; i++)
			{
				for (int j = 0; j < (Terminals.Count + MaxProductions); j++)
				{
					this.LRTable[i, j] = -1; //0 es un estado valido.. no inicializar con 0 o creara problemas en la prueba contra null.
				}

				// Reads item 0 of each set, so every item set must hold at least one item.
				this.LRTableDotPosition[i] = itemSets[i].LRItems[0].DotPosition;
				this.LRTableDotCount[i] = itemSets[i].LRItems[0].SerializedProduction.Count;
			}

			//buscar Eof terminal;
			int terminalEof = FindTerminalByName("Eof").Id;

			for (int i = 0; i < itemSets.Count; i++)
			{
				LRItemSet itemset = itemSets[i];

				for (int j = 0; j < itemset.Transitions.Count; j++)
				{
					LRItemSetTransition trt = itemset.Transitions[j];

					// A terminal transition writes the destination set in the terminal's column,
					// found by Name. A production transition writes it in column Terminals.Count
					// plus the production Id.
					if (trt.ParseObject.Type == ParseBaseObject.PE_TYPE.PE_SCAN)
					{
						int dest = trt.DestinationItemSet.Id;
						string val = trt.ParseObject.Value;
						int term_id = FindTerminalByName(val).Id;

						//calcular GOTO
						LRTable[i, term_id] = dest;
					}
					else if (trt.ParseObject.Type == ParseBaseObject.PE_TYPE.PE_PROD)
					{
						int dest = trt.DestinationItemSet.Id;
						string val = trt.ParseObject.Value;
						DynamicParseObject dpo = FindDynamicObjectByName(val);

						int col_id = Terminals.Count + dpo.Id;

						LRTable[i, col_id] = dest;
					}
				}

				//Solve Reduce
				bool semanticConflictFound = false;
				// At most one conflict is reported per item set.
				for (int j = 0; j < itemset.LRItems.Count; j++)
				{
					LRItem item = itemset.LRItems[j];

					if (item.DotPosition >= item.SerializedProduction.Count) //Dot at last position
					{
						// Each complete item gets its own reduction number, which records the
						// production Id and the symbol count to pop. Example: if this is reduction
						// 7 and its lookahead terminal 3 is free, LRTable[i,3] becomes 1000000007.
						int redn = LRReductionProds.Count;
						LRReductionProds.Add(item.Production.Id);
						LRReductionSize.Add(item.SerializedProduction.Count);

						for (int a = 0; a < item.LookAheads.Count; a++)
						{
							Terminal t = null;
							// A null lookahead stands for end of input and maps to Eof.
							if (item.LookAheads[a] == null)
								t = FindTerminalByName("Eof");
							else
								t = FindTerminalByName(item.LookAheads[a].Value);

							int term_id = t.Id;

							// Reducing the start production on Eof is the accepting action, so it
							// uses the 2000000000 offset instead.
							if (t.Id == terminalEof && item.Production.Id == 0)
							{
								// Writing the same reduction again, as happens with a repeated
								// lookahead, is not a conflict.
								if (LRTable[i, terminalEof] == -1 || LRTable[i, terminalEof] == (2000000000 + redn))
								{
									LRTable[i, terminalEof] = redn + 2000000000;									
								}
								else
								{
									if (!semanticConflictFound)
									{
										// An existing value below 1000000000 is a shift, which
										// stays. Otherwise two reductions collide and a fatal
										// error is recorded.
										if (LRTable[i, terminalEof] < 1000000000) //Shift/Reduce - shift is kept
											this.AddError("GE2000",
												"shift/reduce warning (selected shift) in '" + item.Production.Value + "' production",
												CompilerError.ErrorTypeEnum.Warning);
										else //Reduce/Reduce Unsolvable
											this.AddError("GE2000",
												"reduce/reduce error in '" + item.Production.Value + "' production",
												CompilerError.ErrorTypeEnum.FatalError);
										
										semanticConflictFound = true;
									}
								}
							}
							else if (LRTable[i, term_id] == -1 || LRTable[i, term_id] == (1000000000 + redn))
							{
								LRTable[i, term_id] = redn + 1000000000;
							}
							else
							{
								if (!semanticConflictFound)
								{
									if (LRTable[i, term_id] < 1000000000) //Shift/Reduce - shift is kept
										this.AddError("GE2001",
											"shift/reduce warning (selected shift) in '" + item.Production.Value + "' production",
											CompilerError.ErrorTypeEnum.Warning);
									else //Reduce/Reduce Unsolvable
										this.AddError("GE2001",
											"reduce/reduce error in '" + item.Production.Value + "' production",
											CompilerError.ErrorTypeEnum.FatalError);
								
									semanticConflictFound = true;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A null entry is the empty marker, and an empty list also counts as able to derive
		/// nothing.
		/// </summary>
		public bool ContainsEmpty(List<DynamicParseObject> first)
		{
			if (first.Count == 0)
				return true;

			for (int i = 0; i < first.Count; i++)
			{
				if (first[i] == null)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Compares by Value, and null matches only null.
		/// </summary>
		public bool ContainsLookAhead(List<DynamicParseObject> first, DynamicParseObject dpo)
		{
			bool contains = false;

			for (int i = 0; i < first.Count; i++)
			{
				if ((first[i] != null && dpo != null && first[i].Value == dpo.Value) ||
					(first[i] == null && dpo == null))
				{
					contains = true;
				}
			}

			return contains;
		}

		/// <summary>
		/// A terminal is its own FIRST. For a production, a temporary item set is closed, and the
		/// first symbol of each item is collected when it is a terminal, with no repeated values. A
		/// null empty marker is added first when GenerateProductionWithoutAlternatives returns
		/// true.
		/// </summary>
		public List<DynamicParseObject> FindFirst(DynamicParseObject dpo)
		{
			List<DynamicParseObject> first = new List<DynamicParseObject>();

			//Find First i of an "i" production
			if (dpo.Type == ParseBaseObject.PE_TYPE.PE_SCAN)
			{
				first.Add(dpo);
				return first;
			}

			LRItemSet tempItemSet = new LRItemSet();
			tempItemSet.MainProductions.Add(dpo);

			if (tempItemSet.GenerateProductionWithoutAlternatives())
				first.Add(null);

			tempItemSet.MakeClosure(false);

			for (int i = 0; i < tempItemSet.LRItems.Count; i++)
			{
				if (tempItemSet.LRItems[i].SerializedProduction.Count > 0 && tempItemSet.LRItems[i].SerializedProduction[0].Type == ParseBaseObject.PE_TYPE.PE_SCAN)
				{
					if (ContainsLookAhead(first, tempItemSet.LRItems[i].SerializedProduction[0]) == false)
						first.Add(tempItemSet.LRItems[i].SerializedProduction[0]);
				}
			}

			return first;
		}

		/// <summary>
		/// Looks for dpo, by reference, in the closed items of every production. After each
		/// occurrence, the following symbols contribute their FIRST terminals until one of them
		/// cannot be empty. If the end of the item is reached, the enclosing production's FOLLOW is
		/// added.
		/// </summary>
		public List<DynamicParseObject> FindFollow(DynamicParseObject dpo)
		{
			List<DynamicParseObject> follow = new List<DynamicParseObject>();

			for (int i = 0; i < DynamicParseObjects.Count; i++)
			{
				DynamicParseObject pdpo = this.DynamicParseObjects[i];

				if (pdpo.Type == ParseBaseObject.PE_TYPE.PE_PROD)
				{
					LRItemSet tempItemSet = new LRItemSet();
					tempItemSet.MainProductions.Add(pdpo);
					tempItemSet.GenerateProductionWithoutAlternatives();
					tempItemSet.MakeClosure(false);

					for (int j = 0; j < tempItemSet.LRItems.Count; j++)
					{
						List<DynamicParseObject> serdpo = tempItemSet.LRItems[j].SerializedProduction;

						for (int k = 0; k < serdpo.Count; k++)
						{
							if ((object)serdpo[k] == (object)dpo)
							{
								//El followb obliga a un follow recursivo
								bool followb = false;

								// Example: in A to x B C, where C can be empty and FIRST(C) is c,
								// FOLLOW(B) gains c and then, since the end is reached, FOLLOW(A).
								for (int l = k + 1; l < serdpo.Count; l++)
								{
									DynamicParseObject dpofollow = serdpo[l];

									if (dpofollow.Type == ParseBaseObject.PE_TYPE.PE_SCAN)
									{
										if (!ContainsLookAhead(follow, dpofollow))
											follow.Add(dpofollow);

										followb = true;

										break;
									}

									List<DynamicParseObject> fts = FindFirst(dpofollow);

									for (int ii = 0; ii < fts.Count; ii++)
									{
										if (fts[ii] != null)
										{
											if (!ContainsLookAhead(follow, fts[ii]))
												follow.Add(fts[ii]);
										}
									}

									if (!ContainsEmpty(fts))
									{
										followb = true;
										break;
									}
								}

								if (!followb)
								{
									List<DynamicParseObject> follow2 = null;

									// Before recursing, the enclosing production's Follow is set
									// to an empty list. A nested lookup of that production then
									// copies the list instead of recursing again, which ends
									// recursion between mutually dependent productions.
									if (pdpo.Follow == null)
									{
										pdpo.Follow = new List<DynamicParseObject>();
										follow2 = FindFollow(pdpo); //aun no se calcula el follow! hacer recursivo
									}
									else
										follow2 = new List<DynamicParseObject>(pdpo.Follow);

									for (int l1 = 0; l1 < follow2.Count; l1++)
									{
										if (!ContainsLookAhead(follow, follow2[l1]))
											follow.Add(follow2[l1]);
									}
								}
							}
						}
					}
				}
			}

			return follow;
		}
		#endregion LALR
	}
}
