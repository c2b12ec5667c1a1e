/*
 * Holds one parser diagnostic, made up of a severity, its text, an id and a source span, which
 * ToString joins into a single readable line.
 */
namespace Renberel.Compilers.VisualBNF
{
	/// <summary>
	/// Row and Column stay at -1 until LRParser.CalculateColumnsAndRowsInErrorList fills them in.
	/// </summary>
	public class CompilerError
	{
		public enum ErrorTypeEnum
		{
			Information,
			Warning,
			Error,
			Fatal
		}
		public ErrorTypeEnum ErrorType;
		
		public string ErrorText;
		public string ErrorId;
		/// <summary>
		/// StartIndex -1 marks an end-of-input error, and the row and column pass then moves its
		/// span one past the text.
		/// </summary>
		public int StartIndex = -1;
		public int EndIndex = -1;
		public int Column = -1;
		public int Row = -1;
		
		public CompilerError()
		{
			ErrorType = ErrorTypeEnum.Error;
		}
		
		public override string ToString()
		{
			return ErrorType + ": " + ErrorText + " (Error Id: " + ErrorId + ") at row " + Row.ToString() + ", column " + Column.ToString();
		}
	}
}
