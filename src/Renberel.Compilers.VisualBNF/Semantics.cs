/*
 * Turns the parse tree of a grammar description into the tables that a scanner and an LR parser
 * run on. Semantics_START runs the passes in a fixed order: parameters, then charsets, then
 * terminal regular expressions compiled to NFA fragments, then productions built as a graph of
 * DynamicParseObject nodes under an added start production. Unreachable productions are then
 * pruned and all terminal NFAs are merged into one DFA by subset construction. In mode 0 it also
 * builds LR item sets, First and Follow sets and the action/goto table, and GenerateCompilerInput
 * packs everything into flat arrays. Every pass reports through AddError into the caller's error
 * list, and an error flagged before generation stops all table building.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using Renberel.Compilers.VisualBNF;
using SybeLor.Licensing;
using System.ComponentModel;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// Keeps all intermediate state of one grammar compilation in fields, so the methods exchange
    /// data through them more than through parameters; nearly every lookup is a linear scan by
    /// name. The attribute names the provider that LicenseManager consults when an instance is
    /// constructed.
    /// </summary>
    [LicenseProvider(typeof(EnterpriseLicenseProvider))]
    public class Semantics
    {
        /// <summary>
        /// Set by both AddError overloads, warnings included. Semantics_START reads it to decide
        /// whether to build the DFA and LR tables, and saves and restores it around warnings that
        /// must not block generation.
        /// </summary>
        private bool semanticError = false;
        /// <summary>
        /// Read by ConstructNFANodes whenever it adds character transitions. It must therefore be
        /// set from the parameters before any terminal NFA is built, which is why parameters are
        /// processed first.
        /// </summary>
        private bool caseInsensitive = false;

        /// <summary>
        /// The added start production created in Semantics_START; GenerateLRItemSets seeds item set
        /// 0 with it.
        /// </summary>
        private DynamicParseObject MainProduction;
        /// <summary>
        /// Filled from the PARAMS section; names are unique because a repeated name is rejected
        /// with SE1000.
        /// </summary>
        private List<Parameter> Parameters;
        /// <summary>
        /// Holds user charsets first, then the defaults whose names are still free;
        /// CalculateCharsets fills each entry's CalculatedChars.
        /// </summary>
        private List<Charset> Charsets;
        /// <summary>
        /// A terminal's position in this list equals its Id, and that Id is the column used in the
        /// DFA stop tables and the LR table. Terminals are only ever appended, and the Ids are
        /// rewritten to the index before any table is built.
        /// </summary>
        public List<Terminal> Terminals;
        /// <summary>
        /// Default name of the entry production; an Entry parameter replaces it.
        /// </summary>
        public string EntryProductionName="BNF";
        /// <summary>
        /// Every production node created, named or anonymous (OR, AND, SCAN and NULL nodes).
        /// Unreachable ones are removed after ReduceProductions, and the PE_PROD entries that
        /// remain are numbered from 0 in list order.
        /// </summary>
        public List<DynamicParseObject> DynamicParseObjects = new List<DynamicParseObject>();
        /// <summary>
        /// Number of PE_PROD objects after pruning; the LR table has Terminals.Count plus this many
        /// columns.
        /// </summary>
        public int MaxProductions = 0;
        public DFAStateNode DFAStartNode=null;
        /// <summary>
        /// Position in this list equals the DFAStateNode Id, because RecursiveConstructDFANodes
        /// creates each node with the current count as its Id before appending it.
        /// </summary>
        public List<DFAStateNode> DFAStateNodes=null;
        /// <summary>
        /// The tree node of the pass in progress; Semantics_Productions places SE1008 errors on it,
        /// so they point at the enclosing production definition.
        /// </summary>
        private ParseTree WalkTree=null;
        public LRItemSetCollecton LRItemSets=null;
        /// <summary>
        /// Rows are item sets; columns are terminals by Id followed by productions offset by
        /// Terminals.Count. -1 means no action, a value below 1000000000 is a target item set,
        /// 1000000000 plus n reduces by entry n of the reduction lists, and 2000000000 plus n
        /// accepts.
        /// </summary>
        public int[,] LRTable=null;
        /// <summary>
        /// Parallel lists indexed by reduction number: the production Id to reduce and the length
        /// of its serialized right side.
        /// </summary>
        public List<int> LRReductionProds=null;
        public List<int> LRReductionSize=null;
        /// <summary>
        /// Per item set, the dot position and production length of the set's first item.
        /// </summary>
        public int[] LRTableDotPosition=null;
        public int[] LRTableDotCount = null;
        /// <summary>
        /// The caller's list, held by reference; both AddError overloads append to it directly.
        /// </summary>
        public List<CompilerError> Errors=null;
        
        /// <summary>
        /// LicenseManager.Validate throws a LicenseException when the provider grants no valid
        /// license, so construction fails before any state is used.
        /// </summary>
        public Semantics()
        {
            LicenseManager.Validate(typeof(Semantics), this);
        }

        //*************************************************************
        //
        // Semantics - Utilities
        //
        //*************************************************************

        private void AddError(ParseTree tree, string errorId, string errorText, CompilerError.ErrorTypeEnum errorType)
        {
            // Copies the source span of the offending tree node so the error can be located in the
            // grammar text. The flag set at the end blocks table generation even for warnings,
            // unless the caller restores it.
            CompilerError err = new CompilerError();
            err.StartIndex = tree.StartIndex;
            err.EndIndex = tree.EndIndex;
            err.ErrorId = errorId;
            err.ErrorText = errorText;
            err.ErrorType = errorType;
            Errors.Add(err);
            semanticError = true;
        }

        private void AddError(string errorId, string errorText, CompilerError.ErrorTypeEnum errorType)
        {
            // Variant without a position, for problems that belong to no single node, such as a
            // missing entry production or an LR conflict; StartIndex and EndIndex keep the
            // defaults of CompilerError.
            CompilerError err = new CompilerError();
            err.ErrorId = errorId;
            err.ErrorText = errorText;
            err.ErrorType = errorType;
            Errors.Add(err);
            semanticError = true;
        }

        //*************************************************************
        //
        // Semantics - Main
        //
        //*************************************************************

        public int Semantics_START(ParseTree Tree, out CompilerInput compilerInput, List<CompilerError> errors, int mode, ToolStripProgressBar progress)
        {
            // These lists are rebuilt on every call, while DynamicParseObjects is not cleared
            // here. A mode of 0 requests full LR generation; any other mode stops after the DFA.
            // The method returns 1 on every path, so callers must check the error list.
            Parameters = new List<Parameter>();
            Charsets = new List<Charset>();
            Terminals = new List<Terminal>();
            DFAStateNodes = new List<DFAStateNode>();
            Errors = errors;

            // SET PARAMETERS AFTER THIS LINE **************************************************************************

            WalkTree = Tree;
            // Each loop below takes the matching nodes one by one from this TreeSearch and runs
            // until Find returns null.
            TreeSearch ts = new TreeSearch();
            ts.MarkStartPoint(Tree, "PARAMS", true, "", false);
            Parameter param;
            while ((WalkTree = ts.Find()) != null)
            {
                // A parameter node must have more than four children. The name is child 1 and the
                // quoted value is child 4, which is unescaped to drop its quotes and decode
                // escapes.
                if (WalkTree.ChildNodes.Count > 4)
                {
                    param = new Parameter();
                    param.Name = WalkTree.ChildNodes[1].ValueName;
                    // The first definition wins; a repeated name is reported and its value
                    // ignored.
                    if (FindParameterByName(param.Name) == null)
                    {
                        param.Value = UnescapeString(WalkTree.ChildNodes[4].ValueName);
                        Parameters.Add(param);
                    }
                    else
                    {
                        AddError(WalkTree, "SE1000", "duplicated parameter", CompilerError.ErrorTypeEnum.Error);
                    }
                }
            }
            // ENTRY PARAMETER
            if (FindParameterByName("Entry") != null)
            {
                EntryProductionName = FindParameterByName("Entry").Value;
            }
            // CASE INSENSITIVE PARAMETER
            caseInsensitive = false;
            if (FindParameterByName("CaseInsensitive") != null)
            {
                // Only the exact text True enables case folding; any other value, including true
                // in lower case, leaves it off.
                if (FindParameterByName("CaseInsensitive").Value == "True")
                {
                    caseInsensitive = true;
                }
            }

            // SET CHARSETS AFTER THIS LINE **************************************************************************
            
            ts.MarkStartPoint(Tree, "CHARSETS", true, "", false);
            Charset cset;
            // This first charset pass only registers names, so the second pass can resolve
            // references to charsets defined later in the file.
            while ((WalkTree = ts.Find()) != null)
            {
                if (WalkTree.ChildNodes.Count > 3)
                {
                    cset = new Charset();
                    cset.Name = WalkTree.ChildNodes[1].ValueName;
                    if (FindCharsetByName(cset.Name) == null)
                    {
                        Charsets.Add(cset);
                    }
                    else
                    {
                        AddError(WalkTree, "SE1001", "duplicated charset", CompilerError.ErrorTypeEnum.Error);
                    }
                }
            }
            // Defaults are added between the two passes. A user definition with the same name
            // already exists and blocks its default, and user operations parsed next can already
            // refer to defaults such as Digit or Letter.
            AddDefaultCharsets();

            ts.MarkStartPoint(Tree, "CHARSETS", true, "", false);
            int op;
            ParseTree sub;
            Charset cssub;
            // The second pass reads each charset body as a sibling chain starting at child 4 and
            // turns it into an ordered list of add and subtract operations on the registered
            // charset.
            while ((WalkTree = ts.Find()) != null)
            {
                // The operator is sticky: it starts as add, and each later item uses the last
                // operator seen. For example, Letter - Digit Space gives Add Letter, Subtract
                // Digit, Subtract Space, until a + switches back to adding.
                op = 0;
                sub = WalkTree.ChildNodes[4];
                cset = FindCharsetByName(WalkTree.ChildNodes[1].ValueName);
                do
                {
                    // A CHARSETS2 wrapper is replaced by its first child before the kind of item
                    // is tested.
                    if (sub.LabelName == "CHARSETS2")
                    {
                        sub = sub.ChildNodes[0];
                    }
                    if (sub.LabelName == "CUSTOM_CHARSETS")
                    {
                        if (op == 0)
                        {
                            // A custom set is decoded, including ranges and inversion, into a
                            // plain list of characters stored in the operation.
                            cset.CharsetOperations.Add(new CharsetOperation(StringToList(UnescapeSubsetString(sub.ChildNodes[1].ValueName)), CharsetOperation.OperationTypeEnum.Add));
                        }
                        else
                        {
                            cset.CharsetOperations.Add(new CharsetOperation(StringToList(UnescapeSubsetString(sub.ChildNodes[1].ValueName)), CharsetOperation.OperationTypeEnum.Subtract));
                        }
                    }
                    else if (sub.LabelName == "NAMED_CHARSETS")
                    {
                        // A named reference stores the Charset object itself, so its content is
                        // resolved only when this charset is calculated.
                        cssub = FindCharsetByName(sub.ChildNodes[1].ValueName);
                        if (cssub != null)
                        {
                            if (op == 0)
                            {
                                cset.CharsetOperations.Add(new CharsetOperation(cssub, CharsetOperation.OperationTypeEnum.Add));
                            }
                            else
                            {
                                cset.CharsetOperations.Add(new CharsetOperation(cssub, CharsetOperation.OperationTypeEnum.Subtract));
                            }
                        }
                        else
                        {
                            // The error is placed on the whole charset definition, not on the bad
                            // reference alone.
                            AddError(WalkTree, "SE1004", "charset '" + sub.ChildNodes[1].ValueName + "' doesn't exist", CompilerError.ErrorTypeEnum.Error);
                        }
                    }
                    else if (sub.LabelName == "CHARSET_OP")
                    {
                        // Any operator other than + is treated as subtraction.
                        if (sub.ChildNodes[0].ValueName == "+")
                        {
                            op = 0;
                        }
                        else
                        {
                            op = 1;
                        }
                    }
                    // Moves along the siblings; the chain ends when there is no next sibling.
                    sub = sub.GetNextSibling();
                }
                while (sub != null);
            }
            // Semantics_Terminals reads CalculatedChars for named charsets, so every charset must
            // be resolved before terminals are read.
            CalculateCharsets();

            // SET TERMINALS AFTER THIS LINE **************************************************************************

            ts.MarkStartPoint(Tree, "TERMINALS", true, "", false);
            Terminal t;
            Terminal sub2;
            NFAStateNode beginNode;
            NFAStateNode endNode;
            // QUOTEDSTRING LITERALS
            while ((WalkTree = ts.Find()) != null)
            {
                // A terminal definition has more than three children: the name is child 0 and the
                // expression is child 2.
                if (WalkTree.ChildNodes.Count > 3)
                {
                    // Each terminal is an And wrapper around its expression tree. Its Id is its
                    // index at the time it is appended, and that Id later decides which terminal
                    // wins when several match the same text.
                    t = new Terminal(Terminal.TypeEnum.And);
                    t.Name = WalkTree.ChildNodes[0].ValueName;
                    if (FindTerminalByName(t.Name) == null)
                    {
                        t.Id = Terminals.Count;
                        Terminals.Add(t);
                        sub2 = Semantics_Terminals(WalkTree.ChildNodes[2]);
                        t.ChildNodes.Add(sub2);
                        // Each terminal gets its own start and stop NFA nodes. The stop node
                        // carries the terminal, so a DFA state that contains it knows what was
                        // recognised.
                        beginNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
                        endNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
                        endNode.Terminal = t;
                        ConstructNFANodes(t, beginNode, endNode);
                        t.BeginNFANode = beginNode;
                        // Marks nodes that reach the stop node through transitions without a
                        // character as stop nodes of this terminal.
                        MarkStopTerminals(beginNode, t);
                    }
                    else
                    {
                        AddError(WalkTree, "SE1002", "duplicated terminal", CompilerError.ErrorTypeEnum.Error);
                    }
                }
            }
            // WHITESPACE
            Terminal ws = FindTerminalByName("Whitespace");
            // A default Whitespace terminal, one or more of the Whitespace charset's characters,
            // is built only if the grammar did not define one. Either way it is marked used so it
            // stays in the scanner.
            if (ws == null)
            {
                ws = new Terminal(Terminal.TypeEnum.And);
                ws.Name = "Whitespace";
                ws.Id = Terminals.Count;
                ws.Modifier = Terminal.ModifierEnum.OneOrMore;
                Terminals.Add(ws);
                Terminal wsOr = new Terminal(Terminal.TypeEnum.Or);
                // Reads the characters of the charset's first operation; for the built-in default
                // this is the whole set.
                List<char> chars = FindCharsetByName("Whitespace").CharsetOperations[0].Chars;
                string wsLiteral = "";
                foreach (char c in chars)
                {
                    wsLiteral += c;
                }
                // Under an Or node each character is one alternative, so any single one matches;
                // the OneOrMore modifier on ws then repeats that choice.
                AddLiteralTerminal(wsOr, wsLiteral);
                ws.ChildNodes.Add(wsOr);
                beginNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
                endNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
                endNode.Terminal = ws;
                ConstructNFANodes(ws, beginNode, endNode);
                ws.BeginNFANode = beginNode;
                MarkStopTerminals(beginNode, ws);
            }
            ws.Used = true;
            // EOF
            Terminal eof = FindTerminalByName("Eof");
            // Eof gets the same construction, with modifier One over the EOF charset, whose
            // default is the single null character. It is marked used because GenerateLRTables
            // maps null lookaheads and acceptance to it.
            if (eof == null)
            {
                eof = new Terminal(Terminal.TypeEnum.And);
                eof.Name = "Eof";
                eof.Id = Terminals.Count;
                eof.Modifier = Terminal.ModifierEnum.One;
                Terminals.Add(eof);
                Terminal eofOr = new Terminal(Terminal.TypeEnum.Or);
                List<char> chars = FindCharsetByName("EOF").CharsetOperations[0].Chars;
                string eofLiteral = "";
                foreach (char c in chars)
                {
                    eofLiteral += c;
                }
                AddLiteralTerminal(eofOr, eofLiteral);
                eof.ChildNodes.Add(eofOr);
                beginNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
                endNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
                endNode.Terminal = eof;
                ConstructNFANodes(eof, beginNode, endNode);
                eof.BeginNFANode = beginNode;
                MarkStopTerminals(beginNode, eof);
            }
            eof.Used = true;

            // SET PRODUCTIONS AFTER THIS LINE ************************************************************************

            // START PRODUCTION
            DynamicParseObject dpo_start = new DynamicParseObject();
            // The added start production S' gets the entry production as its only child, which
            // gives the LR construction a single root to accept on.
            dpo_start.Name = "Start";
            dpo_start.Value = "S'";
            dpo_start.Type = ParseBaseObject.PE_TYPE.PE_PROD;
            DynamicParseObjects.Add(dpo_start);
            MainProduction = dpo_start;

            // QUOTEDSTRING PRODUCTIONS
            ts.MarkStartPoint(Tree, "PRODS", true, "", false);
            // This first production pass only creates a named PE_PROD node per definition, so
            // bodies built in the second pass can refer to productions defined later.
            while ((WalkTree = ts.Find()) != null)
            {
                if (WalkTree.ChildNodes.Count > 0)
                {
                    // A name already used by a production is a duplicate, and a name used by a
                    // terminal would make OBJECT identifiers ambiguous; both cases are rejected.
                    if (FindDynamicObjectByName(WalkTree.ChildNodes[0].ValueName) == null)
                    {
                        if (FindTerminalByName(WalkTree.ChildNodes[0].ValueName) == null)
                        {
                            AddDynamicObject(WalkTree.ChildNodes[0], ParseBaseObject.PE_TYPE.PE_PROD);
                        }
                        else
                        {
                            AddError(WalkTree, "SE1007", "'" + WalkTree.ChildNodes[0].ValueName + "' production collides with regular expression variable", CompilerError.ErrorTypeEnum.Error);
                        }
                    }
                    else
                    {
                        AddError(WalkTree, "SE1003", "duplicated production", CompilerError.ErrorTypeEnum.Error);
                    }
                }
            }
            // Entry, missing Entry Production
            if (FindDynamicObjectByName(EntryProductionName) == null)
            {
                // Without the entry production S' has no child; the error flag then stops
                // generation.
                AddError("SE1005", "missing entry '" + EntryProductionName + "' production", CompilerError.ErrorTypeEnum.Error);
            }
            else
            {
                dpo_start.ChildNodes.Add(FindDynamicObjectByName(EntryProductionName));
            }
            // CONSTRUCT
            ts.MarkStartPoint(Tree, "PRODS", true, "", false);
            // The second pass builds each body from child 2 and attaches it as the child of the
            // named node registered in the first pass. Names that collide with terminals were
            // never registered and are skipped here.
            while ((WalkTree = ts.Find()) != null)
            {
                if (WalkTree.ChildNodes.Count > 0)
                {
                    if (FindTerminalByName(WalkTree.ChildNodes[0].ValueName) == null)
                    {
                        DynamicParseObject dpot = FindDynamicObjectByName(WalkTree.ChildNodes[0].ValueName);
                        DynamicParseObject dpo = Semantics_Productions(WalkTree.ChildNodes[2]);
                        AddSubObject(dpot, dpo);
                    }
                }
            }

            // REDUCE PRODUCTIONS
            ReduceProductions(dpo_start);
            // Walks backwards so that RemoveAt does not shift entries not yet visited. Only
            // PE_PROD nodes with a non-empty value get a warning; unreachable anonymous and scan
            // nodes are dropped silently.
            for (int n = DynamicParseObjects.Count - 1; n >= 0; n--)
            {
                if (!DynamicParseObjects[n].Used)
                {
                    if (DynamicParseObjects[n].Value != "" && DynamicParseObjects[n].Type == ParseBaseObject.PE_TYPE.PE_PROD)
                    {
                        // A warning must not block generation, so the flag that AddError sets is
                        // put back.
                        bool lastSemanticError = semanticError;
                        AddError("SEW1000", "production '" + DynamicParseObjects[n].Value + "' not used", CompilerError.ErrorTypeEnum.Warning);
                        semanticError = lastSemanticError;
                    }
                    DynamicParseObjects.RemoveAt(n);
                }
            }
            // A terminal counts as used once a reachable scan node names it.
            for (int i = 0; i < DynamicParseObjects.Count; i++)
            {
                if (DynamicParseObjects[i].Type == ParseBaseObject.PE_TYPE.PE_SCAN)
                {
                    Terminal tr = FindTerminalByName(DynamicParseObjects[i].Value);
                    if (tr != null)
                    {
                        tr.Used = true;
                    }
                }
            }
            // Rewrites each Id to the list index, which the stop tables and LR columns rely on.
            // This happens before the DFA is built, so the stop-priority comparison sees the final
            // Ids.
            for (int i = 0; i < Terminals.Count; i++)
            {
                Terminals[i].Id = i;
            }

            // Callers get an empty CompilerInput when errors occurred or when the mode is not 0.
            compilerInput = new CompilerInput();
            if (semanticError == false)
            {
                // Regular expressions: convert to DFA
                NFAStateNode parentNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
                for (int r = 0; r < Terminals.Count; r++)
                {
                    parentNode.AddTransition(Terminals[r].BeginNFANode);
                }
                DFAStartNode = ConstructDFANodes(parentNode);

                if (mode == 0)
                {
                    // Productions: convert to LR
                    LRItemSets = GenerateLRItemSets(progress);
                    // set first and follows
                    int c = 0;
                    // Numbers the PE_PROD nodes in list order. On a fresh instance the start
                    // production, added ahead of the tree's productions, gets Id 0, which
                    // GenerateLRTables checks to detect acceptance. FindFollow reuses the Follow
                    // sets already stored by earlier iterations.
                    for (int y = 0; y < DynamicParseObjects.Count; y++)
                    {
                        if (DynamicParseObjects[y].Type == ParseBaseObject.PE_TYPE.PE_PROD)
                        {
                            DynamicParseObjects[y].First = FindFirst(DynamicParseObjects[y]);
                            DynamicParseObjects[y].Follow = FindFollow(DynamicParseObjects[y]);
                            DynamicParseObjects[y].Id = c;
                            c++;
                        }
                    }
                    MaxProductions = c;
                    // Must run after the numbering loop, because production columns are offset by
                    // Id and MaxProductions sizes the table.
                    GenerateLRTables(LRItemSets);
                    compilerInput = GenerateCompilerInput();
                }
            }
            return 1;
        }

        //*************************************************************
        //
        // Semantics - Generate Compiler Input
        //
        //*************************************************************

        private CompilerInput GenerateCompilerInput()
        {
            // Copies the generator's results into a CompilerInput and compresses the scanner
            // transitions into a two-level table. For character c in state x, DFAUnicodeTable[x, c
            // >> 8] gives a row of DFATable, and DFATable[row, c & 255] gives the next state; -1
            // means no transition.
            CompilerInput c = new CompilerInput();

            // TERMINAL SYMBOLS
            string[,] tarray = new string[Terminals.Count, 2];
            // Each terminal contributes its name and, for inline literals, the literal text; any
            // other terminal repeats its name.
            for (int i = 0; i < Terminals.Count; i++)
            {
                tarray[i, 0] = Terminals[i].Name;
                if (Terminals[i].Value != null)
                {
                    tarray[i, 1] = Terminals[i].Value;
                }
                else
                {
                    tarray[i, 1] = Terminals[i].Name;
                }
            }
            c.TerminalSymbols = tarray;
            // Eof and Whitespace exist here because Semantics_START creates them when the grammar
            // lacks them.
            c.TerminalEofIndex = FindTerminalByName("Eof").Id;
            c.TerminalWSIndex = FindTerminalByName("Whitespace").Id;

            // DFA TABLES
            // (SHRINK FIRST 256*N) SECTION (might does not work for DFA't with more than MAX_INT (32bit) states, just don't so this guys)
            c.DFAUnicodeTable = new int[DFAStateNodes.Count, 256];
            // Shared 256-entry blocks for characters above 255. Identical blocks are stored once
            // and referenced from every state that needs them.
            ArrayList stol = new ArrayList();
            for (int x = 0; x < DFAStateNodes.Count; x++)
            {
                // states[h] ends up holding the DFATable row for high byte h, or -1 when the state
                // has no transition in that block.
                int[] states = new int[256];
                for (int y = 0; y < 256; y++)
                {
                    states[y] = -1;
                }
                DFAStateNode dfan = DFAStateNodes[x];
                // stateIds[h, l] collects the destination state for the character h * 256 + l.
                int[,] stateIds = new int[256, 256];
                for (int i0 = 0; i0 < 256; i0++)
                    for (int i1 = 0; i1 < 256; i1++)
                        stateIds[i0, i1] = -1;
                for (int y = 0; y < dfan.Transitions.Count; y++)
                {
                    DFAStateTransition dfast = dfan.Transitions[y];
                    // Characters below 256 are served from the state's own row in DFATable, so
                    // high byte 0 points at row x.
                    if ((dfast.Character >> 8) == 0)
                    {
                        states[0] = x;
                    }
                    else
                    {
                        uint i0 = (uint)dfast.Character >> 8;
                        uint i1 = dfast.Character & 0x000000ffu;
                        stateIds[i0, i1] = dfast.DestinationNode.Id;
                        states[i0] = 1;
                    }
                    // After the last transition has been collected, each block this state uses is
                    // matched against the stored ones. For example, two states that move to the
                    // same targets on the same characters above 255 end up sharing one block.
                    if (y == dfan.Transitions.Count - 1)
                    {
                        // must be changed to next transition TABLE number
                        for (int z = 1; z < 256; z++)
                        {
                            if (states[z] == 1)
                            {
                                // Linear search for an equal block: index keeps the value t only
                                // if all 256 entries agree.
                                int index = -1;
                                for (int t = 0; t < stol.Count; t++)
                                {
                                    index = t;
                                    for (int t2 = 0; t2 < 256; t2++)
                                    {
                                        if (((int[])stol[t])[t2] != stateIds[z, t2])
                                        {
                                            index = -1;
                                            break;
                                        }
                                    }
                                    if (index != -1)
                                    {
                                        break;
                                    }
                                }
                                if (index == -1)
                                {
                                    index = stol.Count;
                                    int[] statesToAdd = new int[256];
                                    for (int i = 0; i < 256; i++)
                                    {
                                        statesToAdd[i] = stateIds[z, i];
                                    }
                                    stol.Add(statesToAdd);
                                }
                                // Shared blocks come after the per-state rows. With 40 DFA states,
                                // the third stored block becomes row 42.
                                states[z] = index + DFAStateNodes.Count;
                            }
                        }
                    }
                }
                for (int r = 0; r < 256; r++)
                {
                    c.DFAUnicodeTable[x, r] = states[r];
                }
            }

            // DFA MINIMIZED TABLE
            c.DFATable = new int[DFAStateNodes.Count + stol.Count, 256];
            // Rows 0 to DFAStateNodes.Count - 1 hold each state's transitions on characters 0-255,
            // indexed by the low byte; the shared blocks are copied in after them.
            for (int x = 0; x < DFAStateNodes.Count; x++)
            {
                for (int y = 0; y < 256; y++)
                {
                    c.DFATable[x, y] = -1;
                }
                DFAStateNode dfan = DFAStateNodes[x];
                for (int y = 0; y < dfan.Transitions.Count; y++)
                {
                    DFAStateTransition dfast = dfan.Transitions[y];
                    if (dfast.Character <= 255)
                    {
                        c.DFATable[x, dfast.Character & 0x000000ff] = dfast.DestinationNode.Id;
                    }
                }
            }
            for (int i = 0; i < stol.Count; i++)
            {
                for (int i2 = 0; i2 < 256; i2++)
                {
                    c.DFATable[DFAStateNodes.Count + i, i2] = ((int[])stol[i])[i2];
                }
            }
            
            // For a stop state, the one terminal picked by priority during DFA construction; -1
            // for any other state.
            c.DFAStopTable = new int[DFAStateNodes.Count];

            for (int x = 0; x < DFAStateNodes.Count; x++)
            {
                DFAStateNode dfan = DFAStateNodes[x];
                if (dfan.State == DFAStateNode.StateType.Stop)
                {
                    c.DFAStopTable[x] = dfan.StopTerminal.Id;
                }
                else
                {
                    c.DFAStopTable[x] = -1;
                }
            }

            // Lists every terminal whose stop node is in the state, in the order found. Non-stop
            // states get a one-element array holding -1, so no entry is null.
            c.DFAMultiStopTable = new int[DFAStateNodes.Count][];
            // if State==Normal then value set to -1 (Normal), otherwise to stop index
            for (int x = 0; x < DFAStateNodes.Count; x++)
            {
                DFAStateNode dfan = DFAStateNodes[x];
                if (dfan.State == DFAStateNode.StateType.Stop)
                {
                    c.DFAMultiStopTable[x] = new int[dfan.StopTerminals.Count];
                    for (int y = 0; y < dfan.StopTerminals.Count; y++)
                    {
                        c.DFAMultiStopTable[x][y] = dfan.StopTerminals[y].Id;
                    }                    
                }
                else
                {
                    c.DFAMultiStopTable[x] = new int[1]{-1};
                }
            }

            // PDA PRODUCTION SYMBOLS
            c.ProductionSymbols = new string[MaxProductions];
            // Takes the values of the first MaxProductions entries of DynamicParseObjects, in list
            // order.
            for (int i = 0; i < MaxProductions; i++)
            {
                c.ProductionSymbols[i] = DynamicParseObjects[i].Value;
            }

            // PDA REDUCTION PRODUCTIONS
            c.ReductionProds = new int[LRReductionProds.Count];
            // The reduction, dot and LR data are copied element by element into new arrays rather
            // than shared with the generator's fields.
            for (int i = 0; i < LRReductionProds.Count; i++)
            {
                c.ReductionProds[i] = LRReductionProds[i];
            }
            // PDA REDUCTION SIZE
            c.ReductionSize = new int[LRReductionSize.Count];
            for (int i = 0; i < LRReductionSize.Count; i++)
            {
                c.ReductionSize[i] = LRReductionSize[i];
            }
            // LR TABLE DOT POSITION
            c.LRTableDotPosition = new int[LRItemSets.Count];
            for (int i = 0; i < LRItemSets.Count; i++)
            {
                c.LRTableDotPosition[i] = LRTableDotPosition[i];
            }
            // LR TABLE DOT COUNT
            c.LRTableDotCount = new int[LRItemSets.Count];
            for (int i = 0; i < LRItemSets.Count; i++)
            {
                c.LRTableDotCount[i] = LRTableDotCount[i];
            }
            // LR TABLE
            c.LRTable = new int[LRItemSets.Count, Terminals.Count + MaxProductions];
            for (int i = 0; i < LRItemSets.Count; i++)
            {
                for (int j = 0; j < Terminals.Count + MaxProductions; j++)
                {
                    c.LRTable[i, j] = LRTable[i, j];
                }
            }

            return c;
        }
       
        //*************************************************************
        //
        // Semantics - Specific
        //
        //*************************************************************

        // reads parse tree and sets up rules for terminals, productions, and sets operations into the datatypes
        public Terminal Semantics_Terminals(ParseTree tree)
        {
            // Builds a Terminal tree from a terminal expression: And for sequences, Or for
            // alternatives and character sets, single-character leaves at the bottom. The modifier
            // read from child 1 of a TERM_ARG goes onto whichever node sub points to.
            Terminal t = null;
            Terminal sub = null;
            if (tree.LabelName == "TERM_ARG")
            {
                ParseTree sub2 = tree.ChildNodes[0];
                if (sub2.LabelName == "QUOTEDSTRING")
                {
                    t = new Terminal(Terminal.TypeEnum.And);
                    AddLiteralTerminal(t, UnescapeString(sub2.ValueName));
                    // For a quoted string the modifier goes on the last character only, so the
                    // string ab followed by + repeats just b.
                    sub = t.ChildNodes[t.ChildNodes.Count - 1];
                }
                else if (sub2.LabelName == "CUSTOM_CHARSETS")
                {
                    // A custom set becomes an Or over its characters, so the modifier applies to
                    // the set as a unit: one character from the set, optional or repeated.
                    t = new Terminal(Terminal.TypeEnum.Or);
                    AddLiteralTerminal(t, UnescapeSubsetString(sub2.ChildNodes[1].ValueName));
                    sub = t;
                }
                else if (sub2.LabelName == "NAMED_CHARSETS")
                {
                    // If the named charset is missing, the error is reported and an Or with no
                    // children is returned, which matches no character.
                    t = new Terminal(Terminal.TypeEnum.Or);
                    Charset cset = FindCharsetByName(sub2.ChildNodes[1].ValueName);
                    StringBuilder sb = new StringBuilder();
                    if (cset != null)
                    {
                        List<char> chars = cset.CalculatedChars;
                        for (int i = 0; i < chars.Count; i++)
                        {
                            sb.Append(chars[i]);
                        }
                    }
                    else
                    {
                        this.AddError(sub2.ChildNodes[1], "SE1006", "missing '" + sub2.ChildNodes[1].ValueName + "' charset", CompilerError.ErrorTypeEnum.Error);
                    }
                    AddLiteralTerminal(t, sb.ToString());
                    sub = t;
                }
                else if (sub2.LabelName == "TERM_EXPR")
                {
                    // A parenthesised expression is child 1; the result of the group itself takes
                    // the modifier.
                    t = Semantics_Terminals(sub2.ChildNodes[1]);
                    sub = t;
                }
            }
            else if (tree.LabelName == "TERM_ARG_OR")
            {
                // Alternatives read children 0 and 2, and sequences children 0 and 1. Both return
                // at once, so no modifier is applied to them here.
                Terminal sub2 = Semantics_Terminals(tree.ChildNodes[0]);
                Terminal sub3 = Semantics_Terminals(tree.ChildNodes[2]);
                Terminal sub4 = new Terminal(Terminal.TypeEnum.Or);
                AddTerminalSubObject(sub4, sub2, sub3);
                return sub4;
            }
            else if (tree.LabelName == "TERM_ARG_AND")
            {
                Terminal sub2 = Semantics_Terminals(tree.ChildNodes[0]);
                Terminal sub3 = Semantics_Terminals(tree.ChildNodes[1]);
                Terminal sub4 = new Terminal(Terminal.TypeEnum.And);
                AddTerminalSubObject(sub4, sub2, sub3);
                return sub4;
            }
            // Child 1 of a TERM_ARG holds the optional modifier; when it has no children the node
            // keeps its default modifier.
            if (tree.ChildNodes[1].ChildNodes.Count > 0)
            {
                if (tree.ChildNodes[1].ChildNodes[0].ValueName == "?")
                {
                    sub.Modifier = Terminal.ModifierEnum.NoneOrOne;
                }
                else if (tree.ChildNodes[1].ChildNodes[0].ValueName == "+")
                {
                    sub.Modifier = Terminal.ModifierEnum.OneOrMore;
                }
                else if (tree.ChildNodes[1].ChildNodes[0].ValueName == "*")
                {
                    sub.Modifier = Terminal.ModifierEnum.NoneOrMore;
                }
            }

            return t;
        }

        // reads parse tree and sets up rules for terminals, productions, and sets operations into the datatypes
        public DynamicParseObject Semantics_Productions(ParseTree tree)
        {
            // Maps a production expression tree onto DynamicParseObject nodes and appends every
            // new node to DynamicParseObjects. OR reads children 0 and 2 and AND reads children 0
            // and 1; each yields a new node with those two children.
            if (tree.LabelName == "OR")
            {
                DynamicParseObject sub = Semantics_Productions(tree.ChildNodes[0]);
                DynamicParseObject sub2 = Semantics_Productions(tree.ChildNodes[2]);
                DynamicParseObject dpo = AddDynamicObject(tree, ParseBaseObject.PE_TYPE.PE_OR);
                AddSubObject(dpo, sub, sub2);
                return dpo;
            }
            else if (tree.LabelName == "AND")
            {
                DynamicParseObject sub = Semantics_Productions(tree.ChildNodes[0]);
                DynamicParseObject sub2 = Semantics_Productions(tree.ChildNodes[1]);
                DynamicParseObject dpo = AddDynamicObject(tree, ParseBaseObject.PE_TYPE.PE_AND);
                AddSubObject(dpo, sub, sub2);
                return dpo;
            }
            else if (tree.LabelName == "OBJECT")
            {
                ParseTree sub = tree.ChildNodes[0];
                if (sub.LabelName == "IDENTIFIER")
                {
                    // A production name returns the shared node itself, so every reference points
                    // to the same object. FindFollow compares by reference and depends on this.
                    DynamicParseObject dpo = FindDynamicObjectByName(sub.ValueName);
                    if (dpo != null)
                    {
                        return dpo;
                    }
                    Terminal t = FindTerminalByName(sub.ValueName);
                    if (t != null)
                    {
                        // A terminal name gets a fresh PE_SCAN node for each reference. Its Value
                        // is the terminal name, which GenerateLRTables looks up to find the
                        // column.
                        return AddDynamicObject(sub, ParseBaseObject.PE_TYPE.PE_SCAN);
                    }
                    else
                    {
                        // An unknown name is reported at the enclosing production and replaced by
                        // a PE_NULL node, so construction can continue and gather further errors.
                        AddError(WalkTree, "SE1008", "production or regular expression with name '" + sub.ValueName + "' doesn't exist", CompilerError.ErrorTypeEnum.Error);
                        return AddDynamicObject(sub, ParseBaseObject.PE_TYPE.PE_NULL);
                    }
                }
                else if (sub.LabelName == "NULL_TERMINAL")
                {
                    return AddDynamicObject(sub, ParseBaseObject.PE_TYPE.PE_NULL);
                }
                else if (sub.LabelName == "QUOTEDSTRING")
                {
                    // Inline literals are shared through their label. With 6 terminals already
                    // present, the first use of if creates LITERAL_6 with label LITERAL_if; later
                    // uses find that label and reuse Id 6 instead of adding a terminal.
                    Terminal t = FindTerminalByLabel("LITERAL_" + UnescapeString(sub.ValueName));
                    if (t == null)
                    {
                        t = new Terminal(Terminal.TypeEnum.And);
                        t.Name = "LITERAL_" + Terminals.Count.ToString();
                        t.Label = "LITERAL_" + UnescapeString(sub.ValueName);
                        t.Value = UnescapeString(sub.ValueName);
                        t.Id = Terminals.Count;
                        Terminals.Add(t);
                        AddLiteralTerminal(t, UnescapeString(sub.ValueName));
                        NFAStateNode beginNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Start);
                        NFAStateNode endNode = new NFAStateNode(NFAStateNode.StateTypeEnum.Stop);
                        endNode.Terminal = t;
                        ConstructNFANodes(t, beginNode, endNode);
                        t.BeginNFANode = beginNode;
                        MarkStopTerminals(beginNode, t);
                    }
                    // Rewrites the tree node's value to the terminal name, so the PE_SCAN node's
                    // Value matches FindTerminalByName in GenerateLRTables.
                    sub.ValueName = "LITERAL_" + t.Id.ToString();

                    return AddDynamicObject(sub, ParseBaseObject.PE_TYPE.PE_SCAN);
                }
                else if (sub.ValueName == "(")
                {
                    // A parenthesised group is wrapped in an unnamed PE_AND node with the group as
                    // its single child.
                    DynamicParseObject sub2 = Semantics_Productions(tree.ChildNodes[1]);
                    DynamicParseObject sub3 = AddDynamicObject(null, ParseBaseObject.PE_TYPE.PE_AND);
                    AddSubObject(sub3, sub2);
                    return sub3;
                }
                else if (sub.ValueName == "[")
                {
                    // Square brackets make the group optional.
                    DynamicParseObject sub2 = Semantics_Productions(tree.ChildNodes[1]);
                    return GetOptionalObject(sub2);
                }
            }
            // Any other label yields null.
            return null;
        }

        public string UnescapeString(string s)
        {
            // Drops the first and last characters, the quotes, and then decodes backslash escapes.
            // \x or \X reads exactly four hex digits: \x0041 gives code 0x41, the letter A, and
            // the index jumps past the digits. Any other escaped character stands for itself, so
            // \q gives q.
            s = s.Substring(1, s.Length - 2);
            string ret = "";
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\')
                {
                    if (s[i + 1] == '\\')
                    {
                        ret += "\\";
                    }
                    else if (s[i + 1] == '"')
                    {
                        ret += "\"";
                    }
                    else if (s[i + 1] == '0')
                    {
                        ret += "\0";
                    }
                    else if (s[i + 1] == 'r')
                    {
                        ret += "\r";
                    }
                    else if (s[i + 1] == 't')
                    {
                        ret += "\t";
                    }
                    else if (s[i + 1] == 'n')
                    {
                        ret += "\n";
                    }
                    else if (s[i + 1] == 'v')
                    {
                        ret += "\v";
                    }
                    else if (s[i + 1] == 'f')
                    {
                        ret += "\f";
                    }
                    else if (s[i + 1] == 'x' || s[i + 1] == 'X')
                    {
                        string utf = "";
                        utf += s[i + 2];
                        utf += s[i + 3];
                        utf += s[i + 4];
                        utf += s[i + 5];
                        int code = int.Parse(utf, System.Globalization.NumberStyles.HexNumber);
                        ret += (char)code;
                        i += 5;
                        continue;
                    }
                    else
                    {
                        ret += s[i + 1];
                    }
                    // Skips the second character of a two-character escape, which has just been
                    // handled.
                    i++;
                }
                else
                {
                    ret += s[i];
                }
            }
            return ret;
        }

        public string UnescapeSubsetString(string s)
        {
            // Decodes a set body the same way as UnescapeString, with ranges and a leading ^ for
            // inversion added. Single characters collect in ret and expanded ranges in addition,
            // which is appended at the end.
            s = s.Substring(1, s.Length - 2);
            string ret = "";
            string addition = "";
            bool inverted = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\')
                {
                    if (s[i + 1] == '\\')
                    {
                        ret += "\\";
                    }
                    else if (s[i + 1] == '"')
                    {
                        ret += "\"";
                    }
                    else if (s[i + 1] == '0')
                    {
                        ret += "\0";
                    }
                    else if (s[i + 1] == 'r')
                    {
                        ret += "\r";
                    }
                    else if (s[i + 1] == 't')
                    {
                        ret += "\t";
                    }
                    else if (s[i + 1] == 'n')
                    {
                        ret += "\n";
                    }
                    else if (s[i + 1] == 'v')
                    {
                        ret += "\v";
                    }
                    else if (s[i + 1] == 'f')
                    {
                        ret += "\f";
                    }
                    else if (s[i + 1] == 'x' || s[i + 1] == 'X')
                    {
                        string utf = "";
                        utf += s[i + 2];
                        utf += s[i + 3];
                        utf += s[i + 4];
                        utf += s[i + 5];
                        int code = int.Parse(utf, System.Globalization.NumberStyles.HexNumber);
                        ret += (char)code;
                        i += 5;
                        continue;
                    }
                    else
                    {
                        ret += s[i + 1];
                    }
                    i++;
                }
                else if (s[i] == '-')
                {
                    // A dash between two characters expands their inclusive range, with the ends
                    // swapped when reversed, so z-a equals a-z. The character before the dash is
                    // already in ret and is removed, and the one after is skipped. Example: the
                    // body xa-c gives ret x and addition abc, so the result is xabc.
                    if (i != 0 && i != s.Length - 1)
                    {
                        int a = s[i - 1];
                        int b = s[i + 1];
                        if (a > b)
                        {
                            int ta = b;
                            b = a;
                            a = ta;
                        }
                        for (int j = a; j <= b; j++)
                        {
                            addition += (char)j;
                        }
                        ret = ret.Remove(ret.Length - 1, 1);
                        i++;
                    }
                    else
                    {
                        // A dash at the very start or end of the body is taken literally.
                        ret += s[i];
                    }
                }
                else if (i == 0 && s[i] == '^')
                {
                    // ^ inverts only at index 0; anywhere else it is an ordinary character.
                    inverted = true;
                }
                else
                {
                    ret += s[i];
                }
            }
            s = ret + addition;
            // Inversion covers only codes 0-255: the result lists, in ascending order, every code
            // below 256 not in the set, so ^a gives 255 characters. A body made of ^ alone leaves
            // the set empty and returns the literal ^ instead.
            if (inverted)
            {
                if (s.Length > 0)
                {
                    Hashtable maxList=new Hashtable(256);
                    for (int i = 0; i < 256; i++)
                    {
                        maxList.Add(i, (char)i);
                    }
                    for (int i = 0; i < s.Length; i++)
                    {
                        if (maxList.ContainsKey((int)s[i]))
                        {
                            maxList.Remove((int)s[i]);
                        }
                    }
                    StringBuilder sb = new StringBuilder(256, 256);
                    for (int i = 0; i < 256; i++)
                    {
                        // The Hashtable gives null for removed keys, and
                        // StringBuilder.Append(object) appends nothing for null, so removed codes
                        // are skipped.
                        sb.Append(maxList[i]);
                    }
                    s = sb.ToString();
                }
                else
                {
                    s += "^";
                }                
            }
            return s;
        }

        private Parameter FindParameterByName(string name)
        {
            for (int k=0; k<Parameters.Count; k++)
            {
                if (Parameters[k].Name == name)
                {
                    return Parameters[k];
                }
            }
            return null;
        }

        /// <summary>
        /// Each default is added only if no charset with that name exists yet, so user definitions
        /// override defaults of the same name. Every default is a single Add operation over a fixed
        /// character list.
        /// </summary>
        public void AddDefaultCharsets()
        {
            if (FindCharsetByName("EOF") == null)
            {
                Charset cset = new Charset();
                cset.Name = "EOF";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\0"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("HT") == null)
            {
                Charset cset = new Charset();
                cset.Name = "HT";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\t"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("LF") == null)
            {
                Charset cset = new Charset();
                cset.Name = "LF";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\n"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("VT") == null)
            {
                Charset cset = new Charset();
                cset.Name = "VT";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\v"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("FF") == null)
            {
                Charset cset = new Charset();
                cset.Name = "FF";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\f"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("CR") == null)
            {
                Charset cset = new Charset();
                cset.Name = "CR";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\r"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("Space") == null)
            {
                Charset cset = new Charset();
                cset.Name = "Space";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList(" "), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("NBSP") == null)
            {
                Charset cset = new Charset();
                cset.Name = "NBSP";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("\u00A0"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("Digit") == null)
            {
                Charset cset = new Charset();
                cset.Name = "Digit";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("0123456789"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("Letter") == null)
            {
                Charset cset = new Charset();
                cset.Name = "Letter";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("Alphanumeric") == null)
            {
                Charset cset = new Charset();
                cset.Name = "Alphanumeric";
                cset.CharsetOperations.Add(new CharsetOperation(StringToList("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("Printable") == null)
            {
                Charset cset = new Charset();
                cset.Name = "Printable";
                List<char> chars=new List<char>();
                // Printable is codes 32-126 plus 160; GenerateCharsRange treats both bounds as
                // inclusive.
                GenerateCharsRange(chars, 32, 126);
                GenerateCharsRange(chars, 160, 160);
                cset.CharsetOperations.Add(new CharsetOperation(chars, CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("Whitespace") == null)
            {
                Charset cset = new Charset();
                cset.Name = "Whitespace";
                // This default feeds the Whitespace terminal that Semantics_START builds when the
                // grammar defines none.
                cset.CharsetOperations.Add(new CharsetOperation(StringToList(" \t\n\v\f\r\u00A0"), CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("ControlCharacters") == null)
            {
                Charset cset = new Charset();
                cset.Name = "ControlCharacters";
                List<char> chars = new List<char>();
                GenerateCharsRange(chars, 0, 31);
                GenerateCharsRange(chars, 127, 159);
                cset.CharsetOperations.Add(new CharsetOperation(chars, CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("LetterExtended") == null)
            {
                Charset cset = new Charset();
                cset.Name = "LetterExtended";
                List<char> chars = new List<char>();
                GenerateCharsRange(chars, 192, 214);
                GenerateCharsRange(chars, 216, 246);
                GenerateCharsRange(chars, 248, 255);
                cset.CharsetOperations.Add(new CharsetOperation(chars, CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("PrintableExtended") == null)
            {
                Charset cset = new Charset();
                cset.Name = "PrintableExtended";
                List<char> chars = new List<char>();
                GenerateCharsRange(chars, 161, 255);
                cset.CharsetOperations.Add(new CharsetOperation(chars, CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
            if (FindCharsetByName("All") == null)
            {
                Charset cset = new Charset();
                cset.Name = "All";
                List<char> chars = new List<char>();
                // All covers every UTF-16 code unit, 65536 characters in one list.
                GenerateCharsRange(chars, 0, 65535);
                cset.CharsetOperations.Add(new CharsetOperation(chars, CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }

            // Language Detection
            AddLanguageCharset("LatinExtended", 0x0100, 0x02AF);
            // Each of these adds one inclusive code-point range under its name, with the same
            // check that the name is not already defined.
            AddLanguageCharset("Greek", 0x0370, 0x03FF);
            AddLanguageCharset("Cyrillic", 0x0400, 0x04FF);
            AddLanguageCharset("CyrillicSupplementary", 0x0500, 0x052F);
            AddLanguageCharset("Armenian", 0x0530, 0x058F);
            AddLanguageCharset("Hebrew", 0x0590, 0x05FF);
            AddLanguageCharset("Arabic", 0x0600, 0x06FF);
            AddLanguageCharset("Syriac", 0x0700, 0x074F);
            AddLanguageCharset("Thaana", 0x0780, 0x07BF);
            AddLanguageCharset("Devanagari", 0x0900, 0x097F);
            AddLanguageCharset("Bengali", 0x0980, 0x09FF);
            AddLanguageCharset("Germukhi", 0x0A00, 0x0A7F);
            AddLanguageCharset("Gujarati", 0x0A80, 0x0AFF);
            AddLanguageCharset("Oriya", 0x0B00, 0x0B7F);
            AddLanguageCharset("Tamil", 0x0B80, 0x0BFF);
            AddLanguageCharset("Telugu", 0x0C00, 0x0C7F);
            AddLanguageCharset("Kannada", 0x0C80, 0x0CFF);
            AddLanguageCharset("Malayalam", 0x0D00, 0x0D7F);
            AddLanguageCharset("Sinhala", 0x0D80, 0x0DFF);
            AddLanguageCharset("Thai", 0x0E00, 0x0E7F);
            AddLanguageCharset("Lao", 0x0E80, 0x0EFF);
            AddLanguageCharset("Tibetan", 0x0F00, 0x0FFF);
            AddLanguageCharset("Myanmar", 0x1000, 0x109F);
            AddLanguageCharset("Georgian", 0x10A0, 0x10FF);
            AddLanguageCharset("HangulJamo", 0x1100, 0x11FF);
            AddLanguageCharset("Ethiopic", 0x1200, 0x137F);
            AddLanguageCharset("Cherokee", 0x13A0, 0x13FF);
            AddLanguageCharset("Ogham", 0x1680, 0x169F);
            AddLanguageCharset("Runic", 0x16A0, 0x16FF);
            AddLanguageCharset("Tagalog", 0x1700, 0x171F);
            AddLanguageCharset("Hanunoo", 0x1720, 0x173F);
            AddLanguageCharset("Buhid", 0x1740, 0x175F);
            AddLanguageCharset("Tagbanwa", 0x1760, 0x177F);
            AddLanguageCharset("Khmer", 0x1780, 0x17FF);
            AddLanguageCharset("Mongolian", 0x1800, 0x18AF);
            AddLanguageCharset("LatinExtendedAdditional", 0x1E00, 0x1EFF);
            AddLanguageCharset("GreekExtended", 0x1F00, 0x1FFF);
            AddLanguageCharset("Hiragana", 0x3040, 0x309F);
            AddLanguageCharset("Katakana", 0x30A0, 0x30FF);
            AddLanguageCharset("Bopomofo", 0x3100, 0x312F);
            AddLanguageCharset("Kanbun", 0x3190, 0x319F);
            AddLanguageCharset("BopomofoExtended", 0x31A0, 0x31BF);
        }

        public void AddLanguageCharset(string name, int min, int max)
        {
            if (FindCharsetByName(name) == null)
            {
                Charset cset = new Charset();
                cset.Name = name;
                List<char> chars = new List<char>();
                GenerateCharsRange(chars, min, max);
                cset.CharsetOperations.Add(new CharsetOperation(chars, CharsetOperation.OperationTypeEnum.Add));
                Charsets.Add(cset);
            }
        }

        /// <summary>
        /// Appends every code from min to max inclusive; nothing is added when min is greater than
        /// max.
        /// </summary>
        public void GenerateCharsRange(List<char> a, int min, int max)
        {
            for (int i = min; i <= max; i++)
            {
                a.Add((char)i);
            }
        }

        public Charset FindCharsetByName(string name)
        {
            for (int k = 0; k < Charsets.Count; k++)
            {
                if (Charsets[k].Name == name)
                {
                    return Charsets[k];
                }
            }
            return null;
        }

        public List<char> StringToList(string chars)
        {
            List<char> l = new List<char>();
            foreach (char c in chars)
            {
                l.Add(c);
            }
            return l;
        }

        /// <summary>
        /// Union into CalculatedChars that keeps the existing order and never adds a character
        /// twice; the hashtable gives quick membership checks.
        /// </summary>
        public void AddCharsToCharset(Charset cs, List<char> charList)
        {
            Hashtable htable = new Hashtable();
            foreach (char c in cs.CalculatedChars)
            {
                htable.Add(c, c);
            }
            foreach (char c in charList)
            {
                if (htable.Contains(c)==false)
                {
                    cs.CalculatedChars.Add(c);
                    htable.Add(c, c);
                }
            }
        }

        /// <summary>
        /// Set difference. Because AddCharsToCharset keeps the list free of duplicates, a single
        /// List.Remove takes a character out completely; a character listed twice just makes the
        /// second Remove find nothing.
        /// </summary>
        public void RemoveCharsFromCharset(Charset cs, List<char> charList)
        {
            Hashtable htable = new Hashtable();
            foreach (char c in cs.CalculatedChars)
            {
                htable.Add(c, c);
            }
            foreach (char c in charList)
            {
                if (htable.Contains(c) == true)
                {
                    cs.CalculatedChars.Remove(c);
                }
            }
        }

        /// <summary>
        /// Applies the operations in order on CalculatedChars, so order matters. Add Letter,
        /// Subtract a, Add a keeps a, while Add Letter, Add a, Subtract a drops it.
        /// </summary>
        public void CalculateCharset(Charset charset)
        {
            for (int i = 0; i < charset.CharsetOperations.Count; i++)
            {
                CharsetOperation csop = charset.CharsetOperations[i];
                if (csop.ObjectType == CharsetOperation.ObjectTypeEnum.Chars)
                {
                    if (csop.OperationType == CharsetOperation.OperationTypeEnum.Add)
                    {
                        AddCharsToCharset(charset, csop.Chars);
                    }
                    else
                    {
                        RemoveCharsFromCharset(charset, csop.Chars);
                    }
                }
                else
                {
                    // A referenced charset is calculated first so its CalculatedChars is complete;
                    // a charset can therefore be calculated more than once.
                    CalculateCharset(csop.Charset);
                    if (csop.OperationType == CharsetOperation.OperationTypeEnum.Add)
                    {
                        AddCharsToCharset(charset, csop.Charset.CalculatedChars);
                    }
                    else
                    {
                        RemoveCharsFromCharset(charset, csop.Charset.CalculatedChars);
                    }
                }
            }
        }

        public void CalculateCharsets()
        {
            // Goes through the list in order; references are resolved on demand inside
            // CalculateCharset.
            for (int i = 0; i < Charsets.Count; i++ )
            {
                CalculateCharset(Charsets[i]);
            }
        }

        public Terminal FindTerminalByName(string name)
        {
            for (int k = 0; k < Terminals.Count; k++)
            {
                if (Terminals[k].Name == name)
                {
                    return Terminals[k];
                }
            }
            return null;
        }

        /// <summary>
        /// In this file Label is set only on inline literal terminals, so this finds a literal by
        /// its text.
        /// </summary>
        public Terminal FindTerminalByLabel(string name)
        {
            for (int k = 0; k < Terminals.Count; k++)
            {
                if (Terminals[k].Label == name)
                {
                    return Terminals[k];
                }
            }
            return null;
        }

        public void AddTerminalSubObject(Terminal t, params Terminal[] tSubParams)
        {
            foreach (Terminal param in tSubParams)
            {
                t.ChildNodes.Add(param);
            }
        }

        /// <summary>
        /// Adds one leaf per character of the literal, in order. Under an And the leaves match the
        /// characters in sequence; under an Or, any single one.
        /// </summary>
        public void AddLiteralTerminal(Terminal t, string literal)
        {
            foreach (char c in literal)
            {
                Terminal sub_t = new Terminal(Terminal.TypeEnum.Terminal);
                sub_t.Character = c;
                t.ChildNodes.Add(sub_t);
            }
        }

        public bool MarkStopTerminals(NFAStateNode node, Terminal t)
        {
            // Depth-first walk from a terminal's start node; Marked prevents revisits on cycles
            // and is not cleared here. A node with a transition without a character into a stop
            // node becomes a stop node for t, so stop status spreads back along chains of such
            // transitions. The return value says whether node is a stop node.
            if (!node.Marked)
            {
                node.Marked=true;
                for (int i = 0; i < node.Transitions.Count; i++)
                {
                    bool foundStop = MarkStopTerminals(node.Transitions[i].DestinationNode, t);
                    if (foundStop && node.Transitions[i].IsEpsilon)
                    {
                        node.StateType = NFAStateNode.StateTypeEnum.Stop;
                        node.Terminal = t;
                    }
                }
            }
            return node.StateType == NFAStateNode.StateTypeEnum.Stop;
        }

        // CONSTRUCT NFA NODE
        public void ConstructNFANodes(Terminal terminal, NFAStateNode leftNode, NFAStateNode rightNode)
        {
            // Wires the terminal between leftNode and rightNode, recursing into children. For And
            // and Or nodes the modifier is handled first, by adding bypass or loop transitions
            // that carry no character.
            if (terminal.Type == Terminal.TypeEnum.And || terminal.Type == Terminal.TypeEnum.Or)
            {
                if (terminal.Modifier == Terminal.ModifierEnum.NoneOrOne)
                {
                    // NONE OR ONE
                    leftNode.AddTransition(rightNode);
                }
                else if (terminal.Modifier == Terminal.ModifierEnum.OneOrMore)
                {
                    // ONE OR MORE
                    NFAStateNode nfa_1 = new NFAStateNode();
                    nfa_1.AddTransition(leftNode);
                    nfa_1.AddTransition(rightNode);

                    // The children now end at nfa_1, which leads back to leftNode to repeat or on
                    // to the original rightNode to leave, so the group matches at least once.
                    rightNode = nfa_1;
                }
                else if (terminal.Modifier == Terminal.ModifierEnum.NoneOrMore)
                {
                    // NONE OR MORE
                    leftNode.AddTransition(rightNode);
                    // Same loop as one-or-more, plus a bypass from leftNode to the original
                    // rightNode, added before rightNode is replaced.
                    NFAStateNode nfa_1 = new NFAStateNode();
                    nfa_1.AddTransition(leftNode);
                    nfa_1.AddTransition(rightNode);
                    
                    rightNode = nfa_1;
                }
            }
            if (terminal.Type == Terminal.TypeEnum.And)
            {
                // A sequence chains its children through fresh intermediate nodes, with the last
                // child ending at rightNode. An And with no children adds nothing, so its two end
                // nodes stay unconnected.
                NFAStateNode nfaLeft = leftNode;
                NFAStateNode nfaRight = null;
                for (int i = 0; i < terminal.ChildNodes.Count; i++)
                {
                    if (i == terminal.ChildNodes.Count - 1)
                    {
                        nfaRight = rightNode;
                    }
                    else
                    {
                        nfaRight = new NFAStateNode();
                    }
                    ConstructNFANodes(terminal.ChildNodes[i], nfaLeft, nfaRight);
                    nfaLeft = nfaRight;
                }        
            }
            else if (terminal.Type == Terminal.TypeEnum.Or)
            {
                // Alternatives all share both end nodes.
                for (int i = 0; i < terminal.ChildNodes.Count; i++)
                {
                    ConstructNFANodes(terminal.ChildNodes[i], leftNode, rightNode);
                }
            }
            else if (terminal.Type == Terminal.TypeEnum.Terminal)
            {
                // Leaves add character transitions. With case folding a leaf adds the lower-case
                // form of its character and, if different, the upper-case form, so a leaf of a or
                // of A accepts both.
                if (terminal.Modifier == Terminal.ModifierEnum.One)
                {
                    if (caseInsensitive)
                    {
                        char al = char.ToLower(terminal.Character);
                        char au = char.ToUpper(al);
                        leftNode.AddTransition(al, rightNode);
                        if (al != au)
                        {
                            leftNode.AddTransition(au, rightNode);
                        }
                    }
                    else
                    {
                        leftNode.AddTransition(terminal.Character, rightNode);
                    }
                }
                else if (terminal.Modifier == Terminal.ModifierEnum.NoneOrOne)
                {
                    if (caseInsensitive)
                    {
                        char al = char.ToLower(terminal.Character);
                        char au = char.ToUpper(al);
                        leftNode.AddTransition(al, rightNode);
                        if (al != au)
                        {
                            leftNode.AddTransition(au, rightNode);
                        }
                    }
                    else
                    {
                        leftNode.AddTransition(terminal.Character, rightNode);
                    }
                    
                    // The bypass lets the character be absent.
                    leftNode.AddTransition(rightNode);
                }
                else if (terminal.Modifier == Terminal.ModifierEnum.OneOrMore)
                {
                    // Goes through centerNode, which loops on the character and then leaves by a
                    // transition without a character. With case folding the loop carries the
                    // original character, its lower-case form and its upper-case form.
                    NFAStateNode centerNode = new NFAStateNode();
                    if (caseInsensitive)
                    {
                        char al = char.ToLower(terminal.Character);
                        char au = char.ToUpper(al);
                        leftNode.AddTransition(al, centerNode);
                        centerNode.AddTransition(terminal.Character, centerNode);
                        centerNode.AddTransition(al, centerNode);
                        if (al != au)
                        {
                            leftNode.AddTransition(au, centerNode);
                            centerNode.AddTransition(au, centerNode);
                        }
                    }
                    else
                    {
                        leftNode.AddTransition(terminal.Character, centerNode);
                        centerNode.AddTransition(terminal.Character, centerNode);
                    }
                    centerNode.AddTransition(rightNode);
                }
                else if (terminal.Modifier == Terminal.ModifierEnum.NoneOrMore)
                {
                    // Zero or more adds a bypass from leftNode to rightNode on top of the same
                    // loop as one-or-more.
                    leftNode.AddTransition(rightNode);
                    NFAStateNode centerNode = new NFAStateNode();
                    if (caseInsensitive)
                    {
                        char al = char.ToLower(terminal.Character);
                        char au = char.ToUpper(al);
                        leftNode.AddTransition(al, centerNode);
                        centerNode.AddTransition(terminal.Character, centerNode);
                        centerNode.AddTransition(al, centerNode);
                        if (al != au)
                        {
                            leftNode.AddTransition(au, centerNode);
                            centerNode.AddTransition(au, centerNode);
                        }
                    }
                    else
                    {
                        leftNode.AddTransition(terminal.Character, centerNode);
                        centerNode.AddTransition(terminal.Character, centerNode);
                    }
                    centerNode.AddTransition(rightNode);
                }
            }
        }

        // CONSTRUCT DFA FROM NFA NODES
        public DFAStateNode ConstructDFANodes(NFAStateNode node)
        {
            // STARTS CONSTRUCTION FROM ROOT NODE
            List<NFAStateNode> l = new List<NFAStateNode>();
            // Subset construction starting from the closure of the joined root node. DFAStateNodes
            // is emptied at the start of Semantics_START, so the first state created gets index 0
            // and is the start state.
            l.Add(node);
            RecursiveConstructDFANodes(l, true, '\0');
            return DFAStateNodes[0];
        }

        public DFAStateNode RecursiveConstructDFANodes(List<NFAStateNode> NFANodes, bool epsilonSeek, char characterSeek)
        {
            // FIND CLOSURE
            List<NFAStateNode> NFANodesFound = new List<NFAStateNode>();
            List<char> charactersFound = new List<char>();
            // Starts from the given nodes and follows transitions without a character; the
            // characters that leave the resulting node set are collected in the same walk.
            FillClosure(NFANodes, NFANodesFound, charactersFound, epsilonSeek, characterSeek);

            // FIND IF CLOSURE ALREADY EXISTS
            DFAStateNode currentDFANode = FindDFAStateNode(DFAStateNodes, NFANodesFound);

            // IF CLOSURE DOESN'T REPRESENT STATE CREATE IT
            if (currentDFANode == null)
            {
                // A closure not seen before becomes a new state whose Id equals its index in
                // DFAStateNodes.
                currentDFANode = new DFAStateNode(DFAStateNodes.Count, NFANodesFound);
                // NEW, CURRENT NODE INCLUDES STOP NODE, OR NOT
                // SCAN STOP NODES
                foreach (NFAStateNode nfan in currentDFANode.NFAStateNodes)
                {
                    // The state is a stop state if any of its NFA nodes is one. Example: after
                    // reading if, an identifier terminal with Id 2 and the literal LITERAL_6 may
                    // both stop here, and StopTerminal becomes Id 6.
                    if (nfan.StateType == NFAStateNode.StateTypeEnum.Stop)
                    {
                        currentDFANode.State = DFAStateNode.StateType.Stop;
                        // if there is more than one Stop terminal, then the user specified the latter as more priority
                        if (currentDFANode.StopTerminal == null || nfan.Terminal.Id > currentDFANode.StopTerminal.Id)
                        {
                            currentDFANode.StopTerminal = nfan.Terminal;
                        }
                        // Every distinct terminal is kept for DFAMultiStopTable.
                        if (!currentDFANode.StopTerminals.Contains(nfan.Terminal))
                        {
                            currentDFANode.StopTerminals.Add(nfan.Terminal);
                        }
                    }
                }
                // ADD NODE TO DFANODES
                DFAStateNodes.Add(currentDFANode);
                // CONSTRUCT TRANSITIONS BASED ON FOUND CHARACTERS
                List<NFAStateNode> NFANodesSubClosure = new List<NFAStateNode>();
                // The state is added to DFAStateNodes before its transitions are explored, so a
                // cycle leading back to the same closure finds it in FindDFAStateNode and the
                // recursion ends.
                foreach (char c in charactersFound)
                {
                    // Steps on c, and the recursive call then takes the closure of the stepped
                    // nodes; the buffer is cleared so it can be reused for the next character.
                    StepToCharacter(NFANodesFound, c, NFANodesSubClosure);
                    DFAStateNode goToNode = RecursiveConstructDFANodes(NFANodesSubClosure, false, c);
                    currentDFANode.AddTransition(c, goToNode);
                    NFANodesSubClosure.Clear();
                }
            }
            return currentDFANode;
        }

        // finds NFA nodes closure (expanding along edges) and DIRECT characters
        public void FillClosure(List<NFAStateNode> NFANodes, List<NFAStateNode> NFANodesFound, List<char> charactersFound, bool epsilonSeek, char characterSeek)
        {
            // Adds each node once, follows only transitions without a character recursively, and
            // records every distinct character on the other transitions of each node reached. The
            // Contains checks make cycles of such transitions terminate.
            foreach (NFAStateNode node in NFANodes)
            {
                if (!NFANodesFound.Contains(node))
                {
                    NFANodesFound.Add(node);
                    foreach (NFAStateTransition nfast in node.Transitions)
                    {
                        if (nfast.IsEpsilon || !epsilonSeek && nfast.Character == characterSeek)
                        {
                            List<NFAStateNode> possibleNext = new List<NFAStateNode>();
                            possibleNext.Add(nfast.DestinationNode);
                            if (nfast.IsEpsilon)
                            {
                                FillClosure(possibleNext, NFANodesFound, charactersFound, epsilonSeek, characterSeek);
                            }
                        }
                        if (!nfast.IsEpsilon && !charactersFound.Contains(nfast.Character))
                        {
                            charactersFound.Add(nfast.Character);
                        }
                    }
                }
            }
        }

        // STEP TO CHARACTER (finds a new closure from a nodeset set and character step)
        public void StepToCharacter(List<NFAStateNode> NFANodes, char character, List<NFAStateNode> NFACharacterNodes)
        {
            // Collects, without duplicates, the direct targets of transitions on the character;
            // the closure of these targets is taken by the next RecursiveConstructDFANodes call.
            foreach (NFAStateNode node in NFANodes)
            {
                foreach (NFAStateTransition nfast in node.Transitions)
                {
                    if (!nfast.IsEpsilon && nfast.Character == character && !NFACharacterNodes.Contains(nfast.DestinationNode))
                    {
                        NFACharacterNodes.Add(nfast.DestinationNode);
                    }
                }
            }
        }

        public DFAStateNode FindDFAStateNode(List<DFAStateNode> DFANodes, List<NFAStateNode> NFAStateNodes)
        {
            // Set equality: closure lists hold no duplicates, so equal counts plus every node of
            // dfan appearing in the other list mean the same set. The cost grows with the number
            // of states times the square of the closure size.
            foreach (DFAStateNode dfan in DFANodes)
            {
                if (dfan.NFAStateNodes.Count == NFAStateNodes.Count)
                {
                    bool noMatch = true;
                    foreach (NFAStateNode nfan in dfan.NFAStateNodes)
                    {
                        if (NFAStateNodes.IndexOf(nfan) == -1)
                        {
                            noMatch = false;
                        }
                    }
                    if (noMatch)
                    {
                        return dfan;
                    }                    
                }
            }
            return null;
        }

        // *****************************************************************************************************************

        public void ReduceProductions(DynamicParseObject dpo)
        {
            // Marks every node reachable from dpo as used. The Used check also stops the walk at
            // shared or recursive productions, so cycles terminate.
            if (!dpo.Used)
            {
                dpo.Used = true;
                for (int i = 0; i < dpo.ChildNodes.Count; i++)
                {
                    ReduceProductions(dpo.ChildNodes[i]);
                }
            }
        }

        public DynamicParseObject GetOptionalObject(DynamicParseObject dpo)
        {
            // Builds an unnamed OR of the object and a PE_NULL node, meaning the object or
            // nothing.
            DynamicParseObject dpo_1 = AddDynamicObject(null, ParseBaseObject.PE_TYPE.PE_NULL);
            DynamicParseObject dpo_2 = AddDynamicObject(null, ParseBaseObject.PE_TYPE.PE_OR);
            AddSubObject(dpo_2, dpo, dpo_1);
            return dpo_2;
        }

        public DynamicParseObject FindDynamicObjectByName(string name)
        {
            // Matches on Value, which holds the name text, not on Name, which holds the tree
            // label.
            for (int i = 0; i < DynamicParseObjects.Count; i++)
            {
                if (DynamicParseObjects[i].Value == name)
                {
                    return DynamicParseObjects[i];
                }
            }
            return null;
        }

        public DynamicParseObject AddDynamicObject(ParseTree tree, ParseBaseObject.PE_TYPE type)
        {
            // Name takes the tree label and Value the token text; with a null tree both keep their
            // defaults. Every node is appended to DynamicParseObjects, and the pruning step after
            // ReduceProductions later sweeps that list.
            DynamicParseObject dpo = new DynamicParseObject();
            if (tree != null)
            {
                dpo.Name = tree.LabelName;
                dpo.Value = tree.ValueName;
            }
            dpo.Type = type;
            DynamicParseObjects.Add(dpo);
            return dpo;
        }

        public void AddSubObject(DynamicParseObject dpo, params DynamicParseObject[] dpoSubParams)
        {
            foreach (DynamicParseObject param in dpoSubParams)
            {
                dpo.ChildNodes.Add(param);
            }
        }

        //*************************************************************
        //
        // Semantics - LR Table Generator
        //
        //*************************************************************

        public string PrintDotNodes(LRItemSetCollecton itemSets)
        {
            // Builds Graphviz DOT text of the item-set automaton: one box per set, labelled with
            // its main productions, its item text and the dot position of its first item, plus one
            // labelled edge per transition. Node data comes from the LRItemSets field while the
            // count and dot data come from the argument, so pass the same collection.
            string ret = "digraph G {\r\nsize = \"1000,1000\";\r\nordering=out;\r\nnode [shape = box, fontsize = 7];\r\nedge [fontsize = 7];\r\n";
            for (int i = 0; i < itemSets.Count; i++)
            {
                string prods = "";
                for (int j = 0; j < LRItemSets[i].MainProductions.Count; j++)
                {
                    prods += LRItemSets[i].MainProductions[j].Value + " ";
                }
                ret += "I" + LRItemSets[i].Id.ToString() + " [label=\"I" + LRItemSets[i].Id.ToString() + ": (" + prods + ")\\r\\r" + LRItemSets[i].ToString() + "\\r\\rdot:" + itemSets[i].LRItems[0].DotPosition.ToString() + " of " + itemSets[i].LRItems[0].SerializedProduction.Count.ToString() + "\"];\r\n";
            }
            for (int i = 0; i < LRItemSets.Count; i++)
            {
                for (int j = 0; j < LRItemSets[i].Transitions.Count; j++)
                {
                    LRItemSetTransition t=LRItemSets[i].Transitions[j];
                    ret += "I" + LRItemSets[i].Id.ToString() + " -> I" + t.DestinationItemSet.Id.ToString() + " [label=\"" + t.ToString() + "\"];\r\n";
                }
            }
            ret += "}";
            return ret;
        }

        public LRItemSetCollecton GenerateLRItemSets(ToolStripProgressBar progress)
        {
            // Item set 0 is seeded with the start production and given Id 0; the collection then
            // derives the remaining sets and transitions, updating the progress bar as it goes.
            // The result is also kept in the LRItemSets field.
            LRItemSets = new LRItemSetCollecton();
            LRItemSet firstLRItemSet = new LRItemSet();
            firstLRItemSet.MainProductions.Add(MainProduction);
            firstLRItemSet.Id = 0;
            firstLRItemSet.GenerateProductionWithoutAlternatives();
            firstLRItemSet.MakeClosure(true);
            LRItemSets.Add(firstLRItemSet);
            LRItemSets.MakeTransitionsAndItemSets(progress);
            return LRItemSets;
        }

        public void GenerateLRTables(LRItemSetCollecton itemSets)
        {
            // Fills the action and goto table one row per item set: transitions give shifts in
            // terminal columns and gotos in production columns, and completed items then add
            // reduce or accept entries.
            LRTable = new int[itemSets.Count, Terminals.Count + MaxProductions];
            LRReductionProds = new List<int>();
            LRReductionSize = new List<int>();
            LRTableDotPosition=new int[itemSets.Count];
            LRTableDotCount = new int[itemSets.Count];
            for (int i = 0; i < itemSets.Count; i++)
            {
                for (int j = 0; j < Terminals.Count + MaxProductions; j++)
                {
                    LRTable[i, j] = -1;
                }
                // Dot data is taken from each set's first item.
                LRTableDotPosition[i] = itemSets[i].LRItems[0].DotPosition;
                LRTableDotCount[i] = itemSets[i].LRItems[0].SerializedProduction.Count;
            }
            int termEofIndex = FindTerminalByName("Eof").Id;
            for (int i = 0; i < itemSets.Count; i++)
            {
                LRItemSet itemSet = itemSets[i];
                for (int j = 0; j < itemSet.Transitions.Count; j++)
                {
                    LRItemSetTransition transition = itemSet.Transitions[j];
                    // A scan transition is a shift: the cell for the terminal named by the
                    // object's Value holds the target set's Id.
                    if (transition.ParseObject.Type == ParseBaseObject.PE_TYPE.PE_SCAN)
                    {
                        int startNode = transition.DestinationItemSet.Id;
                        string value = transition.ParseObject.Value;
                        Terminal t = FindTerminalByName(value);
                        int nodeByTerm = t.Id;
                        LRTable[i, nodeByTerm] = startNode;
                    }
                    else if (transition.ParseObject.Type == ParseBaseObject.PE_TYPE.PE_PROD)
                    {
                        // A production transition is a goto, stored in column Terminals.Count plus
                        // the production's Id.
                        int startNode = transition.DestinationItemSet.Id;
                        string value = transition.ParseObject.Value;
                        DynamicParseObject dpo = FindDynamicObjectByName(value);
                        int nodeByProd = Terminals.Count + dpo.Id;
                        LRTable[i, nodeByProd] = startNode;
                    }
                }
                // Only the first conflict in each item set is reported.
                bool errorOn = false;
                for (int j = 0; j < itemSet.LRItems.Count; j++)
                {
                    // ****** is it a reduction?
                    LRItem item = itemSet.LRItems[j];
                    // A dot at or past the end marks a completed item. Each one gets a new
                    // reduction number even if the same production was recorded before, so n
                    // indexes LRReductionProds and LRReductionSize alike.
                    if (item.DotPosition >= item.SerializedProduction.Count)
                    {
                        int reduceProdIndex = LRReductionProds.Count;
                        LRReductionProds.Add(item.Production.Id);
                        LRReductionSize.Add(item.SerializedProduction.Count);
                        for (int k = 0; k < item.LookAheads.Count; k++)
                        {
                            Terminal termLa = null;
                            // A null lookahead stands for end of input and is mapped to Eof.
                            if (item.LookAheads[k] == null)
                            {
                                termLa = FindTerminalByName("Eof");
                            }
                            else
                            {
                                termLa = FindTerminalByName(item.LookAheads[k].Value);
                            }
                            int nodeByTerm = termLa.Id;
                            // The start production on Eof accepts: with reduction number 3 the
                            // cell becomes 2000000003. Every other reduction stores 1000000000
                            // plus its number, here 1000000003.
                            if (termLa.Id == termEofIndex && item.Production.Id == 0)
                            {
                                // Writing the same value again is allowed; any other value already
                                // in the cell is a conflict.
                                if (LRTable[i, termEofIndex] == -1 || LRTable[i, termEofIndex] == 2000000000 + reduceProdIndex)
                                {
                                    LRTable[i, termEofIndex] = reduceProdIndex + 2000000000;
                                }
                                else
                                {
                                    if (!errorOn)
                                    {
                                        // An existing value below 1000000000 is a shift: the shift
                                        // is kept and only a warning is added. Otherwise two
                                        // reductions collide and an error is added.
                                        if (LRTable[i, termEofIndex] < 1000000000)
                                        {
                                            AddError("GE2000", "shift/reduce warning (selected shift) in '" + item.Production.Value + "' production", CompilerError.ErrorTypeEnum.Warning);
                                        }
                                        else
                                        {
                                            AddError("GE2000", "reduce/reduce error in '" + item.Production.Value + "' production", CompilerError.ErrorTypeEnum.Error);
                                        }
                                        errorOn = true;
                                    }
                                }
                            }
                            else
                            {
                                if (LRTable[i, nodeByTerm] == -1 || LRTable[i, nodeByTerm] == 1000000000 + reduceProdIndex)
                                {
                                    LRTable[i, nodeByTerm] = reduceProdIndex + 1000000000;
                                }
                                else
                                {
                                    if (!errorOn)
                                    {
                                        // Same conflict rule as above for ordinary lookaheads: a
                                        // shift already in the cell is kept with a warning, and a
                                        // second reduction is an error.
                                        if (LRTable[i, nodeByTerm] < 1000000000)
                                        {
                                            AddError("GE2001", "shift/reduce warning (selected shift) in '" + item.Production.Value + "' production", CompilerError.ErrorTypeEnum.Warning);
                                        }
                                        else
                                        {
                                            AddError("GE2001", "reduce/reduce error in '" + item.Production.Value + "' production", CompilerError.ErrorTypeEnum.Error);
                                        }
                                        errorOn = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public bool ContainsEmpty(List<DynamicParseObject> first)
        {
            // Treats an empty list, or a list holding null, as able to derive nothing; FindFirst
            // adds null to mark that case.
            if (first.Count == 0)
            {
                return true;
            }
            for (int i = 0; i < first.Count; i++)
            {
                if (first[i] == null)
                {
                    return true;
                }
            }
            return false;
        }

        public bool ContainsLookAhead(List<DynamicParseObject> first, DynamicParseObject dpo)
        {
            // Compares by Value, so two scan nodes for the same terminal count as one; null
            // matches only null.
            bool ret = false;
            for (int i = 0; i < first.Count; i++)
            {
                if ((first[i] != null && dpo != null && first[i].Value == dpo.Value) || (first[i] == null && dpo == null))
                {
                    ret = true;
                }
            }
            return ret;
        }

        public List<DynamicParseObject> FindFirst(DynamicParseObject dpo)
        {
            List<DynamicParseObject> list = new List<DynamicParseObject>();
            // A scan node is its own First set.
            if (dpo.Type == ParseBaseObject.PE_TYPE.PE_SCAN)
            {
                list.Add(dpo);
                return list;
            }
            // For a production, a temporary item set is built from it. Null is added when
            // GenerateProductionWithoutAlternatives returns true, and the first symbol of each
            // item is then collected if it is a scan node, without duplicates by Value.
            LRItemSet itemSet = new LRItemSet();
            itemSet.MainProductions.Add(dpo);
            if (itemSet.GenerateProductionWithoutAlternatives())
            {
                list.Add(null);
            }
            itemSet.MakeClosure(false);
            for (int i = 0; i < itemSet.LRItems.Count; i++)
            {
                if (itemSet.LRItems[i].SerializedProduction.Count > 0)
                {
                    DynamicParseObject dpoFound = itemSet.LRItems[i].SerializedProduction[0];
                    if (dpoFound.Type == ParseBaseObject.PE_TYPE.PE_SCAN && !ContainsLookAhead(list, dpoFound))
                    {
                        list.Add(dpoFound);
                    }
                }
            }
            return list;
        }

        public List<DynamicParseObject> FindFollow(DynamicParseObject dpo)
        {
            // Searches every production's items for occurrences of dpo, compared by reference, and
            // collects the terminals that can follow them.
            List<DynamicParseObject> list = new List<DynamicParseObject>();
            for (int i = 0; i < DynamicParseObjects.Count; i++)
            {
                DynamicParseObject dpoTarget = DynamicParseObjects[i];
                if (dpoTarget.Type == ParseBaseObject.PE_TYPE.PE_PROD)
                {
                    LRItemSet itemSet = new LRItemSet();
                    itemSet.MainProductions.Add(dpoTarget);
                    itemSet.GenerateProductionWithoutAlternatives();
                    itemSet.MakeClosure(false);
                    for (int j = 0; j < itemSet.LRItems.Count; j++)
                    {
                        List<DynamicParseObject> itemsPO = itemSet.LRItems[j].SerializedProduction;
                        for (int k = 0; k < itemsPO.Count; k++)
                        {
                            if (itemsPO[k] == dpo)
                            {
                                bool eFound = false;
                                // Walks the symbols after the occurrence. A scan node is added and
                                // ends the walk; any other node adds the non-null entries of its
                                // First set and ends the walk unless that set can be empty.
                                for (int c = k + 1; c < itemsPO.Count; c++)
                                {
                                    DynamicParseObject n_dpo = itemsPO[c];
                                    if (n_dpo.Type == ParseBaseObject.PE_TYPE.PE_SCAN)
                                    {
                                        if (!ContainsLookAhead(list, n_dpo))
                                        {
                                            list.Add(n_dpo);
                                        }
                                        eFound = true;
                                        break;
                                    }
                                    else
                                    {
                                        List<DynamicParseObject> first = FindFirst(n_dpo);
                                        for (int l = 0; l < first.Count; l++)
                                        {
                                            if (first[l] != null)
                                            {
                                                if (!ContainsLookAhead(list, first[l]))
                                                {
                                                    list.Add(first[l]);
                                                }
                                            }
                                        }
                                        if (!ContainsEmpty(first))
                                        {
                                            eFound = true;
                                            break;
                                        }
                                    }
                                }
                                // If the walk reached the end of the item, whatever follows the
                                // enclosing production can also follow dpo.
                                if (!eFound)
                                {
                                    List<DynamicParseObject> follow=null;
                                    // An empty Follow is stored before recursing, so a cycle from
                                    // A through B back to A sees an empty set instead of recursing
                                    // forever. A Follow set already computed is copied rather than
                                    // recomputed.
                                    if (dpoTarget.Follow == null)
                                    {
                                        dpoTarget.Follow = new List<DynamicParseObject>();
                                        follow = FindFollow(dpoTarget);
                                    }
                                    else
                                    {
                                        follow = new List<DynamicParseObject>(dpoTarget.Follow);
                                    }
                                    for (int l = 0; l < follow.Count; l++)
                                    {
                                        if (!ContainsLookAhead(list, follow[l]))
                                        {
                                            list.Add(follow[l]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

    }
}
