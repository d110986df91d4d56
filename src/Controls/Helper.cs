using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.IO;

namespace Alreno.Controls
{
	/// <summary>
	/// Helper methods and properties to be used by all user controls
	/// </summary>
	internal class Helper
	{
		/// <summary>
		/// Empty means not yet resolved. ExecutingAssembly fills this on first use and then reuses
		/// the cached value.
		/// </summary>
		private static string programPath = string.Empty;
		public static string action = string.Empty;
		/// <summary>
		/// Adds a header to the user control
		/// </summary>
		/// <param name="headerText"></param>
		/// <returns></returns>
		public static Label AddHeader(string headerText)
		{
			// Every call builds a new Font, and the caller owns the returned label.
			Font font = new Font("Tahoma", 10, FontStyle.Bold);
			Label lblHeader = new Label();
			lblHeader.Text = headerText;
			lblHeader.Font = font;
			lblHeader.Name = "lblHeader";
			lblHeader.Location = new Point(0, 0);
			lblHeader.Height = 20;
			// Docked labels ignore Location, so the header always spans the top edge whatever the
			// layout.
			lblHeader.Dock = DockStyle.Top;
			lblHeader.BackColor = Color.AliceBlue;
			return lblHeader;
		}

		/// <summary>
		/// Adds a footer to the user control
		/// </summary>
		/// <param name="footerText"></param>
		/// <returns></returns>
		public static Label AddFooter(string footerText)
		{
			Font font = new Font("Tahoma", 8, FontStyle.Regular);
			Label lblFooter = new Label();
			lblFooter.Text = footerText;
			lblFooter.Font = font;
			lblFooter.Name = "lblFooter";
			lblFooter.Location = new Point(0, 0);
			lblFooter.Height = 18;
			lblFooter.Dock = DockStyle.Bottom;
			lblFooter.BackColor = Color.AliceBlue;
			return lblFooter;
		}

		/// <summary>
		/// Adds a label at the specified location
		/// </summary>
		/// <param name="lblText"></param>
		/// <param name="location"></param>
		/// <returns></returns>
		public static Label AddLabel(string lblText, Point location)
		{
			Font lblTextFont = new Font("Tahoma", 8, FontStyle.Regular);
			Label lblLabel = new Label();
			lblLabel.Text = lblText;
			lblLabel.Location = location;
			lblLabel.Font = lblTextFont;
			lblLabel.Name = "lblLabel";
			lblLabel.Visible = true;
			return lblLabel;
		}

		/// <summary>
		/// Default font to be used
		/// </summary>
		public static Font DefaultFont
		{
			get
			{
				// A new Font is returned on every get, so callers should dispose of what they
				// take.
				return new Font("Tahoma", 10, FontStyle.Bold);
			}
		}

		/// <summary>
		/// Default brush to be used
		/// </summary>
		public static Brush DefaultBrush
		{
			get
			{
				// A new brush is returned on every get and the caller is responsible for disposing
				// of it.
				return new SolidBrush(Color.Black);
			}
		}

		/// <summary>
		/// Get path where the Application starts Executing from.
		/// </summary>
		/// <returns></returns>
		public static string ExecutingAssembly()
		{
			if (programPath.Equals(string.Empty))
			{
				// The full path of the first module gives the folder the program runs from. Its
				// directory part is cached.
				string filePath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
				programPath = Path.GetDirectoryName(filePath);
			}
			return programPath;
		}
	}
}
