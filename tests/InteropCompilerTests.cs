/*
 * Tests InteropCompiler through one shared instance, plus the editor colouring through IScanner.
 * Compile is shown to build the tree before it checks the license. Later tests assign the built-in
 * tables to dynamicCompiler so they can run TestOutputGrammar and GenerateParseTable without a
 * license. The generated assembly is checked field by field against CompilerInternals. Tests in a
 * class share the fixture's compiler, so state set by one test, such as dynamicCompiler, is still
 * there in the next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Package;
using Renberel.Compilers.VisualBNF.Interop;
using Renberel.Compilers.VisualBNF.ParseTables.ParseTable;
using Xunit;

namespace Renberel.Compilers.VisualBNF.Tests
{
    /// <summary>
    /// Built once per test class by xUnit and passed to every test constructor in that class.
    /// </summary>
    public class CompilerFixture
    {
        // The constructor shows the splash for five seconds, so one instance is shared.
        public InteropCompiler Compiler = new InteropCompiler();
    }

    public class InteropCompilerTests : IClassFixture<CompilerFixture>
    {
        InteropCompiler compiler;

        public InteropCompilerTests(CompilerFixture fixture)
        {
            compiler = fixture.Compiler;
        }

        [Fact]
        public void CheckSyntaxReportsPositionedErrors()
        {
            // The parameter line lacks its ';', so the error is placed at the next token, "A" on
            // row 3, column 1; rows and columns count from 1 and the comment line counts as a row.
            Assert.False(compiler.CheckSyntax("// calc\n%Entry% = \"A\"\nA ::= \"x\";"));

            // Exactly one error, because the parser repairs the missing ';' and carries on.
            CompilerError error = Assert.Single(compiler.Errors);
            Assert.Equal("SC0002", error.ErrorId);
            Assert.Equal(3, error.Row);
            Assert.Equal(1, error.Column);
        }

        [Fact]
        public void CompileOfAGrammarThatParsesMeetsTheLicense()
        {
            // The tree is filled before the license refuses Compile.
            Assert.Throws<LicenseException>(() => compiler.Compile(BuiltInTables.Grammar()));
            Assert.Equal("BNF", compiler.Tree.ChildNodes[0].LabelName);
        }

        // The rest begins behind the license, with the tables Compile would have made.
        [Fact]
        public void TestOutputGrammarParsesWithTheCompiledTables()
        {
            // Gives TestOutputGrammar the tables it would otherwise get from Compile.
            compiler.dynamicCompiler = BuiltInTables.Input();
            string grammar = BuiltInTables.Grammar();
            // Drops the first line but keeps its '\n', so every later line keeps its row number.
            string withoutComment = grammar.Substring(grammar.IndexOf('\n'));

            Assert.True(compiler.TestOutputGrammar(withoutComment, true));
            Assert.Equal("BNF", compiler.Tree.ChildNodes[0].LabelName);
            // False keeps the S' start node at the top.
            Assert.True(compiler.TestOutputGrammar(withoutComment, false));
            Assert.Equal("S'", compiler.Tree.ChildNodes[0].LabelName);

            // With no line before it, the missing ';' is reported at row 2, column 1.
            Assert.False(compiler.TestOutputGrammar("%Entry% = \"A\"\nA ::= \"x\";", true));
            Assert.Equal(2, compiler.Errors[0].Row);
            Assert.Equal(1, compiler.Errors[0].Column);
        }

        [Fact]
        public void GenerateParseTableBuildsTheTablesItWasGiven()
        {
            compiler.dynamicCompiler = BuiltInTables.Input();
            // A fresh list means a failure message shows only the errors from this call.
            compiler.Errors = new List<CompilerError>();

            Assert.True(compiler.GenerateParseTable("ParseTable.bnf"), string.Join("\n", compiler.Errors.ConvertAll(e => e.ErrorText).ToArray()));

            // The output paths are relative to the current directory.
            Assert.True(File.Exists("GeneratedTables\\ParseTable.cs"));
            Assembly generated = Assembly.LoadFile(Path.GetFullPath("GeneratedTables\\ParseTable.dll"));
            object tables = generated.CreateInstance(typeof(CompilerInternals).FullName);
            // Every public field of the built-in tables must equal the generated one; xUnit
            // compares arrays element by element.
            foreach (FieldInfo field in typeof(CompilerInternals).GetFields())
            {
                Assert.Equal(field.GetValue(new CompilerInternals()), tables.GetType().GetField(field.Name).GetValue(tables));
            }
        }
    }

    /// <summary>
    /// The editor's calls, through IScanner, with the built-in tables.
    /// </summary>
    public class ColourScannerTests
    {
        [Fact]
        public void TokensAreColouredForTheEditor()
        {
            // Offsets in the line: "Expr" 0 to 3, "::=" 5 to 7, "(" 9, "\"a\"" 11 to 13, ")" 15,
            // and the unterminated "\"abc" 17 to 20.
            IScanner scanner = new Scanner(BuiltInTables.Input());
            scanner.SetSource("Expr ::= ( \"a\" ) \"abc", 0);
            TokenInfo info = new TokenInfo();
            int state = 0;

            // Whitespace is never returned as a token, so six true calls cover the six tokens.
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            Assert.Equal(new object[] { 0, 3, TokenColor.Keyword, TokenTriggers.MemberSelect, TokenType.Identifier },
                new object[] { info.StartIndex, info.EndIndex, info.Color, info.Trigger, info.Type });
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            Assert.Equal(new object[] { TokenColor.Text, TokenTriggers.None }, new object[] { info.Color, info.Trigger });
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            Assert.Equal(TokenTriggers.MatchBraces, info.Trigger);
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            Assert.Equal(new object[] { 11, 13, TokenColor.String, TokenType.String }, new object[] { info.StartIndex, info.EndIndex, info.Color, info.Type });
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            // An unterminated string is still coloured as one.
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            Assert.Equal(new object[] { 17, 20, TokenColor.String }, new object[] { info.StartIndex, info.EndIndex, info.Color });
            // Returns false once the line is used up.
            Assert.False(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));

            // Starts at offset 2, the "b", and reuses the state from the previous line.
            scanner.SetSource("a b", 2);
            Assert.True(scanner.ScanTokenAndProvideInfoAboutIt(info, ref state));
            Assert.Equal(2, info.StartIndex);
        }
    }
}
