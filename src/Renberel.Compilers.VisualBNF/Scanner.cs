/*
 * Tokenizes text with a table-driven DFA taken from a CompilerInput, serving a parser through
 * ScanToken and the Visual Studio colorizer through IScanner. SetSource fixes the text and start
 * offset. Each scan then advances the shared TextOffset past whitespace terminals and leaves the
 * token text, span and any error in public fields.
 */
using System;
using Microsoft.VisualStudio.Package;

#region Scanner

namespace Renberel.Compilers.VisualBNF
{
	/// <summary>
	/// The main public class.
	/// Only ScanToken is "publicly" public since all the others are inside the structure.
	/// </summary>
	public class Scanner : IScanner
	{
		#region Variables
		
		// COMPILER INPUT
		
		public string			Text;
		public int				TextOffset;
		
		public int				StartIndex;
		public int				EndIndex;
		public string			Token;
		
		public bool				Eof;
		
		public int				TerminalEofIndex;
		public int				TerminalWSIndex;
		
		private int[               , ] DFAUnicodeTable;
		private int[               , ] DFATable;
		private int[]				DFAStopTable;
		
		private int[][]				DFAMultiStopTable;
		
		private string[            , ] TerminalSymbols;
		
		// COMPILER OUTPUT
		
		public CompilerError		Error;

		#endregion
		
		#region Constructor
		
		/// <summary>
		/// Public constructor (only used by the VisualBNF framework).
		/// </summary>
		public Scanner(CompilerInput	compilerInput)
		{
			TerminalEofIndex		= compilerInput.TerminalEofIndex;
			TerminalWSIndex			= compilerInput.TerminalWSIndex;
			
			DFAUnicodeTable			= compilerInput.DFAUnicodeTable;
			DFATable				= compilerInput.DFATable;
			DFAStopTable			= compilerInput.DFAStopTable;
			DFAMultiStopTable		= compilerInput.DFAMultiStopTable;
			
			TerminalSymbols			= compilerInput.TerminalSymbols;
			
			Text					= "";
			TextOffset				= 0;
		}
		#endregion
		
		#region ScanToken

		/// <summary>
		/// The main public function.
		/// </summary>
		public int ScanToken()
		{
			Eof = false;
			
			int rValue;
			
			// Rescan while the terminal found is the whitespace one, so whitespace is never
			// returned.
			do
			{
				Token			= "";
				StartIndex		= TextOffset;
			
				int				state = 0;
				int				result = -1;
				int				c;
				
				// Maximal munch: characters are consumed until a transition gives -1. Result keeps
				// the last state reached, and TextOffset stops on the failing character.
				do
				{
					// Past the end of the text the DFA is fed character 0, so the tables see end
					// of input as that character.
					if (TextOffset >= Text.Length)
					{
						c			= 0;
					}
					else
					{
						c			= Text[TextOffset];
					}
					
					Token			= Token + (char)c;
					
					// Characters below 256 index DFATable directly. Others pass through
					// DFAUnicodeTable by high byte, then DFATable by low byte, e.g. U+0416 uses
					// column 4, then column 0x16.
					if ((c >> 8) == 0)
					{
						state		= DFATable[state, c];
					}
					else
					{
						state		= DFAUnicodeTable[state, c >> 8];
						if (state != -1)
						{
							state	= DFATable[state, c & 255];
						}
					}

					if (state != -1)
					{
						result		= state;
						TextOffset++;
					}
				}
				while (state != -1);
				
				if (result == -1)
				{
					Token			= Token.Substring(0, Token.Length);
				}
				else
				{
					// Drop the character that stopped the DFA. With an identifier DFA, 'ab+' gives
					// Token 'ab' with TextOffset on '+'.
					Token			= Token.Substring(0, Token.Length - 1);
				}
				
				// Only a stop state maps to a terminal; ending in any other state, or failing on
				// the first character, gives -1.
				if (result == -1 || DFAStopTable[result] == -1)
				{
					rValue			= -1;
				}
				else
				{
					EndIndex		= TextOffset;
					rValue			= DFAStopTable[result];
				}
				
				if (rValue == -1)
				{
					// Skip a character nothing accepted so the next call makes progress.
					if (result == -1)
					{
						TextOffset ++;
					}

					EndIndex		= TextOffset;
					
					Error			= new CompilerError();
					Error.ErrorId	= "SC0001";
					Error.ErrorText	= "Invalid character '" + Token + "'";
					Error.StartIndex	= StartIndex;
					Error.EndIndex	= EndIndex;
				}
			}
			while (rValue == TerminalWSIndex);
					
			if (rValue == TerminalEofIndex)
			{
				Eof	= true;
			}
					
			return rValue;
		}
		
		/// <summary>
		/// Another public function (only used by the VisualBNF framework).
		/// </summary>
		bool IScanner.ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
		{
			int rValue;
			
			do
			{
				Token			= "";
				StartIndex		= TextOffset;
			
				int				state2 = 0;
				int				result = -1;
				int				c;
				
				if (TextOffset >= Text.Length)
				{
					return false;
				}
				
				do
				{
					// At the end of the text a space is appended before leaving the loop, so the
					// trim below removes the space rather than the token's last character.
					if (TextOffset >= Text.Length)
					{
						Token	+= " ";
						break;
					}
					
					c				= Text[TextOffset];
					
					Token			= Token + (char)c;
					
					if ((c >> 8) == 0)
					{
						state2		= DFATable[state2, c];
					}
					else
					{
						state2		= DFAUnicodeTable[state2, c >> 8];
						if (state2 != -1)
						{
							state2	= DFATable[state2, c & 255];
						}
					}

					if (state2 != -1)
					{
						result		= state2;
						TextOffset++;
					}
				}
				while (state2 != -1);
				
				if (result == -1)
				{
					Token			= Token.Substring(0, Token.Length);
				}
				else
				{
					Token			= Token.Substring(0, Token.Length - 1);
				}
				
				if (result == -1 || DFAStopTable[result] == -1)
				{
					rValue			= -1;
				}
				else
				{
					// End index here is the token's last character, one less than in ScanToken.
					EndIndex		= TextOffset - 1;
					rValue			= DFAStopTable[result];
				}
				
				if (rValue == -1)
				{
					if (result == -1)
					{
						TextOffset ++;
					}

					EndIndex		= TextOffset - 1;

					// An invalid token starting with a quote is still colored as a string.
					if (Token.Length > 0 && Token[0] == '\"')
					{
						tokenInfo.Color = TokenColor.String;
					}
					else			
					{
						tokenInfo.Color = TokenColor.Text;
					}
					
					tokenInfo.EndIndex			= EndIndex;
					tokenInfo.StartIndex		= StartIndex;
					tokenInfo.Token				= rValue;
					tokenInfo.Trigger			= TokenTriggers.None;
					tokenInfo.Type				= TokenType.Unknown;
							
					return true;
				}
			}
			while (rValue == TerminalWSIndex);
			
			tokenInfo.EndIndex			= EndIndex;
			tokenInfo.StartIndex		= StartIndex;
			tokenInfo.Token				= rValue;

			// IDENTIFIER tokens are colored as keywords and trigger member selection; QUOTEDSTRING
			// tokens are colored as strings.
			if (TerminalSymbols[rValue, 0] == "IDENTIFIER")
			{
				tokenInfo.Trigger			= TokenTriggers.MemberSelect;
				tokenInfo.Color				= TokenColor.Keyword;
				tokenInfo.Type				= TokenType.Identifier;
			}
			else if (TerminalSymbols[rValue, 0] == "QUOTEDSTRING")
			{
				tokenInfo.Trigger			= TokenTriggers.None;
				tokenInfo.Color				= TokenColor.String;
				tokenInfo.Type				= TokenType.String;
			}
			else
			{
				tokenInfo.Trigger			= TokenTriggers.None;
				tokenInfo.Color				= TokenColor.Text;
				tokenInfo.Type				= TokenType.Text;
			}

			// Parentheses request brace matching, overriding the trigger set above.
			if (Token == "(" || Token == ")")
			{
				tokenInfo.Trigger			= TokenTriggers.MatchBraces;
			}
					
			return true;
		}
		
		/// <summary>
		/// Another public function (only used by the VisualBNF framework).
		/// </summary>
		void IScanner.SetSource(String source, int offset)
		{
			Text		= source;
			TextOffset	= offset;
		}		
		#endregion
	}
}
#endregion
