using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// One node of a grammar's production tree: a named production, a terminal reference, or an
    /// anonymous sequence, choice or empty node. Nodes are compared by reference.
    /// </summary>
    public class DynamicParseObject
    {
        public string Name;
        /// <summary>
        /// The production's or terminal's name; "" for anonymous nodes.
        /// </summary>
        public string Value = "";
        public ParseBaseObject.PE_TYPE Type;
        public List<DynamicParseObject> ChildNodes = new List<DynamicParseObject>();
        public bool Used;
        public int Id;
        public List<DynamicParseObject> First;
        /// <summary>
        /// Null until FindFollow has computed it.
        /// </summary>
        public List<DynamicParseObject> Follow;
    }

    /// <summary>
    /// A %Name% = "value"; parameter of a grammar.
    /// </summary>
    public class Parameter
    {
        public string Name;
        public string Value;
    }
}
