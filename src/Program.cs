using System;
using System.Windows.Forms;

namespace AVRCH341A
{
	static class Program
	{
		/// <summary>
		/// Starts the main window.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new ProgrammerForm());
		}
	}
}
