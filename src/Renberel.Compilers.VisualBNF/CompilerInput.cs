/*
 * Carries the source text and the generated DFA scanner and LR parser tables to the Scanner and
 * Parser classes, with every field public and unchecked.
 */
namespace Renberel.Compilers.VisualBNF
{
	/// <summary>
	/// Structure to pass compiler data to Scanner and Parser classes
	/// </summary>
	public struct CompilerInput
	{
		public string				SourceText;
		
		public string[             , ] TerminalSymbols;

		public int					TerminalEofIndex;
		public int					TerminalWSIndex;
		
		/// <summary>
		/// Indexed by state and a character's high byte, giving an intermediate state for
		/// DFATable's low-byte lookup.
		/// </summary>
		public int[                , ] DFAUnicodeTable;
		public int[                , ] DFATable;
		public int[]					DFAStopTable;
		
		public int[][]					DFAMultiStopTable;
		
		public string[]				ProductionSymbols;
		
		public int[]					ReductionProds;
		public int[]					ReductionSize;
		
		public int[]					LRTableDotPosition;
		
		public int[]					LRTableDotCount;
		public int[                , ] LRTable;
	}
}
