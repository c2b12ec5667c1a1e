/*
 * Gives the tests the library's built-in tables and grammar. Input copies every scanner and parser
 * table from CompilerInternals into a CompilerInput. Terminal looks up a terminal's row index by
 * either of its two names. Parse repeats the compiler's steps after a parse: clear comments,
 * parse, cut the tree, renumber it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renberel.Compilers.VisualBNF.ParseTables.ParseTable;

namespace Renberel.Compilers.VisualBNF.Tests
{
    /// <summary>
    /// The library's built-in tables, put into a CompilerInput as InteropCompiler does.
    /// </summary>
    static class BuiltInTables
    {
        public static CompilerInput Input()
        {
            CompilerInternals tables = new CompilerInternals();
            CompilerInput input = new CompilerInput();
            input.DFAMultiStopTable = tables.DFAMultiStopTable;
            input.DFAStopTable = tables.DFAStopTable;
            input.DFATable = tables.DFATable;
            input.DFAUnicodeTable = tables.DFAUnicodeTable;
            input.LRTable = tables.LRTable;
            input.ProductionSymbols = tables.ProductionSymbols;
            input.ReductionProds = tables.ReductionProds;
            input.ReductionSize = tables.ReductionSize;
            input.TerminalEofIndex = tables.TerminalEofIndex;
            input.TerminalSymbols = tables.TerminalSymbols;
            input.TerminalWSIndex = tables.TerminalWSIndex;
            input.LRTableDotPosition = tables.LRTableDotPosition;
            input.LRTableDotCount = tables.LRTableDotCount;
            return input;
        }

        /// <summary>
        /// ParseTable.bnf, the notation's own grammar, copied beside the tests.
        /// </summary>
        public static string Grammar()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ParseTable.bnf"));
        }

        public static int Terminal(string name)
        {
            // The row index is the terminal's number; both columns are checked, so "IDENTIFIER"
            // and "::=" are both found, the first matching row wins, and -1 means no match.
            string[,] symbols = new CompilerInternals().TerminalSymbols;
            for (int i = 0; i < symbols.GetLength(0); i++)
            {
                if (symbols[i, 0] == name || symbols[i, 1] == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Parses a grammar's source, cut and renumbered as InteropCompiler does after a parse.
        /// </summary>
        public static ParseTree Parse(string source, List<CompilerError> errors, out LRParser.Result result)
        {
            // The third argument caps the number of errors the parser collects;
            // MaxErrorsStopsRecovery shows the effect.
            LRParser parser = new LRParser(Input(), errors, 25);
            // ClearComments keeps every offset, so error positions still point into the original
            // source.
            parser.SetSource(new MainForm().ClearComments(source));
            result = parser.Parse();
            // CutAST runs first to collapse chains; RebuildTree then sets parents, depths and
            // indexes again from the root at depth 0. The result is returned through out even when
            // errors were found.
            parser.Tree.CutAST(parser.Tree);
            parser.Tree.RebuildTree(parser.Tree, 0);
            return parser.Tree;
        }
    }
}
