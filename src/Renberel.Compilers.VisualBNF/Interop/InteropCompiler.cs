/*
 * Wraps the grammar compiler for callers outside its window. CheckSyntax and Compile load the
 * built-in parse tables into a CompilerInput, strip comments through the hidden MainForm, and
 * parse. On acceptance they trim and renumber the tree, and run semantics only if parsing logged
 * nothing. Semantics fills dynamicCompiler with the tables of the grammar just read;
 * GenerateParseTable writes those out as C# and compiles them to a DLL, and TestOutputGrammar
 * parses sample text with them. Errors and Tree are replaced by each parse call and read by the
 * caller afterwards, while GenerateParseTable appends to whatever Errors already holds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Renberel.Compilers.VisualBNF;

using System.CodeDom;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.IO;
using Microsoft.CSharp;

namespace Renberel.Compilers.VisualBNF.Interop
{
    public class InteropCompiler
    {
        /// <summary>
        /// Error cap handed to each new LRParser, so a change affects only later calls.
        /// </summary>
        public int MaxErrors = 25;

        /// <summary>
        /// Created once in the constructor and never shown here; only its comment stripper and its
        /// progress bar are used.
        /// </summary>
        MainForm form;
        /// <summary>
        /// Filled as an out parameter by Semantics_START and kept until the next semantic pass, so
        /// GenerateParseTable and TestOutputGrammar need an earlier CheckSyntax or Compile that
        /// reached semantics.
        /// </summary>
        public CompilerInput dynamicCompiler;
        public List<CompilerError> Errors;
        public ParseTree Tree;

        public InteropCompiler()
        {
            // DoEvents lets the splash paint before the calling thread blocks for five seconds;
            // the splash is hidden only after that.
            Splash splash = new Splash();
            splash.Show();
            Application.DoEvents();
            System.Threading.Thread.Sleep(5000);

            splash.Hide();
            form = new MainForm();
        }

        public bool CheckSyntax(string sourceText)
        {
            // Clearing the previous results first means a rejected parse leaves Tree null.
            Tree = null;
            Errors = new List<CompilerError>();

            // Every field that CodeGenerator emits is copied one to one into a CompilerInput,
            // which is the form LRParser takes.
            Renberel.Compilers.VisualBNF.ParseTables.ParseTable.CompilerInternals compilerInternals = new Renberel.Compilers.VisualBNF.ParseTables.ParseTable.CompilerInternals();

            CompilerInput compilerInput = new CompilerInput();
            compilerInput.DFAMultiStopTable = compilerInternals.DFAMultiStopTable;
            compilerInput.DFAStopTable = compilerInternals.DFAStopTable;
            compilerInput.DFATable = compilerInternals.DFATable;
            compilerInput.DFAUnicodeTable = compilerInternals.DFAUnicodeTable;
            compilerInput.LRTable = compilerInternals.LRTable;
            compilerInput.ProductionSymbols = compilerInternals.ProductionSymbols;
            compilerInput.ReductionProds = compilerInternals.ReductionProds;
            compilerInput.ReductionSize = compilerInternals.ReductionSize;
            compilerInput.TerminalEofIndex = compilerInternals.TerminalEofIndex;
            compilerInput.TerminalSymbols = compilerInternals.TerminalSymbols;
            compilerInput.TerminalWSIndex = compilerInternals.TerminalWSIndex;
            compilerInput.LRTableDotPosition = compilerInternals.LRTableDotPosition;
            compilerInput.LRTableDotCount = compilerInternals.LRTableDotCount;


            // The parser sees comment-free text, but error rows and columns are later computed
            // against the original sourceText.
            string clearedSrc = form.ClearComments(sourceText);

            LRParser lr = new LRParser(compilerInput, Errors, MaxErrors);
            lr.SetSource(clearedSrc);

            LRParser.Result r = lr.Parse();

            if (r == LRParser.Result.Accepted)
            {
                // CutAST trims the tree before RebuildTree renumbers it from 0; neither runs
                // unless the parse was accepted.
                lr.Tree.CutAST(lr.Tree);
                lr.Tree.RebuildTree(lr.Tree, 0);
                Tree = lr.Tree;

                // Semantics runs only when parsing logged no entries at all, warnings included.
                if (Errors.Count == 0)
                {
                    Semantics semantics = new Semantics();
                    // Passing 1 here is the only difference from Compile, which passes 0.
                    semantics.Semantics_START(lr.Tree, out dynamicCompiler, Errors, 1, form.toolStripProgressBar1);
                }
            }

            // Only Error and Fatal entries count, so a run with only warnings returns true and
            // leaves their rows and columns uncomputed.
            int ErrorCount = 0;
            for (int i = 0; i < Errors.Count; i++)
            {
                if (Errors[i].ErrorType == CompilerError.ErrorTypeEnum.Error || Errors[i].ErrorType == CompilerError.ErrorTypeEnum.Fatal)
                {
                    ErrorCount++;
                }
            }
            if (ErrorCount == 0)
            {
                return true;
            }
            else
            {
                lr.CalculateColumnsAndRowsInErrorList(Errors, sourceText);
                return false;
            }
        }

        public bool Compile(string sourceText)
        {
            Tree = null;
            Errors = new List<CompilerError>();

            Renberel.Compilers.VisualBNF.ParseTables.ParseTable.CompilerInternals compilerInternals = new Renberel.Compilers.VisualBNF.ParseTables.ParseTable.CompilerInternals();

            CompilerInput compilerInput = new CompilerInput();
            compilerInput.DFAMultiStopTable = compilerInternals.DFAMultiStopTable;
            compilerInput.DFAStopTable = compilerInternals.DFAStopTable;
            compilerInput.DFATable = compilerInternals.DFATable;
            compilerInput.DFAUnicodeTable = compilerInternals.DFAUnicodeTable;
            compilerInput.LRTable = compilerInternals.LRTable;
            compilerInput.ProductionSymbols = compilerInternals.ProductionSymbols;
            compilerInput.ReductionProds = compilerInternals.ReductionProds;
            compilerInput.ReductionSize = compilerInternals.ReductionSize;
            compilerInput.TerminalEofIndex = compilerInternals.TerminalEofIndex;
            compilerInput.TerminalSymbols = compilerInternals.TerminalSymbols;
            compilerInput.TerminalWSIndex = compilerInternals.TerminalWSIndex;
            compilerInput.LRTableDotPosition = compilerInternals.LRTableDotPosition;
            compilerInput.LRTableDotCount = compilerInternals.LRTableDotCount;


            string clearedSrc = form.ClearComments(sourceText);

            LRParser lr = new LRParser(compilerInput, Errors, MaxErrors);
            lr.SetSource(clearedSrc);

            LRParser.Result r = lr.Parse();

            if (r == LRParser.Result.Accepted)
            {
                lr.Tree.CutAST(lr.Tree);
                lr.Tree.RebuildTree(lr.Tree, 0);
                Tree = lr.Tree;

                if (Errors.Count == 0)
                {
                    Semantics semantics = new Semantics();
                    semantics.Semantics_START(lr.Tree, out dynamicCompiler, Errors, 0, form.toolStripProgressBar1);
                }
            }

            int ErrorCount = 0;
            for (int i = 0; i < Errors.Count; i++)
            {
                if (Errors[i].ErrorType == CompilerError.ErrorTypeEnum.Error || Errors[i].ErrorType == CompilerError.ErrorTypeEnum.Fatal)
                {
                    ErrorCount++;
                }
            }
            if (ErrorCount == 0)
            {
                return true;
            }
            else
            {
                lr.CalculateColumnsAndRowsInErrorList(Errors, sourceText);
                return false;
            }
        }

        public bool GenerateParseTable(string fileName)
        {
            // Relative to the current directory; an existing directory is left as it is.
            Directory.CreateDirectory("GeneratedTables");
            string tableFileName = @"GeneratedTables\" + Path.GetFileNameWithoutExtension(fileName) + ".cs";
            // The file name becomes the namespace suffix; CodeGenerator turns a non-letter first
            // character and every non-alphanumeric one into an underscore, so "my-grammar.bnf"
            // gives ParseTables.my_grammar.
            string namespaceName = Path.GetFileNameWithoutExtension(fileName);
            FileStream fileStream = new FileStream(tableFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                CodeGenerator cg = new CodeGenerator(namespaceName, dynamicCompiler, fileStream);
                ArrayList codeList = cg.Generate();
                foreach (string line in codeList)
                {
                    // ASCII gives one byte per character, so line.Length + 2 is the byte count of
                    // the line plus CRLF.
                    fileStream.Write(System.Text.Encoding.ASCII.GetBytes(line + "\r\n"), 0, line.Length + 2);
                }
            }
            finally
            {
                fileStream.Close();
            }


            CSharpCodeProvider provider = new CSharpCodeProvider();

            System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters();

            // The key file is looked up relative to the current directory.
            cp.CompilerOptions = @"/keyfile:bnf.snk";

            cp.GenerateExecutable = false;
            cp.OutputAssembly = @"GeneratedTables\" + Path.GetFileNameWithoutExtension(fileName) + ".dll";
            cp.GenerateInMemory = false;

            // Compiles from the file closed just above, so the whole text is on disk first.
            System.CodeDom.Compiler.CompilerResults compiledTableDll = provider.CompileAssemblyFromFile(cp, tableFileName);
            foreach (System.CodeDom.Compiler.CompilerError err in compiledTableDll.Errors)
            {
                CompilerError ce = new CompilerError();
                if (err.IsWarning)
                {
                    ce.ErrorType = CompilerError.ErrorTypeEnum.Warning;
                }
                else
                {
                    ce.ErrorType = CompilerError.ErrorTypeEnum.Error;
                }
                ce.ErrorId = "OU0001";
                ce.ErrorText = err.ErrorText;
                Errors.Add(ce);
            }
            // Errors is not cleared here, so entries left by the previous parse and compiler
            // warnings also make this return false.
            if (Errors.Count == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool TestOutputGrammar(string sourceText, bool reducedTree)
        {
            Tree = null;
            Errors = new List<CompilerError>();

            // Parses with the generated tables in dynamicCompiler rather than the built-in ones,
            // on the text as given, with no comment stripping.
            LRParser lr = new LRParser(dynamicCompiler, Errors, MaxErrors);
            lr.SetSource(sourceText);

            LRParser.Result r = lr.Parse();

            // The tree is used whatever the parse result; reducedTree decides whether CutAST trims
            // it before it is renumbered.
            if (reducedTree)
            {
                lr.Tree.CutAST(lr.Tree);
            }

            lr.Tree.RebuildTree(lr.Tree, 0);
            Tree = lr.Tree;

            // Rows and columns are computed for every entry here, where CheckSyntax and Compile
            // compute them only on failure.
            lr.CalculateColumnsAndRowsInErrorList(Errors, sourceText);



            int ErrorCount = 0;
            for (int i = 0; i < Errors.Count; i++)
            {
                if (Errors[i].ErrorType == CompilerError.ErrorTypeEnum.Error || Errors[i].ErrorType == CompilerError.ErrorTypeEnum.Fatal)
                {
                    ErrorCount++;
                }
            }
            if (ErrorCount == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
            
        }
    }
}
