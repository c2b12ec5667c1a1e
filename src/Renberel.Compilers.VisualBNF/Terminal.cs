using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// A node of a terminal's regular expression: a sequence (And), alternatives (Or) or one
    /// character (Terminal). The top node of a terminal definition carries its name and NFA.
    /// </summary>
    public class Terminal
    {
        public enum TypeEnum
        {
            And,
            Or,
            Terminal
        }
        public enum ModifierEnum
        {
            One,
            NoneOrOne,
            OneOrMore,
            NoneOrMore
        }
        public TypeEnum Type;
        public ModifierEnum Modifier = ModifierEnum.One;
        public string Name;
        public string Label;
        /// <summary>
        /// The text shown for the terminal; null means its Name is shown.
        /// </summary>
        public string Value;
        public int Id;
        public bool Used;
        public char Character;
        public List<Terminal> ChildNodes = new List<Terminal>();
        public NFAStateNode BeginNFANode;

        public Terminal(TypeEnum type)
        {
            this.Type = type;
        }
    }
}
