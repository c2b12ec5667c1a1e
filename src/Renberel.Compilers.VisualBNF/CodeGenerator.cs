using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

namespace Renberel.Compilers.VisualBNF
{
    public class CodeGenerator
    {
        CompilerInput ci;
        FileStream fs;
        string namespaceName;

        public CodeGenerator(string namespaceName, CompilerInput ci, FileStream fs)
        {
            this.namespaceName = namespaceName;
            this.ci = ci;
            this.fs = fs;
        }

        public string EscapeString(string s)
        {
            string o = "";
            for (int i = 0; i < s.Length; ++i)
            {
                if (s[i] == '\\')
                {
                    o += "\\\\";
                }
                else if (s[i] == '"')
                {
                    o += "\\\"";
                }
                else if (s[i] == '\0')
                {
                    o += "\\0";
                }
                else if (s[i] == '\r')
                {
                    o += "\\r";
                }
                else if (s[i] == '\t')
                {
                    o += "\\t";
                }
                else if (s[i] == '\n')
                {
                    o += "\\n";
                }
                else if (s[i] == '\v')
                {
                    o += "\\v";
                }
                else if (s[i] == '\f')
                {
                    o += "\\f";
                }
                else if (s[i] < 256 && (Char.IsLetterOrDigit(s[i]) || Char.IsPunctuation(s[i]) || Char.IsSeparator(s[i]) || Char.IsSymbol(s[i])))
                {
                    o += s[i];
                }
                else
                {
                    o += "\\x" + ((int)s[i]).ToString("x4");
                }
            }
            return o;
        }

        public ArrayList Generate()
        {
            ArrayList al = new ArrayList();

            al.Add("using System.Reflection;");
            al.Add("");
            al.Add("/***************************************************************************\\");
            al.Add("*");
            al.Add("* Copyright (c) 2007, Jane Doe, Renberel Corp.  All Rights Reserved.");
            al.Add("*");
            al.Add("\\***************************************************************************/");
            al.Add("");
            al.Add("// DO NOT EDIT!!! MACHINE GENERATED CODE BY VISUAL BNF");
            al.Add("");
            al.Add("[assembly: AssemblyTitle(\"ParseTable\")]");
            al.Add("[assembly: AssemblyDescription(\"\")]");
            al.Add("[assembly: AssemblyConfiguration(\"\")]");
            al.Add("[assembly: AssemblyCompany(\"Renberel\")]");
            al.Add("[assembly: AssemblyProduct(\"ParseTable\")]");
            al.Add("[assembly: AssemblyCopyright(\"Copyright © Renberel 2007\")]");
            al.Add("[assembly: AssemblyTrademark(\"\")]");
            al.Add("[assembly: AssemblyCulture(\"\")]");
            al.Add("[assembly: AssemblyVersion(\"1.0.0.0\")]");
            al.Add("[assembly: AssemblyFileVersion(\"1.0.0.0\")]");
            al.Add("");
            if (!((namespaceName[0] >= 'a' && namespaceName[0] <= 'z') || (namespaceName[0] >= 'A' && namespaceName[0] <= 'Z')))
            {
                namespaceName = namespaceName.Remove(0, 1);
                namespaceName = namespaceName.Insert(0, "_");
            }
            for (int i = 0; i < namespaceName.Length; i++)
            {
                if (!(((namespaceName[i] >= 'a' && namespaceName[i] <= 'z') || (namespaceName[i] >= 'A' && namespaceName[i] <= 'Z')) || (namespaceName[i] >= '0' && namespaceName[i] <= '9')))
                {
                    namespaceName = namespaceName.Remove(i, 1);
                    namespaceName = namespaceName.Insert(i, "_");
                }
            }
            al.Add("namespace Renberel.Compilers.VisualBNF.ParseTables." + namespaceName);
            al.Add("{");
            al.Add("public class CompilerInternals");
            al.Add("{");

            //generate output.TerminalSymbols
            al.Add("public string[,] TerminalSymbols = new string[" + ci.TerminalSymbols.GetLength(0) + ", 2]{");
            for (int i = 0; i < ci.TerminalSymbols.GetLength(0); i++)
            {
                string a = "{\"" + ci.TerminalSymbols[i, 0] + "\", \"" + EscapeString(ci.TerminalSymbols[i, 1]) + "\"}";
                if (i < ci.TerminalSymbols.GetLength(0) - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");
            al.Add("public int TerminalEofIndex = " + ci.TerminalEofIndex + ";");
            al.Add("public int TerminalWSIndex = " + ci.TerminalWSIndex + ";");

            //generate output.DFAUnicodeTable
            al.Add("public int[,] DFAUnicodeTable = new int[" + ci.DFAUnicodeTable.GetLength(0) + ", 256]{");
            for (int i = 0; i < ci.DFAUnicodeTable.GetLength(0); i++)
            {
                al.Add("// state " + i);
                string a = "";
                al.Add("{");
                for (int j = 0; j < 256; j++)
                {
                    a += ci.DFAUnicodeTable[i, j];
                    if (j < 255)
                    {
                        a += ",";
                    }
                    if (j % 16 == 15)
                    {
                        al.Add(a);
                        a = "";
                    }
                }
                if (i < ci.DFAUnicodeTable.GetLength(0) - 1)
                {
                    al.Add("},");
                }
                else
                {
                    al.Add("}");
                }
            }
            al.Add("};");

            //generate output.DFATable
            al.Add("public int[,] DFATable = new int[" + ci.DFATable.GetLength(0) + ", 256]{");
            for (int i = 0; i < ci.DFATable.GetLength(0); i++)
            {
                al.Add("// state " + i);
                string a = "";
                al.Add("{");
                for (int j = 0; j < 256; j++)
                {
                    a += ci.DFATable[i, j];
                    if (j < 255)
                    {
                        a += ",";
                    }
                    if (j % 16 == 15)
                    {
                        al.Add(a);
                        a = "";
                    }
                }
                if (i >= ci.DFAUnicodeTable.GetLength(0))
                {
                    al.Add("// unicode relative lookup " + i);
                }
                if (i < ci.DFATable.GetLength(0) - 1)
                {
                    al.Add("},");
                }
                else
                {
                    al.Add("}");
                }
            }
            al.Add("};");

            //generate output.DFAStopTable
            al.Add("public int[] DFAStopTable = new int[" + ci.DFAStopTable.GetLength(0) + "]{");
            for (int i = 0; i < ci.DFAStopTable.GetLength(0); i++)
            {
                string a = ci.DFAStopTable[i].ToString();
                if (i < ci.DFAStopTable.GetLength(0) - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");

            //generate output.DFAMultiStopTable
            al.Add("public int[][] DFAMultiStopTable = new int[" + ci.DFAMultiStopTable.GetLength(0) + "][]{");
            for (int i = 0; i < ci.DFAMultiStopTable.GetLength(0); i++)
            {
                string a = "new int[" + ci.DFAMultiStopTable[i].GetLength(0) + "]{";
                for (int j = 0; j < ci.DFAMultiStopTable[i].GetLength(0); j++)
                {
                    a += ci.DFAMultiStopTable[i][j];
                    if (j < ci.DFAMultiStopTable[i].GetLength(0) - 1)
                    {
                        a += ",";
                    }
                }
                if (i < ci.DFAMultiStopTable.GetLength(0) - 1)
                {
                    a += "},";
                }
                else
                {
                    a += "}";
                }
                al.Add(a);
            }
            al.Add("};");


            //generate output.ProductionSymbols
            al.Add("public string[] ProductionSymbols = new string[" + ci.ProductionSymbols.Length + "]{");
            for (int i = 0; i < ci.ProductionSymbols.Length; i++)
            {
                string a = "\"" + ci.ProductionSymbols[i] + "\"";
                if (i < ci.ProductionSymbols.Length - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");

            //output.ReductionProds
            al.Add("public int[] ReductionProds = new int[" + ci.ReductionProds.Length + "]{");
            for (int i = 0; i < ci.ReductionProds.Length; i++)
            {
                string a = ci.ReductionProds[i].ToString();
                if (i < ci.ReductionProds.Length - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");

            //output.ReductionSize
            al.Add("public int[] ReductionSize = new int[" + ci.ReductionSize.Length + "]{");
            for (int i = 0; i < ci.ReductionSize.Length; i++)
            {
                string a = ci.ReductionSize[i].ToString();
                if (i < ci.ReductionSize.Length - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");

            //output.LRTableDotPosition
            al.Add("public int[] LRTableDotPosition = new int[" + ci.LRTable.GetLength(0) + "]{");
            for (int i = 0; i < ci.LRTable.GetLength(0); i++)
            {
                string a = ci.LRTableDotPosition[i].ToString();
                if (i < ci.LRTable.GetLength(0) - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");

            //output.LRTableDotCount
            al.Add("public int[] LRTableDotCount = new int[" + ci.LRTable.GetLength(0) + "]{");
            for (int i = 0; i < ci.LRTable.GetLength(0); i++)
            {
                string a = ci.LRTableDotCount[i].ToString();
                if (i < ci.LRTable.GetLength(0) - 1)
                {
                    a += ",";
                }
                al.Add(a);
            }
            al.Add("};");

            //output.LRTable
            al.Add("public int[,] LRTable = new int[" + ci.LRTable.GetLength(0) + "," + ci.LRTable.GetLength(1) + "]{");
            for (int i = 0; i < ci.LRTable.GetLength(0); i++)
            {
                al.Add("// state " + i);
                string a = "";
                al.Add("{");
                for (int j = 0; j < ci.LRTable.GetLength(1); j++)
                {
                    a += ci.LRTable[i, j];
                    if (j < ci.LRTable.GetLength(1) - 1)
                    {
                        a += ",";
                    }
                }
                al.Add(a);
                if (i < ci.LRTable.GetLength(0) - 1)
                {
                    al.Add("},");
                }
                else
                {
                    al.Add("}");
                }
            }
            al.Add("};");
            al.Add("}");
            al.Add("}");
            return al;
        }
    }
}
