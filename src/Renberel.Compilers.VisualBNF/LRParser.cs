/*
 * Runs a table-driven LR parse over the scanner's tokens, building a ParseTree as it shifts
 * terminals and reduces productions, and recovers from syntax errors by trial. Parse reads actions
 * from lrTable: a plain value shifts to that state, values from 1000000000 reduce and then follow
 * a goto, values from 2000000000 reduce and finish, and -1 is an error. On an error, RecoverError
 * clones the parser into insert, delete, panic and pull candidates, runs each clone a short way
 * with Parse, and scores it by tokens accepted minus errors. It then copies the best candidate's
 * state back before the real parse continues. Nesting limits how deep trials may themselves
 * recover, and only the outermost recovery records an error.
 */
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
		
		/// <summary>
		/// Row i describes terminal i: column 0 is the name put on tree nodes, and column 1 is the
		/// text used in "expected" messages.
		/// </summary>
		string[,] terminals;
		string[] productions;
		/// <summary>
		/// Indexed by state and symbol. Terminals take the first columns, and production p uses
		/// column terminals.GetLength(0) + p for its goto.
		/// </summary>
		int[,] lrTable;
		/// <summary>
		/// Per reduction index: how many stack entries the reduction pops, and which production it
		/// builds.
		/// </summary>
		int[] reductionSize;
		int[] reductionProds;
		int[] lrTableDotPosition;
		int[] lrTableDotCount;
		
		int state;
		int token;
		Stack<int> stackState;
		Stack<LRObject> stackObject;
		modeEnum mode;
		/// <summary>
		/// Depth of RecoverError calls. Clones inherit it through Copy, so a trial parse sees a
		/// value above 0 and stops at its first error.
		/// </summary>
		int nesting;
		public ParseTree Tree;
		int maxNesting=2;
		int maxErrors;
		/// <summary>
		/// Scores for choosing a recovery: errors met and tokens scanned successfully, both counted
		/// from the last Restart.
		/// </summary>
		int totalErrors;
		int totalAccepted;
		
		/// <summary>
		/// afterInsert makes the next shift rewind the scanner to the current token's start.
		/// afterRecover is set by recovery and cleared by an ordinary shift.
		/// </summary>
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
				// Example: for "a\r\nb" with StartIndex 3, 'a' moves to column 2, '\r' starts row
				// 2 at column 1, and the '\n' is skipped, so the error lands at row 2, column 1.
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
		
		/// <summary>
		/// Builds a parser on the same input and source text, with its own new error list, then
		/// takes over this parser's position and stacks. Totals, errors, Tree and the after-insert
		/// and after-recover flags start fresh, so a trial's scores cover only what happens after
		/// the copy.
		/// </summary>
		public LRParser Clone()
		{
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
			// Each stack is copied twice because building a Stack from another enumerates it top
			// first and so reverses it; the second copy restores the order. The LRObject entries
			// themselves are shared.
			stackState = new Stack<int>(new Stack<int>(parser.stackState));
			stackObject = new Stack<LRObject>(new Stack<LRObject>(parser.stackObject));
		}
		
		/// <summary>
		/// The errors list belongs to the caller and is cleared by Restart, both here and on every
		/// later Restart or SetSource.
		/// </summary>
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
			// The scanner is rewound to the start of the new text before the parse state is reset.
			scanner.Text = sourceText;
			scanner.TextOffset = 0;
			Restart();
		}
		
		#endregion
		
		#region "Utilities"

		/// <summary>
		/// Pops size entries off lrObject and widens obj's span to cover all of them. Callers pass
		/// a copy, so their own stack of children stays intact. With size 0 the span is set to
		/// 0..0.
		/// </summary>
		void MergeTokens(Stack<LRObject> lrObject, int size, LRObject obj)
		{
			if (size == 0)
			{
				obj.StartIndex = 0;
				obj.EndIndex = 0;
				return;
			}
			LRObject entry = lrObject.Peek();
			obj.StartIndex = entry.StartIndex;
			obj.EndIndex = entry.EndIndex;
			do
			{
				entry = lrObject.Pop();
				MergeTokenPosition(entry, obj);
				size--;
			}
			while (size > 0);
		}

		/// <summary>
		/// Widens obj2 so its span also covers obj1; obj1 is left unchanged.
		/// </summary>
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
			List<LRParser> candidates = new List<LRParser>();
			// A scan error is recovered by simply reading the next token. No candidates are built
			// and nesting is not raised.
			if (token == -1)
			{
				token = ParseToken();
				return true;
			}
			// Raised for the whole recovery and lowered at the end. Clones made here inherit the
			// raised value, which is how their own Parse and RecoverError calls know they are
			// trials.
			nesting++;

			int i;
			CompilerError error;
			// Insertion is tried only in the outermost recovery, and not when the last recovery
			// chosen was an insertion. Because of the break, only the first terminal with a valid
			// action in this state, other than end of file, is tried.
			if (nesting == 1 && mode != modeEnum.Insert && mode != modeEnum.NormalAfterInsert)
			{
				for (i = 0; i < terminals.GetLength(0); i++)
				{
					if (i != scanner.TerminalEofIndex && lrTable[state, i] != -1)
					{
						LRParser insertParser = Clone();
						insertParser.mode = modeEnum.Insert;
						if (nesting==1)
						{
							error = new CompilerError();
							error.StartIndex = insertParser.scanner.StartIndex;
							error.EndIndex = insertParser.scanner.EndIndex;
							error.ErrorId = "SC0002";
							error.ErrorText = terminals[i, 1] + " expected";
							insertParser.errors.Add(error);
						}
						insertParser.token = i;
						// The inserted terminal carries no text. afterInsert on the trial makes it
						// rescan the current token right after shifting the inserted one.
						insertParser.scanner.Token = "";
						LRParser insertTrial = insertParser.Clone();
						insertTrial.afterInsert = true;
						insertTrial.scanner.TextOffset = insertParser.scanner.StartIndex;
						insertTrial.Parse();
						insertParser.totalErrors = insertTrial.totalErrors;
						// The trial counts the rescanned current token again, so one is taken off.
						// The candidate kept is insertParser, still at the point of insertion, not
						// the trial that ran ahead.
						insertParser.totalAccepted = insertTrial.totalAccepted-1;
						candidates.Add(insertParser);
						break;
					}
				}
			}
			
			// Deletion is always a candidate: the offending token is dropped by reading the next
			// one.
			LRParser deleteParser = Clone();
			if (nesting == 1)
			{
				error = new CompilerError();
				error.StartIndex = deleteParser.scanner.StartIndex;
				error.EndIndex = deleteParser.scanner.EndIndex;
				error.ErrorId = "SC0003";
				error.ErrorText = "Unexpected token";
				deleteParser.errors.Add(error);
			}
			deleteParser.mode = modeEnum.Delete;
			deleteParser.token = deleteParser.ParseToken();
			LRParser deleteTrial = deleteParser.Clone();
			deleteTrial.Parse();
			deleteParser.totalErrors = deleteTrial.totalErrors;
			deleteParser.totalAccepted = deleteTrial.totalAccepted;
			candidates.Add(deleteParser);
			
			// Panic mode: for each terminal valid in this state, tokens are skipped until that
			// terminal turns up.
			for (i = 0; i < terminals.GetLength(0); i++)
			{
				if (i != scanner.TerminalEofIndex && lrTable[state, i] != -1)
				{
					LRParser panicParser = Clone();
					panicParser.mode = modeEnum.Panic;
					if (nesting==1)
					{
						error = new CompilerError();
						error.StartIndex = panicParser.scanner.StartIndex;
						error.EndIndex = panicParser.scanner.EndIndex;
						error.ErrorId = "SC0004";
						error.ErrorText = terminals[i, 1] + " expected";
						panicParser.errors.Add(error);
					}
					// j counts tokens read, and a candidate needs the terminal within 5 reads and
					// before end of file. Example: if the second token read is the wanted one, j
					// is 2, the offending token and one more are discarded, and 2 is added to the
					// trial's errors.
					int j = 0;
					do
					{
						panicParser.token = panicParser.ParseToken();
						if (panicParser.scanner.Eof || j > 5)
						{
							break;
						}
						j++;
					} while (panicParser.token != i);
						
					if (!panicParser.scanner.Eof && j<=5)
					{
						LRParser panicTrial = panicParser.Clone();
						panicTrial.scanner.TextOffset = panicParser.scanner.TextOffset;
						panicTrial.Parse();
						panicParser.totalErrors = panicTrial.totalErrors + j;
						panicParser.totalAccepted = panicTrial.totalAccepted;
						candidates.Add(panicParser);
					}
				}
			}
			
			// Pull: pops one state and object at a time until only the bottom state is left, and
			// tries the current token again from each state not seen before.
			LRParser pullParser = Clone();
			pullParser.mode = modeEnum.Pull;
			List<int> states = new List<int>();
			while (pullParser.stackState.Count > 1)
			{
				int count = pullParser.lrTableDotPosition[pullParser.state];
				count=1;
				for (int k = 0; k < count; k++)
				{
					pullParser.stackState.Pop();
					pullParser.stackObject.Pop();
				}
				pullParser.state = pullParser.stackState.Peek();
				if (!states.Contains(pullParser.state))
				{
					states.Add(pullParser.state);
					// The trial runs on one clone. A second clone, still at the popped position,
					// becomes the candidate and takes the trial's scores.
					LRParser parser = pullParser.Clone();
					parser.Parse();
					int totalAccepted = parser.totalAccepted - 1;
					int totalErrors = parser.totalErrors;
					parser = pullParser.Clone();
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
					candidates.Add(parser);
				}
			}
			// Picks the highest accepted-minus-errors score. A tie goes to fewer errors, and a
			// full tie goes to the earlier candidate, in the order insert, delete, panic, pull.
			// Example: delete with 10 accepted and 2 errors and panic with 9 and 1 both score 8,
			// so panic wins.
			if (candidates.Count > 0)
			{
				LRParser bestParser = candidates[0];
				for (int k = 1; k < candidates.Count; k++)
				{
					if (bestParser.totalAccepted - bestParser.totalErrors < candidates[k].totalAccepted - candidates[k].totalErrors)
					{
						bestParser = candidates[k];
					}
					else if (bestParser.totalAccepted - bestParser.totalErrors == candidates[k].totalAccepted - candidates[k].totalErrors && bestParser.totalErrors > candidates[k].totalErrors)
					{
						bestParser = candidates[k];
					}
				}
				if (nesting == 1)
				{
					// Every candidate built at this level carries exactly one recovery error, and
					// its list starts empty from Clone, so index 0 is that error.
					errors.Add(bestParser.errors[0]);
					this.Copy(bestParser);
					// mode now holds the chosen candidate's mode, copied in. After an insertion,
					// afterInsert makes the next shift, of the inserted terminal, rewind the
					// scanner so the real current token is read again.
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
					// Inside a trial only the state is taken over; no error is recorded.
					Copy(bestParser);
					if (mode==modeEnum.Insert)
					{
						afterInsert=true;
					}
				}
			}
			nesting--;
			this.afterRecover = true;
			return candidates.Count > 0;
		}
		
		#endregion
		
		#region "Parser"
		
		/// <summary>
		/// Runs until the input is accepted or an error cannot or may not be recovered. A trial
		/// clone, with nesting above 0, instead stops at its first error.
		/// </summary>
		public Result Parse()
		{
			bool accepted=false;

			// Only a fresh parser pushes the start state and reads the first token. Recovery
			// clones keep the stack and current token they copied.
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
				// A token of -1 is a scan error. At the top level, scanner.Error goes into the
				// list before recovery is tried.
				if (token == -1)
				{
					totalErrors++;
					// Once the top-level list holds maxErrors entries no more recovery is tried.
					if (nesting == 0 && errors.Count >= maxErrors)
					{
						break;
					}
					if (nesting >= maxNesting)
					{
						break;
					}
					if (nesting == 0)
					{
						errors.Add(scanner.Error);
					}
					RecoverError();
					// A trial ends at its first error; its totals are what the calling
					// RecoverError compares.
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

						// An error at end of input, with no token shifted since the last recovery,
						// ends the parse instead of recovering again.
						if (afterRecover && scanner.Eof)
						{
							break;
						}

						if (nesting<maxNesting)
						{
							// The failed lookup overwrote state with -1, and RecoverError needs
							// the state on top of the stack to find valid terminals.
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
						// Action codes: from 2000000000 a final reduction, from 1000000000 a
						// reduction followed by a goto, and below that a shift. The larger range
						// must be tested first because it also passes the other test. Example:
						// 1000000007 reduces with reduction 7.
						if (state >= 2000000000)
						{
							int reductionIndex = state - 2000000000;
							int size = reductionSize[reductionIndex];
							int productionIndex = reductionProds[reductionIndex];
							// Popped children go onto lrObject so that its top is the leftmost
							// child; their trees are then attached from left to right.
							Stack<LRObject> lrObject = new Stack<LRObject>();
							for (int i = 0; i < size; i++)
							{
								lrObject.Push(stackObject.Pop());
								stackState.Pop();
							}
							LRObject reduced = new LRObject();
							reduced.ObjectId=reductionIndex;
							reduced.ObjectType = LRObject.objectEnum.NonTerminal;
							reduced.Name=productions[productionIndex];
							reduced.Value="";
							if (size == 0)
							{
								reduced.StartIndex=scanner.StartIndex;
								reduced.EndIndex=scanner.EndIndex;
							}
							else
							{
								MergeTokens(new Stack<LRObject>(lrObject), size, reduced);
							}
							reduced.Tree = new ParseTree(reduced.Name, reduced.Value, ParseTree.ParseTreeType.NonTerminal);
							reduced.Tree.StartIndex=reduced.StartIndex;
							reduced.Tree.EndIndex=reduced.EndIndex;
							
							for (int i = 0; i < size; i++)
							{
								reduced.Tree.AddChild(lrObject.Pop().Tree);
							}
							state = stackState.Peek();
							stackObject.Push(reduced);
							
							// The reduction left the start state exposed, so the whole input has
							// been reduced to the start symbol.
							if (state==0)
							{
								accepted=true;
							}
							
							// Only the top-level parse hangs the result on Tree; trial clones
							// leave it out.
							if (nesting==0)
							{
								Tree.AddChild(stackObject.Pop().Tree);
							}
							break;
						}
						
						if (state >= 1000000000)
						{
							int reductionIndex = state - 1000000000;
							int size = reductionSize[reductionIndex];
							int productionIndex = reductionProds[reductionIndex];
							Stack<LRObject> lrObject = new Stack<LRObject>();
							for (int i = 0; i < size; i++)
							{
								lrObject.Push(stackObject.Pop());
								stackState.Pop();
							}
							LRObject reduced = new LRObject();
							reduced.ObjectId=reductionIndex;
							reduced.ObjectType = LRObject.objectEnum.NonTerminal;
							reduced.Name=productions[productionIndex];
							reduced.Value="";
							if (size == 0)
							{
								reduced.StartIndex=scanner.StartIndex;
								reduced.EndIndex=scanner.EndIndex;
							}
							else
							{
								MergeTokens(new Stack<LRObject>(lrObject), size, reduced);
							}
							reduced.Tree = new ParseTree(reduced.Name, reduced.Value, ParseTree.ParseTreeType.NonTerminal);
							reduced.Tree.StartIndex=reduced.StartIndex;
							reduced.Tree.EndIndex=reduced.EndIndex;
							
							for (int i = 0; i < size; i++)
							{
								reduced.Tree.AddChild(lrObject.Pop().Tree);
							}
							stackObject.Push(reduced);
							state = stackState.Peek();
							// Goto: the column for production p comes after all terminal columns.
							state = lrTable[state, terminals.GetLength(0) + productionIndex];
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
							
							// After an inserted terminal is shifted, the scanner is rewound to the
							// start of the token it was placed before, so the next ParseToken
							// reads that token again.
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
			
			// AcceptedWithErrors means errors were recorded on the way but recovery still reached
			// the start symbol.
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
		
		public int ParseToken()
		{
			return scanner.ScanToken();
		}

		#endregion
	}
}
