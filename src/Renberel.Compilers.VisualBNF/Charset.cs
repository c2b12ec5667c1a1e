using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// A named character set. Its operations are applied in order to give CalculatedChars.
    /// </summary>
    public class Charset
    {
        public string Name;
        public List<CharsetOperation> CharsetOperations = new List<CharsetOperation>();
        public List<char> CalculatedChars = new List<char>();
    }

    /// <summary>
    /// Adds or subtracts either a list of characters or another charset.
    /// </summary>
    public class CharsetOperation
    {
        public enum OperationTypeEnum
        {
            Add,
            Subtract
        }
        public enum ObjectTypeEnum
        {
            Chars,
            Charset
        }
        public OperationTypeEnum OperationType;
        public ObjectTypeEnum ObjectType;
        public List<char> Chars;
        public Charset Charset;

        public CharsetOperation(List<char> chars, OperationTypeEnum operationType)
        {
            this.Chars = chars;
            this.OperationType = operationType;
            this.ObjectType = ObjectTypeEnum.Chars;
        }

        public CharsetOperation(Charset charset, OperationTypeEnum operationType)
        {
            this.Charset = charset;
            this.OperationType = operationType;
            this.ObjectType = ObjectTypeEnum.Charset;
        }
    }
}
