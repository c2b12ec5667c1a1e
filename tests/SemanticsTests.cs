/*
 * Grammar text goes through BuiltInTables.Parse and then Semantics_START via the shared Run
 * helper, and the tests check the charsets, terminals, errors and DFA that Semantics leaves
 * behind. Accepts walks that DFA character by character, so scanner behaviour can be checked
 * without a lexer. Two tests build LR item sets directly, one from a production Semantics resolved
 * and one from hand-made items. Each test makes its own error list and Semantics, so nothing
 * carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xunit;

namespace Renberel.Compilers.VisualBNF.Tests
{
    /// <summary>
    /// Semantics' own rules, behind its license check: the instance is made without its
    /// constructor, and mode 1 builds the scanner only.
    /// </summary>
    public class SemanticsTests
    {
        /// <summary>
        /// Runs a grammar through Semantics and returns it, so callers can read its tables and the
        /// errors it appended to their list.
        /// </summary>
        static Semantics Run(string grammar, List<CompilerError> errors)
        {
            LRParser.Result result;
            // The parser's errors go into a throwaway list, so the caller's list holds only what
            // Semantics reports.
            ParseTree tree = BuiltInTables.Parse(grammar, new List<CompilerError>(), out result);
            // Every grammar handed in must be syntactically valid; a failed parse stops the test
            // here, not inside Semantics.
            Assert.Equal(LRParser.Result.Accepted, result);

            // With no constructor run, every field starts at its default, so the object list and
            // the entry production name are set by hand.
            Semantics semantics = (Semantics)FormatterServices.GetUninitializedObject(typeof(Semantics));
            semantics.DynamicParseObjects = new List<DynamicParseObject>();
            semantics.EntryProductionName = "BNF";
            CompilerInput compilerInput;
            // The produced CompilerInput is ignored, because these tests inspect the Semantics
            // object itself.
            semantics.Semantics_START(tree, out compilerInput, errors, 1, null);
            return semantics;
        }

        /// <summary>
        /// The terminal the DFA stops on after reading text, or null when it does not accept it.
        /// </summary>
        static string Accepts(Semantics semantics, string text)
        {
            DFAStateNode node = semantics.DFAStartNode;
            foreach (char c in text)
            {
                // Find takes the first edge for the character; no edge means the text is rejected
                // partway through.
                DFAStateTransition transition = node.Transitions.Find(t => t.Character == c);
                if (transition == null)
                {
                    return null;
                }
                node = transition.DestinationNode;
            }
            // Running out of text in a non-stop state also rejects, for example "12." ends after
            // the dot while still waiting for a digit.
            if (node.State != DFAStateNode.StateType.Stop)
            {
                return null;
            }
            // A literal terminal reports its text and a named one, whose Value is null, reports
            // its name, which is why the asserts compare "let" and "NAME".
            return node.StopTerminal.Value ?? node.StopTerminal.Name;
        }

        [Fact]
        public void CharsetOperationsAddAndSubtractInOrder()
        {
            List<CompilerError> errors = new List<CompilerError>();
            // Operators apply left to right: Letter minus the vowels, then minus the uppercase
            // range, leaves the lowercase consonants.
            Semantics semantics = Run(
                "{Vowel} = [\"aeiou\"];\n" +
                "{Consonant} = {Letter} - {Vowel} - [\"A-Z\"];\n" +
                "{Hex} = {Digit} + [\"a-f\"];\n" +
                "{Twice} = [\"a-ca\"];\n" +
                "{Both} = {Twice} + {Digit};\n" +
                "%Entry% = \"S\"; S ::= \"x\";", errors);

            Assert.Empty(errors);
            Assert.Equal("bcdfghjklmnpqrstvwxyz", new string(semantics.FindCharsetByName("Consonant").CalculatedChars.ToArray()));
            // Digits come first, then a to f, in the order they were added.
            Assert.Equal("0123456789abcdef", new string(semantics.FindCharsetByName("Hex").CalculatedChars.ToArray()));
            // A character listed twice is kept once, so the set can be calculated again.
            Assert.Equal("abc", new string(semantics.FindCharsetByName("Twice").CalculatedChars.ToArray()));
        }

        [Fact]
        public void DFAAcceptsTheTerminalsAndALaterKeywordWins()
        {
            List<CompilerError> errors = new List<CompilerError>();
            Semantics semantics = Run(
                "%Entry% = \"S\";\n" +
                "NAME = {Letter} ({Alphanumeric} | \"_\")*;\n" +
                "NUMBER = {Digit}+ (\".\" {Digit}+)?;\n" +
                "S ::= S NAME | \"let\" NUMBER;", errors);

            Assert.Empty(errors);
            // The underscore is allowed after the first letter through the starred group.
            Assert.Equal("NAME", Accepts(semantics, "x_1"));
            Assert.Equal("let", Accepts(semantics, "let"));
            // The longer match "lets" is no longer the keyword, so it falls back to NAME.
            Assert.Equal("NAME", Accepts(semantics, "lets"));
            // Matching is case sensitive here, so uppercase LET is only a NAME.
            Assert.Equal("NAME", Accepts(semantics, "LET"));
            Assert.Equal("NUMBER", Accepts(semantics, "12.5"));
            Assert.Null(Accepts(semantics, "12."));
            // NAME must start with a letter, so a leading underscore has no transition from the
            // start node.
            Assert.Null(Accepts(semantics, "_x"));
        }

        [Fact]
        public void AnEscapedLiteralUsedTwiceIsOneTerminal()
        {
            // The escaped quote literal appears twice in S; Assert.Single passes only if both uses
            // became one terminal.
            Semantics semantics = Run("%Entry% = \"S\"; WORD = {Letter}+; S ::= \"\\\"\" WORD \"\\\"\";", new List<CompilerError>());

            Assert.Single(semantics.Terminals, t => t.Value == "\"");
        }

        [Fact]
        public void CaseInsensitiveAcceptsBothCases()
        {
            // The CaseInsensitive parameter makes mixed case reach the same stop state as the
            // lowercase keyword.
            Semantics semantics = Run("%Entry% = \"S\"; %CaseInsensitive% = \"True\"; S ::= \"let\";", new List<CompilerError>());

            Assert.Equal("let", Accepts(semantics, "LeT"));
            Assert.Equal("let", Accepts(semantics, "let"));
        }

        /// <summary>
        /// Each grammar holds exactly one semantic fault, paired with the error id Semantics must
        /// give for it.
        /// </summary>
        [Theory]
        [InlineData("%Entry% = \"S\"; %Entry% = \"S\"; S ::= \"x\";", "SE1000")]
        [InlineData("%Entry% = \"S\"; {A} = [\"a\"]; {A} = [\"b\"]; S ::= \"x\";", "SE1001")]
        [InlineData("%Entry% = \"S\"; T = \"a\"; T = \"b\"; S ::= T;", "SE1002")]
        [InlineData("%Entry% = \"S\"; S ::= \"x\"; S ::= \"y\";", "SE1003")]
        [InlineData("%Entry% = \"S\"; {A} = {Missing}; S ::= \"x\";", "SE1004")]
        [InlineData("%Entry% = \"Missing\"; S ::= \"x\";", "SE1005")]
        [InlineData("%Entry% = \"S\"; T = {Missing}; S ::= T;", "SE1006")]
        [InlineData("%Entry% = \"S\"; T = \"a\"; T ::= \"x\"; S ::= T;", "SE1007")]
        [InlineData("%Entry% = \"S\"; S ::= Missing;", "SE1008")]
        public void SemanticErrorsAreReported(string grammar, string errorId)
        {
            List<CompilerError> errors = new List<CompilerError>();
            Semantics semantics = Run(grammar, errors);

            // The predicate counts only errors, so warnings reported alongside do not fail the
            // test.
            CompilerError error = Assert.Single(errors, e => e.ErrorType == CompilerError.ErrorTypeEnum.Error);
            Assert.Equal(errorId, error.ErrorId);
            // An error stops the scanner from being built.
            Assert.Null(semantics.DFAStartNode);
        }

        // The LR item sets are built here only as far as they go without the lookahead closure
        // of a production, which makes a licensed Semantics.
        [Fact]
        public void NestedChoicesGiveOneRightHandSideEach()
        {
            // The inner choice sits inside two levels of parentheses, so flattening must carry the
            // outer symbols into both alternatives.
            Semantics semantics = Run("%Entry% = \"S\"; S ::= \"a\" (\"b\" (\"c\" | \"d\") \"e\") \"f\";", new List<CompilerError>());
            LRItemSet itemSet = new LRItemSet();
            itemSet.MainProductions.Add(semantics.FindDynamicObjectByName("S"));
            itemSet.GenerateProductionWithoutAlternatives();

            // Each item's symbols are mapped back to their terminal text and joined, giving one
            // string per right-hand side.
            List<string> sides = itemSet.LRItems.ConvertAll(item => string.Concat(item.SerializedProduction.ConvertAll(o => semantics.FindTerminalByName(o.Value).Value).ToArray()));
            Assert.Equal(new string[] { "abcef", "abdef" }, sides.ToArray());
        }

        [Fact]
        public void ATerminalAndAProductionOfOneNameGetATransitionEach()
        {
            // Hand-built items need no Semantics, so this test does not depend on any grammar.
            DynamicParseObject start = new DynamicParseObject();
            start.Type = ParseBaseObject.PE_TYPE.PE_PROD;
            LRItemSet itemSet = new LRItemSet();
            // Two items each see a single symbol "X", once as a scanned terminal and once as a
            // production.
            foreach (ParseBaseObject.PE_TYPE type in new ParseBaseObject.PE_TYPE[] { ParseBaseObject.PE_TYPE.PE_SCAN, ParseBaseObject.PE_TYPE.PE_PROD })
            {
                LRItem item = new LRItem();
                item.Production = start;
                DynamicParseObject symbol = new DynamicParseObject();
                symbol.Type = type;
                symbol.Value = "X";
                item.SerializedProduction.Add(symbol);
                itemSet.LRItems.Add(item);
            }
            LRItemSetCollecton itemSets = new LRItemSetCollecton();
            itemSets.Add(itemSet);

            itemSets.MakeTransitionsAndItemSets(new System.Windows.Forms.ToolStripProgressBar());

            // Three sets are the starting set plus one goto target per symbol, so the shared name
            // was not merged into one transition.
            Assert.Equal(3, itemSets.Count);
            Assert.Equal(2, itemSet.Transitions.Count);
        }

        [Fact]
        public void UnusedProductionIsOnlyAWarning()
        {
            List<CompilerError> errors = new List<CompilerError>();
            // U is never reached from the entry production S.
            Semantics semantics = Run("%Entry% = \"S\"; S ::= \"x\"; U ::= \"y\";", errors);

            CompilerError warning = Assert.Single(errors);
            Assert.Equal("SEW1000", warning.ErrorId);
            Assert.Equal(CompilerError.ErrorTypeEnum.Warning, warning.ErrorType);
            // A warning alone still lets the scanner be built, unlike the errors in the theory
            // above.
            Assert.NotNull(semantics.DFAStartNode);
        }
    }
}
