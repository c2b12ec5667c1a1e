/*
 * Builds a borderless 360 by 120 window, centred on the screen, that holds a single large label
 * with the product title.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// The borderless window InteropCompiler shows while it starts.
    /// </summary>
    public class Splash : Form
    {
        public Splash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(360, 120);
            Label label = new Label();
            label.Text = "Visual BNF";
            label.Font = new Font(FontFamily.GenericSansSerif, 20);
            label.TextAlign = ContentAlignment.MiddleCenter;
            // Fill docking together with MiddleCenter alignment keeps the text centred in the
            // whole window.
            label.Dock = DockStyle.Fill;
            Controls.Add(label);
        }
    }
}
