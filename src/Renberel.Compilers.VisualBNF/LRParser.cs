#region "imports"

using System;
using System.Collections.Generic;

#endregion

namespace Renberel.Compilers.VisualBNF
{
	public class LRParser
	{
		
		#region "Enums"
		
		public enum Result
		{
			Accepted,
			AcceptedWithErrors,
			NotAccepted
		}
		
		enum modeEnum
		{
			Normal,
			NormalAfterInsert,
			Panic,
			Insert,
			Replace,
			Delete,
			Pull
		}
		
		#endregion
		
		#region "Fields"
		
		CompilerInput compilerInput;
		Scanner scanner;
		List<CompilerError> errors;
		
		string[,] terminals;
		string[] productions;
		int[,] lrTable;
		int[] reductionSize;
		int[] reductionProds;
		int[] lrTableDotPosition;
		int[] lrTableDotCount;
		
		int state;
		int token;
		Stack<int> stackState;
		Stack<LRObject> stackObject;
		modeEnum mode;
		int nesting;
		public ParseTree Tree;
		int maxNesting=2;
		int maxErrors;
		int totalErrors;
		int totalAccepted;
		
		bool afterInsert;
		bool afterRecover;
		
		#endregion
		
		#region "API"
		
		/// <summary>
		/// Row and column are 1-based. A CR/LF pair counts as a single line break, because the LF
		/// right after a CR moves neither row nor column. An error with StartIndex -1 is
		/// treated as end of input: the loop runs to the end of the text, and the error is given a
		/// span one past the text.
		/// </summary>
		public void CalculateColumnsAndRowsInErrorList(List<CompilerError> errors, string sourceText)
		{
			for (int i = 0; i < errors.Count; i++)
			{
				int line=1;
				int column=1;
				bool breakLine=false;
				int j=0;
				while (errors[i].StartIndex!=j && j<sourceText.Length)
				{
					if ((sourceText[j] == '\r' || sourceText[j] == '\n') && !(breakLine && sourceText[j] == '\n'))
					{
						column=1;
						line++;
						breakLine=sourceText[j] == '\r';
					}
					else
					{
						if (sourceText[j] != '\n') column++;
						breakLine=false;
					}
					j++;
				}
				errors[i].Row=line;
				errors[i].Column=column;
				if (errors[i].StartIndex == -1)
				{
					errors[i].StartIndex=sourceText.Length;
					errors[i].EndIndex=sourceText.Length+1;
				}
			}
		}
		
		public LRParser Clone()
		{
			// The clone gets its own empty error list, so errors added to a trial parser never
			// reach this parser's list.
			List<CompilerError> errors = new List<CompilerError>();
			LRParser parser = new LRParser(compilerInput, errors, maxErrors);
			parser.SetSource(scanner.Text);
			parser.Copy(this);
			return parser;
		}
		
		public void Copy(LRParser parser)
		{
			state = parser.state;
			token = parser.token;
			mode = parser.mode;
			nesting = parser.nesting;
			scanner.TextOffset = parser.scanner.TextOffset;
			scanner.StartIndex = parser.scanner.StartIndex;
			scanner.EndIndex = parser.scanner.EndIndex;
			scanner.Token = parser.scanner.Token;
			scanner.Error = parser.scanner.Error;
			// Building a Stack from a Stack reverses its order, so doing it twice copies the stack
			// in its original order. The LRObject entries are shared between the two parsers, not
			// copied.
			stackState = new Stack<int>(new Stack<int>(parser.stackState));
			stackObject = new Stack<LRObject>(new Stack<LRObject>(parser.stackObject));
		}
		
		public LRParser(CompilerInput compilerInput, List<CompilerError> errors, int maxErrors)
		{
			this.compilerInput = compilerInput;
			this.errors = errors;
			this.maxErrors = maxErrors;
			this.scanner = new Scanner(compilerInput);
			terminals = compilerInput.TerminalSymbols;
			productions = compilerInput.ProductionSymbols;
			reductionSize = compilerInput.ReductionSize;
			reductionProds = compilerInput.ReductionProds;
			lrTableDotPosition = compilerInput.LRTableDotPosition;
			lrTableDotCount = compilerInput.LRTableDotCount;
			lrTable = compilerInput.LRTable;
			this.Restart();
		}

		public void Restart()
		{
			errors.Clear();
			Tree = new ParseTree("Root", "", ParseTree.ParseTreeType.Root);
			mode = modeEnum.Normal;
			totalErrors = 0;
			totalAccepted = 0;
			nesting = 0;
			afterInsert = false;
			afterRecover = false;
			state = 0;
			token = 0;
			stackState = new Stack<int>();
			stackObject = new Stack<LRObject>();
		}

		public void SetSource(string sourceText)
		{
			scanner.Text = sourceText;
			scanner.TextOffset = 0;
			Restart();
		}
		
		#endregion
		
		#region "Utilities"

		/// <summary>
		/// Widens obj to the smallest range that covers the top size entries, popping them as it
		/// goes. A size of 0 gives the range 0..0.
		/// </summary>
		void MergeTokens(Stack<LRObject> lrObject, int size, LRObject obj)
		{
			if (size == 0)
			{
				obj.StartIndex = 0;
				obj.EndIndex = 0;
				return;
			}
			LRObject obj2 = lrObject.Peek();
			obj.StartIndex = obj2.StartIndex;
			obj.EndIndex = obj2.EndIndex;
			do
			{
				obj2 = lrObject.Pop();
				MergeTokenPosition(obj2, obj);
				size--;
			}
			while (size > 0);
		}

		void MergeTokenPosition(LRObject obj1, LRObject obj2)
		{
			if (obj1.StartIndex < obj2.StartIndex)
			{
				obj2.StartIndex = obj1.StartIndex;
			}
			if (obj1.EndIndex > obj2.EndIndex)
			{
				obj2.EndIndex = obj1.EndIndex;
			}
		}

		// Errors
		
		bool RecoverError()
		{
			List<LRParser> clone = new List<LRParser>();
			if (token == -1)
			{
				token = ParseToken();
				return true;
			}
			nesting++;

			int i;
			CompilerError error;
			if (nesting == 1 && mode != modeEnum.Insert && mode != modeEnum.NormalAfterInsert)
			{
				// Insert is tried only at the top level and not right after an earlier insert.
				// This stops a run of insertions that never reads any input.
				for (i = 0; i < terminals.GetLength(0); i++)
				{
					if (i != scanner.TerminalEofIndex && lrTable[state, i] != -1)
					{
						LRParser parser4 = Clone();
						parser4.mode = modeEnum.Insert;
						if (nesting==1)
						{
							error = new CompilerError();
							error.StartIndex = parser4.scanner.StartIndex;
							error.EndIndex = parser4.scanner.EndIndex;
							error.ErrorId = "SC0002";
							error.ErrorText = terminals[i, 1] + " expected";
							parser4.errors.Add(error);
						}
						parser4.token = i;
						parser4.scanner.Token = "";
						LRParser parser5 = parser4.Clone();
						parser5.afterInsert = true;
						parser5.scanner.TextOffset = parser4.scanner.StartIndex;
						parser5.Parse();
						parser4.totalErrors = parser5.totalErrors;
						// The inserted token was counted as accepted by the trial parse, so one is
						// taken off to keep it from looking like real progress.
						parser4.totalAccepted = parser5.totalAccepted-1;
						clone.Add(parser4);
						break;
					}
				}
			}
			
			LRParser parser3 = Clone();
			if (nesting == 1)
			{
				error = new CompilerError();
				error.StartIndex = parser3.scanner.StartIndex;
				error.EndIndex = parser3.scanner.EndIndex;
				error.ErrorId = "SC0003";
				error.ErrorText = "Unexpected token";
				parser3.errors.Add(error);
			}
			parser3.mode = modeEnum.Delete;
			parser3.token = parser3.ParseToken();
			LRParser parser6 = parser3.Clone();
			parser6.Parse();
			parser3.totalErrors = parser6.totalErrors;
			parser3.totalAccepted = parser6.totalAccepted;
			clone.Add(parser3);
			
			for (i = 0; i < terminals.GetLength(0); i++)
			{
				if (i != scanner.TerminalEofIndex && lrTable[state, i] != -1)
				{
					LRParser parser7 = Clone();
					parser7.mode = modeEnum.Panic;
					if (nesting==1)
					{
						error = new CompilerError();
						error.StartIndex = parser7.scanner.StartIndex;
						error.EndIndex = parser7.scanner.EndIndex;
						error.ErrorId = "SC0004";
						error.ErrorText = terminals[i, 1] + " expected";
						parser7.errors.Add(error);
					}
					int j = 0;
					do
					{
						parser7.token = parser7.ParseToken();
						// Panic mode skips at most six tokens looking for the expected terminal.
						// The skipped count j is added to the error score below.
						if (parser7.scanner.Eof || j > 5)
						{
							break;
						}
						j++;
					} while (parser7.token != i);
						
					if (!parser7.scanner.Eof && j<=5)
					{
						LRParser parser9 = parser7.Clone();
						parser9.scanner.TextOffset = parser7.scanner.TextOffset;
						parser9.Parse();
						parser7.totalErrors = parser9.totalErrors + j;
						parser7.totalAccepted = parser9.totalAccepted;
						clone.Add(parser7);
					}
				}
			}
			
			LRParser parser11 = Clone();
			parser11.mode = modeEnum.Pull;
			List<int> states = new List<int>();
			while (parser11.stackState.Count > 1)
			{
				int count = parser11.lrTableDotPosition[parser11.state];
				// This always overwrites the dot-position count, so each pull step pops exactly
				// one state.
				count=1;
				for (int k = 0; k < count; k++)
				{
					parser11.stackState.Pop();
					parser11.stackObject.Pop();
				}
				parser11.state = parser11.stackState.Peek();
				// Each exposed state is tried only once, because repeated states would give the
				// same candidate.
				if (!states.Contains(parser11.state))
				{
					states.Add(parser11.state);
					LRParser parser = parser11.Clone();
					parser.Parse();
					int totalAccepted = parser.totalAccepted - 1;
					int totalErrors = parser.totalErrors;
					parser = parser11.Clone();
					parser.totalAccepted = totalAccepted;
					parser.totalErrors = totalErrors;
					if (nesting==1)
					{
						CompilerError error2 = new CompilerError();
						error2.StartIndex = parser.scanner.StartIndex;
						error2.EndIndex = parser.scanner.EndIndex;
						error2.ErrorId = "SC0005";
						error2.ErrorText = "invalid expression term '" + terminals[parser.token,1] + "'";
						parser.errors.Add(error2);
					}
					clone.Add(parser);
				}
			}
			if (clone.Count > 0)
			{
				LRParser parser12 = clone[0];
				for (int k = 1; k < clone.Count; k++)
				{
					// The candidate with the highest accepted-minus-errors score wins. On a tie,
					// the one with fewer errors wins; otherwise the earlier one in the list stays.
					if (parser12.totalAccepted - parser12.totalErrors < clone[k].totalAccepted - clone[k].totalErrors)
					{
						parser12 = clone[k];
					}
					else if (parser12.totalAccepted - parser12.totalErrors == clone[k].totalAccepted - clone[k].totalErrors && parser12.totalErrors > clone[k].totalErrors)
					{
						parser12 = clone[k];
					}
				}
				if (nesting == 1)
				{
					// Each candidate's own errors list starts empty in Clone, so index 0 is the
					// message that candidate's repair added at nesting 1.
					errors.Add(parser12.errors[0]);
					this.Copy(parser12);
					if (mode == modeEnum.Insert)
					{
						afterInsert = true;
						mode = modeEnum.NormalAfterInsert;
					}
					else
					{
						mode = modeEnum.Normal;
					}
				}
				else
				{
					Copy(parser12);
					if (mode==modeEnum.Insert)
					{
						afterInsert=true;
					}
				}
			}
			nesting--;
			this.afterRecover = true;
			return clone.Count > 0;
		}
		
		#endregion
		
		#region "Parser"
		
		public Result Parse()
		{
			bool accepted=false;

			if (mode==modeEnum.Normal)
			{
				stackState.Push(state);
				token = ParseToken();
				if (token != -1)
				{
					totalAccepted++;
				}
			}
			do
			{
				if (token == -1)
				{
					totalErrors++;
					// Once the top-level list holds maxErrors entries no more recovery is tried.
					if (nesting == 0 && errors.Count >= maxErrors)
					{
						break;
					}
					// Recovery inside recovery is limited to maxNesting levels (2). This stops
					// trial clones from spawning further clones without end.
					if (nesting >= maxNesting)
					{
						break;
					}
					if (nesting == 0)
					{
						errors.Add(scanner.Error);
					}
					RecoverError();
					// A nested trial parser returns as soon as its own recovery finishes. Its
					// caller needs only its totalErrors and totalAccepted scores.
					if (nesting>0)
					{
						return Result.Accepted;
					}
				}
				else
				{
					state = stackState.Peek();
					state = lrTable[state, token];
					if (state == -1)
					{
						totalErrors++;
						if (nesting == 0 && errors.Count >= maxErrors)
						{
							break;
						}

						if (afterRecover && scanner.Eof)
						{
							break;
						}

						if (nesting<maxNesting)
						{
							state = stackState.Peek();
							if (!RecoverError())
							{
								state = -1;
							}
						}
						
						if (nesting>0)
						{
							return Result.Accepted;
						}
					}
					else
					{
						// Table entries at or above 2000000000 are reductions whose result is the
						// last step before accept. The value minus 2000000000 indexes
						// reductionSize and reductionProds.
						if (state >= 2000000000)
						{
							int num2 = state - 2000000000;
							int size = reductionSize[num2];
							int num3 = reductionProds[num2];
							Stack<LRObject> lrObject = new Stack<LRObject>();
							for (int i = 0; i < size; i++)
							{
								lrObject.Push(stackObject.Pop());
								stackState.Pop();
							}
							LRObject obj2 = new LRObject();
							obj2.ObjectId=num2;
							obj2.ObjectType = LRObject.objectEnum.NonTerminal;
							obj2.Name=productions[num3];
							obj2.Value="";
							// An empty production has no tokens to span, so it takes the current
							// token's range. Without this its span would stay 0 and FindTreeAtPos
							// would miss it.
							if (size == 0)
							{
								obj2.StartIndex=scanner.StartIndex;
								obj2.EndIndex=scanner.EndIndex;
							}
							else
							{
								// A copy is passed because MergeTokens pops its stack, and
								// lrObject must keep its entries for the child loop below.
								MergeTokens(new Stack<LRObject>(lrObject), size, obj2);
							}
							obj2.Tree = new ParseTree(obj2.Name, obj2.Value, ParseTree.ParseTreeType.NonTerminal);
							obj2.Tree.StartIndex=obj2.StartIndex;
							obj2.Tree.EndIndex=obj2.EndIndex;
							
							for (int i = 0; i < size; i++)
							{
								obj2.Tree.AddChild(lrObject.Pop().Tree);
							}
							state = stackState.Peek();
							stackObject.Push(obj2);
							
							// After the final reduction the exposed state is 0 only when the whole
							// input reduced to the start symbol, so only then is the parse
							// accepted.
							if (state==0)
							{
								accepted=true;
							}
							
							// Only the top-level parser attaches its result to Tree; the trial
							// clones run during recovery leave their Tree untouched.
							if (nesting==0)
							{
								Tree.AddChild(stackObject.Pop().Tree);
							}
							break;
						}
						
						// Entries from 1000000000 up to 2000000000 are ordinary reductions.
						// Example: 1000000007 reduces by rule 7, pops reductionSize[7] entries,
						// then takes the goto column terminals.GetLength(0) + reductionProds[7].
						if (state >= 1000000000)
						{
							int num2 = state - 1000000000;
							int size = reductionSize[num2];
							int num3 = reductionProds[num2];
							Stack<LRObject> lrObject = new Stack<LRObject>();
							for (int i = 0; i < size; i++)
							{
								lrObject.Push(stackObject.Pop());
								stackState.Pop();
							}
							LRObject obj2 = new LRObject();
							obj2.ObjectId=num2;
							obj2.ObjectType = LRObject.objectEnum.NonTerminal;
							obj2.Name=productions[num3];
							obj2.Value="";
							if (size == 0)
							{
								obj2.StartIndex=scanner.StartIndex;
								obj2.EndIndex=scanner.EndIndex;
							}
							else
							{
								MergeTokens(new Stack<LRObject>(lrObject), size, obj2);
							}
							obj2.Tree = new ParseTree(obj2.Name, obj2.Value, ParseTree.ParseTreeType.NonTerminal);
							obj2.Tree.StartIndex=obj2.StartIndex;
							obj2.Tree.EndIndex=obj2.EndIndex;
							
							for (int i = 0; i < size; i++)
							{
								obj2.Tree.AddChild(lrObject.Pop().Tree);
							}
							stackObject.Push(obj2);
							state = stackState.Peek();
							// The goto columns sit after all the terminal columns in lrTable, so
							// nonterminal n is stored at column terminal count + n.
							state = lrTable[state, terminals.GetLength(0) + num3];
							stackState.Push(state);
						}
						else
						{
							LRObject obj = new LRObject();
							obj.ObjectId=token;
							obj.ObjectType = LRObject.objectEnum.Terminal;
							obj.Name=terminals[token, 0];
							obj.Value=scanner.Token;
							obj.StartIndex=scanner.StartIndex;
							obj.EndIndex=scanner.EndIndex;
							obj.Tree = new ParseTree(obj.Name, obj.Value, ParseTree.ParseTreeType.Terminal);
							obj.Tree.StartIndex=obj.StartIndex;
							obj.Tree.EndIndex=obj.EndIndex;
							
							stackObject.Push(obj);
							stackState.Push(state);
							
							// After an inserted token is shifted, the scanner is moved back to the
							// start of the real token, so that token is read again instead of
							// being skipped.
							if (afterInsert)
							{
								afterInsert = false;
								scanner.TextOffset = scanner.StartIndex;
							}
							else
							{
								afterRecover = false;
							}
							token = ParseToken();
							if (token != -1)
							{
								totalAccepted++;
							}
						}
						
					}
				}
			}
			while (state != -1 && state < 2000000000);
			
			if (accepted)
			{
				if (errors.Count>0)
				{
					return Result.AcceptedWithErrors;
				}
				else
				{
					return Result.Accepted;
				}
			}
			else
			{
				return Result.NotAccepted;
			}
		}
		
		/// <summary>
		/// Every scanner result goes through here; -1 marks a token the scanner could not read, and
		/// Parse treats it as an error rather than as a terminal index.
		/// </summary>
		public int ParseToken()
		{
			int val = scanner.ScanToken();
			return val;
		}

		#endregion
	}
}
