/*
 * Holds two public integer fields, State and StartIndex, as one mutable object.
 */
namespace Renberel.Compilers.VisualBNF
{
    public class LRState
    {
        public int State;
        public int StartIndex;
    }
}
