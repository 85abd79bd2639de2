using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AVRCH341A.Tests
{
	/// <summary>
	/// Starts the main window on the stand-in adapter with the given settings and closes it after.
	/// </summary>
	public class Harness : IDisposable
	{
		public ProgrammerForm Form;

		public Harness(string szTarget = "avr", string szVersion = "30", string szPlug = null)
		{
			Environment.SetEnvironmentVariable("CH341_STUB_TARGET", szTarget);
			Environment.SetEnvironmentVariable("CH341_STUB_VERSION", szVersion);
			Environment.SetEnvironmentVariable("CH341_STUB_PLUG", szPlug);
			Form = new ProgrammerForm();
			Form.Show();
			Application.DoEvents();
		}

		public string Log { get { return Form.rtLog.Text; } }

		public string Status { get { return Form.tsslStatus.Text; } }

		public void Click(string szItem)
		{
			Find(Form.msMain.Items, szItem).PerformClick();
		}

		public static ToolStripMenuItem Find(ToolStripItemCollection Items, string szItem)
		{
			foreach (ToolStripItem Item in Items)
			{
				ToolStripMenuItem mi = Item as ToolStripMenuItem;
				if (mi == null) continue;
				if (mi.Name == szItem) return mi;
				ToolStripMenuItem miFound = Find(mi.DropDownItems, szItem);
				if (miFound != null) return miFound;
			}
			return null;
		}

		/// <summary>
		/// Pumps the window's messages until the condition holds or three seconds pass.
		/// </summary>
		public bool WaitFor(Func<bool> bCondition)
		{
			DateTime dtEnd = DateTime.Now.AddSeconds(3);
			while (!bCondition() && DateTime.Now < dtEnd)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return bCondition();
		}

		/// <summary>
		/// Test data: iLength bytes that differ for each seed.
		/// </summary>
		public static List<byte> Pattern(int iLength, int iSeed)
		{
			return Enumerable.Range(0, iLength).Select(i => (byte)(i * 7 + iSeed)).ToList();
		}

		public static string TempFile(string szName)
		{
			return Path.Combine(Path.GetTempPath(), "avrch341a-" + Guid.NewGuid().ToString("N") + "-" + szName);
		}

		public void Dispose()
		{
			Form.Close();
			Form.Dispose();
			Environment.SetEnvironmentVariable("CH341_STUB_PLUG", null);
		}
	}
}
