/*
 * Two groups of tests: one parses the built-in grammar with the built-in tables and checks the
 * tree shape through TreeSearch, and the other runs CodeGenerator on a minimal CompilerInput. The
 * generated C# is compiled in memory with CodeDOM and its DFATable read back by reflection to
 * compare with the input; EscapeString is checked on its own.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Microsoft.CSharp;
using Xunit;

namespace Renberel.Compilers.VisualBNF.Tests
{
    public class BuiltInTablesTests
    {
        /// <summary>
        /// Collects every node with the given label by calling FindToLast until it returns null.
        /// </summary>
        static List<ParseTree> FindAll(ParseTree tree, string label)
        {
            List<ParseTree> found = new List<ParseTree>();
            TreeSearch search = new TreeSearch();
            search.MarkStartPoint(tree, label, true);
            ParseTree node;
            while ((node = search.FindToLast()) != null)
            {
                found.Add(node);
            }
            return found;
        }

        [Fact]
        public void BuiltInTablesParseTheirOwnGrammar()
        {
            string grammar = BuiltInTables.Grammar();
            List<CompilerError> errors = new List<CompilerError>();
            LRParser.Result result;
            ParseTree tree = BuiltInTables.Parse(grammar, errors, out result);

            Assert.Equal(LRParser.Result.Accepted, result);
            Assert.Empty(errors);
            // The built-in grammar has a single parameter line; child 1 holds its name and child 4
            // its quoted value.
            ParseTree parameter = Assert.Single(FindAll(tree, "PARAMS"));
            Assert.Equal("Entry", parameter.ChildNodes[1].ValueName);
            Assert.Equal("QUOTEDSTRING", parameter.ChildNodes[4].LabelName);

            ParseTree charset = Assert.Single(FindAll(tree, "CHARSETS"));
            Assert.Equal("StringChar", charset.ChildNodes[1].ValueName);
            Assert.Equal("NAMED_CHARSETS", charset.ChildNodes[4].LabelName);
            // The charset expression continues in CHARSETS2, whose first part holds the "+"
            // operator and a custom charset after it.
            ParseTree rest = charset.ChildNodes[5];
            Assert.Equal("CHARSETS2", rest.LabelName);
            Assert.Equal("+", rest.ChildNodes[0].ChildNodes[0].ValueName);
            Assert.Equal("CUSTOM_CHARSETS", rest.ChildNodes[2].ChildNodes[1].LabelName);

            List<ParseTree> terminals = FindAll(tree, "TERMINALS");
            // The first terminal's body is an AND whose second part is an expression followed by a
            // star.
            Assert.Equal(3, terminals.Count);
            ParseTree identifier = terminals[0].ChildNodes[2];
            Assert.Equal("TERM_ARG_AND", identifier.LabelName);
            Assert.Equal("TERM_EXPR", identifier.ChildNodes[1].ChildNodes[0].LabelName);
            Assert.Equal("*", identifier.ChildNodes[1].ChildNodes[1].ChildNodes[0].ValueName);
            Assert.Equal("QUOTEDSTRING", terminals[1].ChildNodes[2].ChildNodes[0].LabelName);

            List<ParseTree> productions = FindAll(tree, "PRODS");
            // Split yields one more piece than there are separators, so two " ::= " give three
            // pieces and two productions.
            Assert.Equal(grammar.Split(new string[] { " ::= " }, StringSplitOptions.None).Length - 1, productions.Count);
            ParseTree body = productions[0].ChildNodes[2];
            Assert.Equal("OR", body.LabelName);
            Assert.Equal("AND", body.ChildNodes[0].LabelName);
            Assert.Equal("OBJECT", body.ChildNodes[2].LabelName);
        }
    }

    public class CodeGeneratorTests
    {
        /// <summary>
        /// Lines are joined with CRLF and compiled in memory with no extra assemblies referenced,
        /// so the generated code must stand alone.
        /// </summary>
        static CompilerResults Compile(List<string> lines)
        {
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateInMemory = true;
            return new CSharpCodeProvider().CompileAssemblyFromSource(parameters, string.Join("\r\n", lines.ToArray()));
        }

        [Fact]
        public void UnicodeSubTableRowsAreWrittenOnce()
        {
            // One state with a character of high byte 1, looked up through DFATable row 1.
            CompilerInput input = new CompilerInput();
            input.TerminalSymbols = new string[,] { { "Eof", "Eof" }, { "Whitespace", "Whitespace" } };
            input.DFAUnicodeTable = new int[1, 256];
            input.DFAUnicodeTable[0, 1] = 1;
            input.DFATable = new int[2, 256];
            input.DFATable[1, 0x16] = 0;
            input.DFAStopTable = new int[] { 0 };
            input.DFAMultiStopTable = new int[][] { new int[] { 0 } };
            input.ProductionSymbols = new string[] { "S'" };
            input.ReductionProds = new int[] { 0 };
            input.ReductionSize = new int[] { 0 };
            input.LRTableDotPosition = new int[] { 0 };
            input.LRTableDotCount = new int[] { 0 };
            input.LRTable = new int[1, 3];
            List<string> lines = new List<string>();
            // Generate yields the source one line at a time; the lines are gathered for compiling.
            foreach (string line in new CodeGenerator("Unicode", input, null).Generate())
            {
                lines.Add(line);
            }

            CompilerResults results = Compile(lines);

            // Any compile error means the generator wrote invalid C#.
            Assert.Empty(results.Errors);
            // The namespace ends in the name given to the CodeGenerator constructor, "Unicode".
            object tables = results.CompiledAssembly.CreateInstance("Renberel.Compilers.VisualBNF.ParseTables.Unicode.CompilerInternals");
            int[,] dfaTable = (int[,])tables.GetType().GetField("DFATable").GetValue(tables);
            // Comparing the whole 2 by 256 array shows each row came through exactly once with its
            // values intact.
            Assert.Equal(input.DFATable, dfaTable);
        }

        [Fact]
        public void EscapeStringWritesCSharpEscapes()
        {
            CodeGenerator generator = new CodeGenerator("x", new CompilerInput(), null);

            // Quote and backslash each get a preceding backslash.
            Assert.Equal("a\\\"b\\\\c", generator.EscapeString("a\"b\\c"));
            // Control characters become their named escapes, not raw characters.
            Assert.Equal("\\r\\n\\t\\0\\v\\f", generator.EscapeString("\r\n\t\0\v\f"));
            // Four hex digits, so a following hex digit is not read as part of the escape.
            Assert.Equal("\\x0001a\\x0416b", generator.EscapeString("\u0001a\u0416b"));
            // Non-ASCII and printable characters pass through unchanged.
            Assert.Equal("\u00e9 + 1", generator.EscapeString("\u00e9 + 1"));
        }
    }
}
