/*
 * Shows a dialog with OK and Cancel that tells the user when a trial license expires. Nodes must
 * be set before Expired is read or the form loads, since both read its Expires node. The date is
 * parsed with an invariant DateTimeFormatInfo, so "01/01/2000" means month, day, year on every
 * machine.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SybeLor.Licensing
{
	/// <summary>
	/// The dialog GetLicense shows for a trial license, one with an Expires node.
	/// </summary>
	public class TrialForm : Form
	{
		public LicenseNodeCollection Nodes;
		public EnterpriseLicenseProvider EnterpriseLicenseProvider;

		private Label label;

		public TrialForm()
		{
			Text = "Trial License";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(360, 110);

			label = new Label();
			label.Location = new Point(12, 12);
			label.Size = new Size(336, 50);
			Controls.Add(label);

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Location = new Point(192, 72);
			Controls.Add(ok);

			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.Location = new Point(273, 72);
			Controls.Add(cancel);

			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// The Expires date, parsed as GetLicense parses it.
		/// </summary>
		private DateTime Expires
		{
			get
			{
				// An unparsable value makes DateTime.Parse throw a FormatException.
				return DateTime.Parse(Nodes.FindNode("Expires").Value, new DateTimeFormatInfo());
			}
		}

		public bool Expired
		{
			get
			{
				// Compares against local DateTime.Now; a date with no time means midnight at the
				// start of that day, so "01/01/2999" is not yet expired.
				return Expires < DateTime.Now;
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			// The text is chosen before base.OnLoad raises the Load event, so handlers see the
			// final message.
			if (Expired)
				label.Text = "This trial license expired on " + Expires.ToLongDateString() + ".";
			else
				label.Text = "This license is a trial. It expires on " + Expires.ToLongDateString() + ".";
			base.OnLoad(e);
		}
	}
}
