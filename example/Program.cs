/*
 * Runs the library end to end from the command line on a grammar file and a sample text. It first
 * colours each grammar line through the IScanner members, using only the scanner tables built into
 * the library, and prints each token's row, span, colour, type and text. It then compiles the
 * grammar, generates the parse tables, tests the sample text against them and prints the tree
 * indented by depth. Errors are printed after each step. The exit code is 0 when the sample
 * parses, 1 on a failed compile, a refused license or a failed test, and 2 on wrong usage.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.VisualStudio.Package;
using Renberel.Compilers.VisualBNF.Interop;
using Renberel.Compilers.VisualBNF.ParseTables.ParseTable;

namespace Renberel.Compilers.VisualBNF.Example
{
    /// <summary>
    /// Drives InteropCompiler as a calling program would, and colours the grammar as the editor
    /// does through Scanner's IScanner members.
    /// Usage: Example.exe grammar.bnf "sample text"
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Exactly two arguments are accepted; any other count prints the usage and returns 2,
            // kept apart from the 1 that every later failure returns.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example.exe grammar.bnf \"sample text\"");
                return 2;
            }
            InteropCompiler compiler = new InteropCompiler();

            // The editor colours a line at a time with the tables built into the library.
            CompilerInternals tables = new CompilerInternals();
            // Only the scanner's tables are copied, because colouring needs no parser tables such
            // as LRTable or ReductionProds.
            CompilerInput input = new CompilerInput();
            input.TerminalSymbols = tables.TerminalSymbols;
            input.TerminalEofIndex = tables.TerminalEofIndex;
            input.TerminalWSIndex = tables.TerminalWSIndex;
            input.DFAUnicodeTable = tables.DFAUnicodeTable;
            input.DFATable = tables.DFATable;
            input.DFAStopTable = tables.DFAStopTable;
            input.DFAMultiStopTable = tables.DFAMultiStopTable;
            IScanner scanner = new Scanner(input);
            string[] lines = File.ReadAllLines(args[0]);
            for (int row = 0; row < lines.Length; row++)
            {
                // The second argument is the offset to start scanning at; 0 colours the whole
                // line.
                scanner.SetSource(lines[row], 0);
                TokenInfo info = new TokenInfo();
                // Declared inside the loop, so every line starts scanning from state 0 and nothing
                // is carried from one line to the next.
                int state = 0;
                while (scanner.ScanTokenAndProvideInfoAboutIt(info, ref state))
                {
                    // EndIndex is inclusive, so the length is End - Start + 1; a token spanning 0
                    // to 3 prints the 4 characters "Expr".
                    Console.WriteLine("{0}:{1}-{2} {3} {4} {5}", row + 1, info.StartIndex, info.EndIndex, info.Color, info.Type,
                        lines[row].Substring(info.StartIndex, info.EndIndex - info.StartIndex + 1));
                }
            }

            try
            {
                // Compile returns false when the grammar has errors, which it leaves in
                // compiler.Errors; the tables used by the calls below come from this step, so it
                // has to run first.
                if (!compiler.Compile(File.ReadAllText(args[0])))
                {
                    PrintErrors(compiler);
                    return 1;
                }
            }
            catch (LicenseException)
            {
                Console.WriteLine("The license was refused: Compile needs a valid License.lic beside the application.");
                return 1;
            }

            // Takes the grammar's path rather than its text and builds the tables Compile
            // produced.
            Console.WriteLine("GenerateParseTable: " + compiler.GenerateParseTable(args[0]));
            PrintErrors(compiler);
            // With true, the tree's first child is the grammar's own top symbol; with false, it is
            // the S' start node.
            bool result = compiler.TestOutputGrammar(args[1], true);
            Console.WriteLine("TestOutputGrammar: " + result);
            PrintErrors(compiler);
            PrintTree(compiler.Tree, 0);
            return result ? 0 : 1;
        }

        static void PrintErrors(InteropCompiler compiler)
        {
            foreach (CompilerError error in compiler.Errors)
            {
                Console.WriteLine(error);
            }
        }

        /// <summary>
        /// Recurses once per child and indents two spaces per level; the value is appended only
        /// when it is not empty.
        /// </summary>
        static void PrintTree(ParseTree tree, int depth)
        {
            Console.WriteLine(new string(' ', depth * 2) + tree.LabelName + (tree.ValueName != "" ? " " + tree.ValueName : ""));
            foreach (ParseTree child in tree.ChildNodes)
            {
                PrintTree(child, depth + 1);
            }
        }
    }
}
