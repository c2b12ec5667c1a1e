/*
 * Represents a parse tree node with a label, a value, a kind, a text span and an ordered child
 * list, plus Parent, Index and Depth for navigation. AddChild and Clone link only ChildNodes, and
 * Parent, Index and Depth are filled in by RebuildTree. RebuildTree must therefore run on the root
 * before GetNext, GetPrev, the sibling methods or GetRoot are used, and again after CutAST.
 * GetNext and GetPrev step through the tree in pre-order, which is the order TreeSearch walks.
 * CutAST shortens chains of single nonterminal children.
 */
using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
    public class ParseTree
    {
        public List<ParseTree> ChildNodes=new List<ParseTree>();
        public string LabelName;
        public string ValueName;
        public ParseTreeType Type;
        public ParseTree Parent;
        /// <summary>
        /// Position in Parent.ChildNodes and distance from the root; both are set only by
        /// RebuildTree.
        /// </summary>
        public int Index;
        public int Depth;
        public int StartIndex;
        public int EndIndex;
        public enum ParseTreeType
        {
            Root,
            NonTerminal,
            Terminal
        }

        public ParseTree(string labelName, string valueName, ParseTreeType type)
        {
            this.LabelName = labelName;
            this.ValueName = valueName;
            this.Type = type;
        }

        public ParseTree AddChild(string labelName, string valueName, ParseTreeType type)
        {
            ParseTree childNode = new ParseTree(labelName, valueName, type);
            ChildNodes.Add(childNode);
            return childNode;
        }

        public void AddChild(ParseTree tree)
        {
            ChildNodes.Add(tree);
        }

        /// <summary>
        /// Copies the label, value, type and child structure. Spans, Parent, Index and Depth are
        /// not copied.
        /// </summary>
        public ParseTree Clone()
        {
            ParseTree newTree = new ParseTree(LabelName, ValueName, Type);
            CloneRecursive(newTree, this);
            return newTree;
        }

        private void CloneRecursive(ParseTree newTree, ParseTree child)
        {
            for (int i = 0; i < child.ChildNodes.Count; i++)
            {
                ParseTree newChild = new ParseTree(child.ChildNodes[i].LabelName, child.ChildNodes[i].ValueName, child.ChildNodes[i].Type);
                newTree.ChildNodes.Add(newChild);
                CloneRecursive(newChild, child.ChildNodes[i]);
            }
        }

        public ParseTree GetRoot()
        {
            ParseTree tree = this;
            while (tree.Parent != null)
            {
                tree = tree.Parent;
            }
            return tree;
        }

        public ParseTree GetNextSibling()
        {
            if (Parent == null)
            {
                return null;
            }
            if (Index >= Parent.ChildNodes.Count - 1)
            {
                return null;
            }
            return Parent.ChildNodes[Index + 1];
        }

        public ParseTree GetPrevSibling()
        {
            if (Parent == null)
            {
                return null;
            }
            if (Index <= 0)
            {
                return null;
            }
            return Parent.ChildNodes[Index - 1];
        }

        /// <summary>
        /// Pre-order successor: the first child if there is one, otherwise the next sibling of the
        /// nearest node, this one or an ancestor, that is not a last child. Returns null after the
        /// last node.
        /// </summary>
        public ParseTree GetNext()
        {
            if (ChildNodes.Count > 0)
            {
                return ChildNodes[0];
            }
            if (Parent == null)
            {
                return null;
            }
            ParseTree tree = this;
            while (tree.Index >= tree.Parent.ChildNodes.Count - 1)
            {
                tree = tree.Parent;
                if (tree.Parent == null)
                {
                    return null;
                }
            }
            return tree.Parent.ChildNodes[tree.Index + 1];

        }

        /// <summary>
        /// Pre-order predecessor: the parent of a first child, otherwise the last descendant of the
        /// previous sibling. Returns null for the root.
        /// </summary>
        public ParseTree GetPrev()
        {
            if (Parent == null)
            {
                return null;
            }
            if (Index <= 0)
            {
                return Parent;
            }
            ParseTree tree = Parent.ChildNodes[Index - 1];
            while (tree.ChildNodes.Count > 0)
            {
                tree = tree.ChildNodes[tree.ChildNodes.Count - 1];
            }
            return tree;
        }

        /// <summary>
        /// Returns null for an index outside the parent's children. A root node returns itself
        /// only for index 0.
        /// </summary>
        public ParseTree GetSibling(int index)
        {
            if (Parent == null)
            {
                if (index == 0)
                {
                    return this;
                }
                return null;
            }
            if (index < 0)
            {
                return null;
            }
            if (index > Parent.ChildNodes.Count - 1)
            {
                return null;
            }
            return Parent.ChildNodes[index];
        }

        /// <summary>
        /// Counts every node below this one, not itself. Example: a node with two children, one of
        /// which has three children, gives 5.
        /// </summary>
        public int GetNumDescendants()
        {
            int num = ChildNodes.Count;
            for (int i = 0; i < ChildNodes.Count; i++)
            {
                num += ChildNodes[i].GetNumDescendants();
            }
            return num;
        }

        /// <summary>
        /// Sets Depth on tree, and for every descendant sets Parent, Index and a Depth one greater
        /// than its parent's.
        /// </summary>
        public void RebuildTree(ParseTree tree, int depth)
        {
            tree.Depth = depth;
            for (int i = 0; i < tree.ChildNodes.Count; i++)
            {
                ParseTree child = tree.ChildNodes[i];
                child.Parent = tree;
                child.Index = i;
                RebuildTree(child, depth+1);
            }
        }

        /// <summary>
        /// Works bottom-up from the last child to the first: a child with exactly one child that is
        /// a nonterminal is replaced by that grandchild. Since the child's own subtree is cut
        /// first, a chain A, B, C of single nonterminals, with C holding terminals, collapses to C.
        /// A single terminal child is kept. Parent and Index are left stale.
        /// </summary>
        public void CutAST(ParseTree tree)
        {
            for (int i = tree.ChildNodes.Count - 1; i >= 0; i--)
            {
                CutAST(tree.ChildNodes[i]);
                if (       tree.ChildNodes.Count > i
                        && tree.ChildNodes[i].ChildNodes.Count == 1
                        && tree.ChildNodes[i].ChildNodes[0].Type == ParseTree.ParseTreeType.NonTerminal
                        )
                {
                    tree.ChildNodes[i] = tree.ChildNodes[i].ChildNodes[0];
                }
            }
        }
    }
}
