/*
 * Holds one parser stack entry, a terminal token or a reduced nonterminal, with its text span and
 * its subtree.
 */
namespace Renberel.Compilers.VisualBNF
{
	class LRObject
	{
		public enum objectEnum
		{
			Terminal,
			NonTerminal
		}
		public int ObjectId;
		public objectEnum ObjectType;
		public string Name;
		public string Value;
		public ParseTree Tree;
		public int StartIndex;
		public int EndIndex;
	}
}
