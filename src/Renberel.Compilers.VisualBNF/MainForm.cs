using System;
using System.Windows.Forms;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// The compiler's form. InteropCompiler uses its progress bar and ClearComments; it is never
    /// shown by this library.
    /// </summary>
    public class MainForm : Form
    {
        public ToolStripProgressBar toolStripProgressBar1;

        public MainForm()
        {
            StatusStrip statusStrip = new StatusStrip();
            toolStripProgressBar1 = new ToolStripProgressBar();
            statusStrip.Items.Add(toolStripProgressBar1);
            Controls.Add(statusStrip);
        }

        /// <summary>
        /// Turns each comment, // to the end of its line and /* ... */, into spaces. Line breaks
        /// stay, so every other character keeps its index. A quoted string, which ends at its
        /// closing quote or its line, holds no comment; an unterminated /* clears the rest.
        /// </summary>
        public string ClearComments(string source)
        {
            char[] text = source.ToCharArray();
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '"')
                {
                    i++;
                    while (i < text.Length && text[i] != '"' && text[i] != '\r' && text[i] != '\n')
                    {
                        if (text[i] == '\\')
                        {
                            i++;
                        }
                        i++;
                    }
                    i++;
                }
                else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\r' && text[i] != '\n')
                    {
                        text[i++] = ' ';
                    }
                }
                else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    text[i++] = ' ';
                    text[i++] = ' ';
                    while (i < text.Length && !(text[i] == '*' && i + 1 < text.Length && text[i + 1] == '/'))
                    {
                        if (text[i] != '\r' && text[i] != '\n')
                        {
                            text[i] = ' ';
                        }
                        i++;
                    }
                    if (i < text.Length)
                    {
                        text[i++] = ' ';
                        text[i++] = ' ';
                    }
                }
                else
                {
                    i++;
                }
            }
            return new string(text);
        }
    }
}
