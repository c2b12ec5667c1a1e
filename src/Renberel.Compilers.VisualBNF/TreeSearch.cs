/*
 * Searches a ParseTree in two ways. For positions, GenerateTreeArray first flattens the tree into
 * TreeArray in pre-order, and FindTreeAtPos, FindTreeBeforePos and FindTreeAfterPos scan that list
 * by text span. For names, MarkStartPoint sets the start node, the cursor CurrentTree and the
 * criteria. Each Find, FindToLast, FindBackwardToFirst or FindSibling call then returns the next
 * match and moves the cursor past it, or returns null when the walk runs out. These searches rely
 * on the Parent, Index and Depth links, so RebuildTree must have been run on the tree.
 */
using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
    public class TreeSearch
    {
        public ParseTree StartTree;
        public ParseTree CurrentTree;
        public string LabelName;
        public string ValueName;
        public ParseTree.ParseTreeType TreeType;
        public bool SearchLabel;
        public bool SearchValue;
        public bool SearchType;
        /// <summary>
        /// Pre-order list of nodes built by GenerateTreeArray; the position searches read only this
        /// list.
        /// </summary>
        public List<ParseTree> TreeArray;

        /// <summary>
        /// TreeArray holds the nodes as they are at the time of this call, so it must be built
        /// again after the tree changes.
        /// </summary>
        public void GenerateTreeArray(ParseTree tree)
        {
            TreeArray = new List<ParseTree>();
            GenerateTreeArrayRecursive(tree, 0);
        }

        private void GenerateTreeArrayRecursive(ParseTree tree, int j)
        {
            TreeArray.Add(tree);
            for (int i = 0; i < tree.ChildNodes.Count; i++)
            {
                ParseTree child = tree.ChildNodes[i];
                GenerateTreeArrayRecursive(child, ++j);
            }
        }

        /// <summary>
        /// Returns the deepest node whose span covers offset, start inclusive and end exclusive;
        /// among equally deep nodes the first in pre-order wins. Example: a root spanning 0 to 10
        /// and its child spanning 4 to 6 both cover offset 5, and the child is deeper, so it is
        /// returned. Returns null if no node covers it.
        /// </summary>
        public ParseTree FindTreeAtPos(int offset)
        {
            ParseTree foundTree = null;
            for (int i = 0; i < TreeArray.Count; i++)
            {
                if (TreeArray[i].StartIndex <= offset && TreeArray[i].EndIndex > offset)
                {
                    if (foundTree == null || TreeArray[i].Depth > foundTree.Depth)
                    {
                        foundTree = TreeArray[i];
                    }
                }
            }
            return foundTree;
        }

        /// <summary>
        /// Among nodes ending at or before offset, the pick moves to any later node whose end and
        /// start are both no earlier than the current pick's. The result is then narrowed to the
        /// deepest node covering the pick's start.
        /// </summary>
        public ParseTree FindTreeBeforePos(int offset)
        {
            ParseTree foundTree = null;
            for (int i = 0; i < TreeArray.Count; i++)
            {
                if (TreeArray[i].EndIndex <= offset)
                {
                    if (foundTree == null 
						|| ( TreeArray[i].EndIndex >= foundTree.EndIndex
						  && TreeArray[i].StartIndex >= foundTree.StartIndex
						   ) )
                    {
                        foundTree = TreeArray[i];
                    }
                }
            }
            if (foundTree != null)
            {
                foundTree=FindTreeAtPos(foundTree.StartIndex);
            }
            return foundTree;
        }
        /// <summary>
        /// Among nodes starting after offset, the pick moves to any later node that starts no later
        /// than the current pick's end and also ends no later than it. The result is then narrowed
        /// to the deepest node covering the pick's start.
        /// </summary>
        public ParseTree FindTreeAfterPos(int offset)
        {
            ParseTree foundTree = null;
            for (int i = 0; i < TreeArray.Count; i++)
            {
                if (TreeArray[i].StartIndex > offset)
                {
                    if (foundTree == null
						|| ( TreeArray[i].StartIndex <= foundTree.EndIndex
						  && TreeArray[i].EndIndex <= foundTree.EndIndex
						   ) )
                    {
                        foundTree = TreeArray[i];
                    }
                }
            }
            if (foundTree != null)
            {
                foundTree=FindTreeAtPos(foundTree.StartIndex);
            }
            return foundTree;
        }

        /// <summary>
        /// This overload switches value and type matching off, leaving ValueName and TreeType as
        /// they were.
        /// </summary>
        public void MarkStartPoint(ParseTree tree, string labelName, bool searchLabel)
        {
            StartTree = tree;
            CurrentTree = tree;
            LabelName = labelName;
            SearchLabel = searchLabel;
            SearchValue = false;
            SearchType = false;
        }

        /// <summary>
        /// Type matching is switched off here.
        /// </summary>
        public void MarkStartPoint(ParseTree tree, string labelName, bool searchLabel, string valueName, bool searchValue)
        {
            StartTree = tree;
            CurrentTree = tree;
            LabelName = labelName;
            SearchLabel = searchLabel;
            ValueName = valueName;
            SearchValue = searchValue;
            SearchType = false;
        }

        public void MarkStartPoint(ParseTree tree, string labelName, bool searchLabel, string valueName, bool searchValue, ParseTree.ParseTreeType treeType, bool searchType)
        {
            StartTree = tree;
            CurrentTree = tree;
            LabelName = labelName;
            SearchLabel = searchLabel;
            ValueName = valueName;
            SearchValue = searchValue;
            TreeType = treeType;
            SearchType = searchType;
        }

        /// <summary>
        /// Walks in pre-order from CurrentTree and returns the first node matching any enabled
        /// criterion, moving the cursor to the node after it.
        /// </summary>
        public ParseTree Find()
        {
            if (CurrentTree == null)
            {
                return null;
            }
            do
            {
                // A node matches when any enabled criterion holds. With no criterion enabled
                // nothing matches, and the walk runs to its end.
                if (      (SearchLabel && CurrentTree.LabelName == LabelName && SearchLabel)
                       || (SearchValue && CurrentTree.ValueName == ValueName && SearchValue)
                       || (SearchType && CurrentTree.Type == TreeType && SearchType)
                       )
                {
                    ParseTree tree = CurrentTree;
                    CurrentTree = CurrentTree.GetNext();
                    // The walk stops only on reaching a node shallower than StartTree, so nodes
                    // after the start node at its own depth, such as its later siblings, are still
                    // searched.
                    if (CurrentTree != null && CurrentTree.Depth < StartTree.Depth)
                    {
                        CurrentTree = null;
                    }
                    return tree;
                }
                else
                {
                    if ((CurrentTree = CurrentTree.GetNext()) == null)
                    {
                        break;
                    }
                    if (CurrentTree.Depth < StartTree.Depth)
                    {
                        break;
                    }
                }
            }
            while (true);
            return null;
        }

        /// <summary>
        /// Uses the same matching as Find but with no depth limit: the walk goes on in pre-order to
        /// the last node of the whole tree.
        /// </summary>
        public ParseTree FindToLast()
        {
            if (CurrentTree == null)
            {
                return null;
            }
            do
            {
                if (      (SearchLabel && CurrentTree.LabelName == LabelName && SearchLabel)
                       || (SearchValue && CurrentTree.ValueName == ValueName && SearchValue)
                       || (SearchType && CurrentTree.Type == TreeType && SearchType)
                       )
                {
                    ParseTree tree = CurrentTree;
                    CurrentTree = CurrentTree.GetNext();
                    return tree;
                }
                else
                {
                    if ((CurrentTree = CurrentTree.GetNext()) == null)
                    {
                        break;
                    }
                }
            }
            while (true);
            return null;
        }

        /// <summary>
        /// Like FindToLast, but walks backwards with GetPrev towards the root.
        /// </summary>
        public ParseTree FindBackwardToFirst()
        {
            if (CurrentTree == null)
            {
                return null;
            }
            do
            {
                if (      (SearchLabel && CurrentTree.LabelName == LabelName && SearchLabel)
                       || (SearchValue && CurrentTree.ValueName == ValueName && SearchValue)
                       || (SearchType && CurrentTree.Type == TreeType && SearchType)
                       )
                {
                    ParseTree tree = CurrentTree;
                    // The cursor steps back so the next call continues towards the root; after the
                    // root it is null.
                    CurrentTree = CurrentTree.GetPrev();
                    return tree;
                }
                else
                {
                    if ((CurrentTree = CurrentTree.GetPrev()) == null)
                    {
                        break;
                    }
                }
            }
            while (true);
            return null;
        }

        /// <summary>
        /// Checks only the current node and its later siblings and ignores the type criterion. It
        /// needs every enabled label and value criterion to match, unlike Find, where any one is
        /// enough. With neither enabled, the current node is returned at once.
        /// </summary>
        public ParseTree FindSibling()
        {
            if (CurrentTree == null)
            {
                return null;
            }
            do
            {
                if (      ((SearchLabel && CurrentTree.LabelName != LabelName) && SearchLabel)
                       || ((SearchValue && CurrentTree.ValueName != ValueName) && SearchValue)
                       )
                {
                    if ((CurrentTree = CurrentTree.GetNextSibling()) == null)
                    {
                        break;
                    }
                }
                else
                {
                    ParseTree tree = CurrentTree;
                    CurrentTree = CurrentTree.GetNextSibling();
                    return tree;
                }
            }
            while (true);
            
            return null;
        }
    }
}
