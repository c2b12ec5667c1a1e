/*
 * Node types of a parse expression tree. Every node holds its children in an untyped ArrayList,
 * the begin and end positions of its token, and a PE_TYPE tag that its constructor sets, so
 * callers can switch on Type instead of testing the runtime class. Scan nodes add a literal and
 * production nodes a production name, while the null, or and and nodes carry only their tag.
 */
using System;
using System.Collections;

namespace Renberel.Compilers.VisualBNF
{
    public abstract class ParseBaseObject
    {
        public ArrayList ChildNodes = new ArrayList();
        public enum PE_TYPE { PE_OR, PE_AND, PE_SCAN, PE_NULL, PE_PROD };
        public PE_TYPE Type;

        public long TokenBegin;
        public long TokenEnd;
    }
    public class ParseScanObject : ParseBaseObject
    {
        public ParseScanObject(string literal)
        {
            Literal = literal;
            Type = PE_TYPE.PE_SCAN;
        }
        public string Literal;
    }
    public class ParseNullObject : ParseBaseObject
    {
        public ParseNullObject()
        {
            Type = PE_TYPE.PE_NULL;
        }
    }
    public class ParseOrObject : ParseBaseObject
    {
        public ParseOrObject()
        {
            Type = PE_TYPE.PE_OR;
        }
    }
    public class ParseAndObject : ParseBaseObject
    {
        public ParseAndObject()
        {
            Type = PE_TYPE.PE_AND;
        }
    }
    public class ParseProdObject : ParseBaseObject
    {
        public ParseProdObject(string production)
        {
            Production = production;
            Type = PE_TYPE.PE_PROD;
        }
        public string Production;
    }
}
