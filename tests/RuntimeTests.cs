/*
 * Tests the runtime pieces on the built-in tables. For the parser it covers error repair, invalid
 * characters, row and column calculation and the error cap. For the scanner it covers token spans
 * and bad characters. It also covers ParseTree cutting, rebuilding and cloning, TreeSearch by
 * position and by label, and the CompilerError text. Parsed trees go through BuiltInTables.Parse,
 * so they are cut and renumbered as the compiler leaves them.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Renberel.Compilers.VisualBNF.Tests
{
    public class LRParserTests
    {
        [Fact]
        public void MissingSemicolonIsRepairedWithSC0002()
        {
            List<CompilerError> errors = new List<CompilerError>();
            LRParser.Result result;
            // The parameter lacks its ';'; the parser inserts it and finishes, so the result is
            // AcceptedWithErrors, not NotAccepted.
            BuiltInTables.Parse("%Entry% = \"A\"\nA ::= \"x\";", errors, out result);

            Assert.Equal(LRParser.Result.AcceptedWithErrors, result);
            CompilerError error = Assert.Single(errors);
            Assert.Equal("SC0002", error.ErrorId);
            Assert.Equal("; expected", error.ErrorText);
        }

        [Fact]
        public void InvalidCharacterGivesSC0001()
        {
            List<CompilerError> errors = new List<CompilerError>();
            LRParser.Result result;
            // '#' sits at offset 11: "A ::= \"x\";" fills 0 to 9, and a space follows.
            BuiltInTables.Parse("A ::= \"x\"; # B ::= \"y\";", errors, out result);

            Assert.Equal("SC0001", errors[0].ErrorId);
            Assert.Equal("Invalid character '#'", errors[0].ErrorText);
            Assert.Equal(11, errors[0].StartIndex);
        }

        [Fact]
        public void RowsAndColumnsAreOneBasedWithCrLfAsOneBreak()
        {
            // Offsets: a0 b1 \r2 \n3 c4 d5 \n6 \n7 e8 f9, which gives the rows "ab", "cd", "",
            // "ef".
            string source = "ab\r\ncd\n\nef";
            List<CompilerError> errors = new List<CompilerError>();
            // -1 stands for an error at the end of input.
            foreach (int start in new int[] { 1, 5, 9, -1 })
            {
                CompilerError error = new CompilerError();
                error.StartIndex = start;
                errors.Add(error);
            }
            // Built only to call CalculateColumnsAndRowsInErrorList; its own error list stays
            // unused.
            new LRParser(BuiltInTables.Input(), new List<CompilerError>(), 25).CalculateColumnsAndRowsInErrorList(errors, source);

            // Offset 1 is 'b', so row 1, column 2; at offset 5, 'd' is on row 2 because \r\n
            // counts as one break.
            Assert.Equal(new int[] { 1, 2 }, new int[] { errors[0].Row, errors[0].Column });
            Assert.Equal(new int[] { 2, 2 }, new int[] { errors[1].Row, errors[1].Column });
            // Offset 9 is 'f' after the empty row 3, so row 4, column 2.
            Assert.Equal(new int[] { 4, 2 }, new int[] { errors[2].Row, errors[2].Column });
            // An error at the end of input gets a span one past the text.
            Assert.Equal(new int[] { 4, 3 }, new int[] { errors[3].Row, errors[3].Column });
            Assert.Equal(new int[] { 10, 11 }, new int[] { errors[3].StartIndex, errors[3].EndIndex });
        }

        [Theory]
        [InlineData("A ::= ; ; B ::= ] ] C ::= ) ) D ::= | | E ::= = = F ::= } }")]
        [InlineData("A ::= # \"x\" # ; B ::= # # # C ::= # \"y\" # # ;")]
        public void MaxErrorsStopsRecovery(string source)
        {
            // A high cap first proves the source yields more than 4 errors, so the cap of 3 below
            // really cuts recovery short.
            List<CompilerError> unlimited = new List<CompilerError>();
            LRParser all = new LRParser(BuiltInTables.Input(), unlimited, 100);
            all.SetSource(source);
            all.Parse();
            Assert.True(unlimited.Count > 4);

            List<CompilerError> errors = new List<CompilerError>();
            // One source provokes parser errors with stray punctuation, the other scanner errors
            // with '#'; both kinds count toward the cap.
            LRParser parser = new LRParser(BuiltInTables.Input(), errors, 3);
            parser.SetSource(source);

            // Reaching the cap gives NotAccepted; the range allows one error past the cap.
            Assert.Equal(LRParser.Result.NotAccepted, parser.Parse());
            Assert.InRange(errors.Count, 3, 4);
        }
    }

    public class ScannerTests
    {
        [Fact]
        public void ScanTokenSkipsWhitespaceAndEndsWithEof()
        {
            Scanner scanner = new Scanner(BuiltInTables.Input());
            // Text is set directly; two spaces come before "Expr" and a tab after it.
            scanner.Text = "  Expr\t::=";

            // ScanToken returns the terminal's row index in TerminalSymbols.
            Assert.Equal(BuiltInTables.Terminal("IDENTIFIER"), scanner.ScanToken());
            Assert.Equal("Expr", scanner.Token);
            Assert.Equal(2, scanner.StartIndex);
            // EndIndex here is exclusive, 2 + 4 = 6, unlike TokenInfo.EndIndex, which is
            // inclusive.
            Assert.Equal(6, scanner.EndIndex);
            Assert.Equal(BuiltInTables.Terminal("::="), scanner.ScanToken());
            // Eof stays false until the Eof token itself has been scanned.
            Assert.False(scanner.Eof);
            Assert.Equal(BuiltInTables.Terminal("Eof"), scanner.ScanToken());
            Assert.True(scanner.Eof);
        }

        [Fact]
        public void BadCharacterGivesSC0001AndIsSkipped()
        {
            Scanner scanner = new Scanner(BuiltInTables.Input());
            scanner.Text = "#x";

            // A bad character returns -1 and records the error with the span 0 to 1, end
            // exclusive.
            Assert.Equal(-1, scanner.ScanToken());
            Assert.Equal("SC0001", scanner.Error.ErrorId);
            Assert.Equal(0, scanner.Error.StartIndex);
            Assert.Equal(1, scanner.Error.EndIndex);
            // Scanning resumes after the '#', at 'x'.
            Assert.Equal(BuiltInTables.Terminal("IDENTIFIER"), scanner.ScanToken());
        }
    }

    public class ParseTreeTests
    {
        // Root -> A -> B -> C -> (x, D -> y)
        static ParseTree Chain()
        {
            // AddChild returns the new child, which lets the A -> B -> C chain be built in one
            // statement.
            ParseTree root = new ParseTree("Root", "", ParseTree.ParseTreeType.Root);
            ParseTree c = root.AddChild("A", "", ParseTree.ParseTreeType.NonTerminal)
                .AddChild("B", "", ParseTree.ParseTreeType.NonTerminal)
                .AddChild("C", "", ParseTree.ParseTreeType.NonTerminal);
            c.AddChild("x", "1", ParseTree.ParseTreeType.Terminal);
            c.AddChild("D", "", ParseTree.ParseTreeType.NonTerminal).AddChild("y", "2", ParseTree.ParseTreeType.Terminal);
            return root;
        }

        static string Walk(ParseTree tree)
        {
            // GetNext visits nodes in pre-order, root first, until it returns null.
            string labels = "";
            for (; tree != null; tree = tree.GetNext())
            {
                labels += tree.LabelName + " ";
            }
            return labels.Trim();
        }

        [Fact]
        public void CutASTCollapsesChainsAndRebuildTreeRelinks()
        {
            ParseTree root = Chain();
            // CutAST collapses the single-child chain A -> B -> C so that C hangs from the root;
            // RebuildTree then sets Parent, Depth and Index.
            root.CutAST(root);
            root.RebuildTree(root, 0);

            ParseTree c = root.ChildNodes[0];
            Assert.Equal("C", c.LabelName);
            Assert.Same(root, c.Parent);
            // Depths count from the root at 0, so C is 1, D is 2 and y is 3.
            Assert.Equal(1, c.Depth);
            // D keeps its single child, a terminal.
            ParseTree d = c.ChildNodes[1];
            Assert.Equal("D", d.LabelName);
            Assert.Equal(1, d.Index);
            Assert.Same(c, d.Parent);
            Assert.Equal(3, d.ChildNodes[0].Depth);
            Assert.Equal("Root C x D y", Walk(root));
            // Counts every node under the root but not the root: C, x, D and y.
            Assert.Equal(4, root.GetNumDescendants());
            ParseTree x = c.ChildNodes[0];
            // GetSibling(n) looks n places to the right; x has one sibling, so 2 gives null.
            Assert.Same(d, x.GetSibling(1));
            Assert.Null(x.GetSibling(2));
        }

        [Fact]
        public void CloneCopiesTheShape()
        {
            ParseTree root = Chain();
            ParseTree copy = root.Clone();
            // Both trees are relinked with RebuildTree before they are walked, as the first test
            // does after CutAST.
            copy.RebuildTree(copy, 0);
            root.RebuildTree(root, 0);

            Assert.NotSame(root.ChildNodes[0], copy.ChildNodes[0]);
            Assert.Equal(Walk(root), Walk(copy));
            // The path is Root -> A -> B -> C -> D -> y, so the terminal's value "2" was copied.
            Assert.Equal("2", copy.ChildNodes[0].ChildNodes[0].ChildNodes[0].ChildNodes[1].ChildNodes[0].ValueName);
        }
    }

    public class TreeSearchTests
    {
        // Offsets: "x" at 6, the first ';' at 11, B at 13, C at 19 and 26.
        const string Source = "A ::= \"x\" B;\nB ::= C \"y\";\nC ::= \"z\";\n";

        /// <summary>
        /// Parsed and cut the same way the compiler does it, so the tree has the shape the editor
        /// searches.
        /// </summary>
        static ParseTree Tree()
        {
            LRParser.Result result;
            return BuiltInTables.Parse(Source, new List<CompilerError>(), out result);
        }

        [Fact]
        public void FindsTreesByPosition()
        {
            TreeSearch search = new TreeSearch();
            search.GenerateTreeArray(Tree());

            // Offset 7 falls inside "\"x\"" at 6 to 8; the found terminal's value keeps its
            // quotes.
            ParseTree at = search.FindTreeAtPos(7);
            Assert.Equal("QUOTEDSTRING", at.LabelName);
            Assert.Equal("\"x\"", at.ValueName);
            // No node covers offset 100, past the text.
            Assert.Null(search.FindTreeAtPos(100));
            // Offset 12 is a newline that no node covers, so the nearest node before 13 is the ';'
            // at 11.
            Assert.Equal(11, search.FindTreeBeforePos(13).StartIndex);
            Assert.Equal("IDENTIFIER", search.FindTreeAfterPos(12).LabelName);
            Assert.Equal(13, search.FindTreeAfterPos(12).StartIndex);
        }

        [Fact]
        public void FindStaysInTheSubtreeAndFindToLastGoesOn()
        {
            ParseTree tree = Tree();
            // Root -> BNF -> (BNF -> (A's PRODS, B's PRODS), C's PRODS)
            ParseTree second = tree.ChildNodes[0].ChildNodes[0].ChildNodes[1];
            // The subtree is B's production, with IDENTIFIERs B at 13 and C at 19.
            Assert.Equal("PRODS", second.LabelName);
            TreeSearch search = new TreeSearch();

            // Find stays inside the marked subtree, so it yields 13 and 19 and then null; the C at
            // 26 lies outside.
            search.MarkStartPoint(second, "IDENTIFIER", true);
            Assert.Equal(13, search.Find().StartIndex);
            Assert.Equal(19, search.Find().StartIndex);
            Assert.Null(search.Find());
            // The subtree's last node, ';', matches by type; C's PRODS after it lies outside.
            search.MarkStartPoint(second, "PRODS", true, null, false, ParseTree.ParseTreeType.Terminal, true);
            ParseTree found;
            while ((found = search.Find()) != null)
            {
                // Every match lies inside the subtree, so none can be shallower than its root.
                Assert.True(found.Depth >= second.Depth, found.LabelName + " at " + found.StartIndex);
            }

            // A new MarkStartPoint restarts the search; FindToLast goes past the subtree and also
            // finds the C at 26, making three.
            search.MarkStartPoint(second, "IDENTIFIER", true);
            int count = 0;
            while (search.FindToLast() != null)
            {
                count++;
            }
            Assert.Equal(3, count);

            // FindSibling looks only at the start node's later siblings; here it returns the next
            // one, then null.
            search.MarkStartPoint(second.ChildNodes[0], "", false, "::=", true);
            Assert.Same(second.ChildNodes[1], search.FindSibling());
            Assert.Null(search.FindSibling());
        }

        [Fact]
        public void FindBackwardToFirstWalksBackToTheRoot()
        {
            // Starts from the last child of C's production, the last production in the source.
            ParseTree last = Tree().ChildNodes[0].ChildNodes[1];
            last = last.ChildNodes[last.ChildNodes.Count - 1];
            TreeSearch search = new TreeSearch();
            search.MarkStartPoint(last, "IDENTIFIER", true);

            List<int> starts = new List<int>();
            ParseTree found;
            while ((found = search.FindBackwardToFirst()) != null)
            {
                starts.Add(found.StartIndex);
            }
            // Walks backward from the start to the root, visiting IDENTIFIERs by falling offset: C
            // at 26 and 19, B at 13 and 10, A at 0.
            Assert.Equal(new int[] { 26, 19, 13, 10, 0 }, starts.ToArray());
        }
    }

    public class CompilerErrorTests
    {
        [Fact]
        public void ToStringNamesTypeIdAndPosition()
        {
            CompilerError error = new CompilerError();
            error.ErrorText = "; expected";
            error.ErrorId = "SC0002";
            error.Row = 2;
            error.Column = 5;

            // The format is "Error: text (Error Id: id) at row r, column c"; a new error has an
            // empty text and id and -1 for row and column.
            Assert.Equal("Error: ; expected (Error Id: SC0002) at row 2, column 5", error.ToString());
            Assert.Equal("Error:  (Error Id: ) at row -1, column -1", new CompilerError().ToString());
        }
    }
}
