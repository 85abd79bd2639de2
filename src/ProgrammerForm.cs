using System;
using System.Drawing;
using System.Windows.Forms;

namespace AVRCH341A
{
	/// <summary>
	/// Main window: log box, status line and the menus that run the chip actions on the adapter.
	/// </summary>
	public class ProgrammerForm : Form
	{
		internal CH341Interface ch341Device;
		internal RichTextBox rtLog;
		internal MenuStrip msMain;
		internal StatusStrip ssStatus;
		internal ToolStripStatusLabel tsslStatus;

		public ProgrammerForm()
		{
			InitializeComponent();
			// Registers the plug/unplug notice; the adapter itself is opened on Load.
			ch341Device = new CH341Interface(this);
			ch341Device.AssignTextbox(rtLog);
		}

		void InitializeComponent()
		{
			Text = "AVR CH341A Programmer";
			ClientSize = new Size(760, 520);

			rtLog = new RichTextBox();
			rtLog.Name = "rtLog";
			rtLog.Dock = DockStyle.Fill;
			rtLog.ReadOnly = true;

			msMain = new MenuStrip();
			msMain.Name = "msMain";
			ToolStripMenuItem miChip = AddMenu(msMain.Items, "miChip", "&Chip", null);
			AddMenu(miChip.DropDownItems, "miChipReadSignature", "Read &signature", delegate { ReadSignature(); });

			tsslStatus = new ToolStripStatusLabel();
			tsslStatus.Text = "Not connected";
			ssStatus = new StatusStrip();
			ssStatus.Items.Add(tsslStatus);

			Controls.Add(rtLog);
			Controls.Add(ssStatus);
			Controls.Add(msMain);
			MainMenuStrip = msMain;
		}

		/// <summary>
		/// Adds a named menu item; a null handler makes a menu that only holds items.
		/// </summary>
		ToolStripMenuItem AddMenu(ToolStripItemCollection Items, string szName, string szText, EventHandler Handler)
		{
			ToolStripMenuItem mi = new ToolStripMenuItem(szText);
			mi.Name = szName;
			if (Handler != null) mi.Click += Handler;
			Items.Add(mi);
			return mi;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Opens an adapter that was plugged in before the program started.
			StaticObject.NotifyRoutine(CH341Interface.CH341_DEVICE_ARRIVAL);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			ch341Device.Dispose();
			base.OnFormClosed(e);
		}

		void Log(string szText)
		{
			rtLog.AppendText(szText + "\n");
		}

		/// <summary>
		/// Enters programming mode and logs the three signature bytes.
		/// </summary>
		void ReadSignature()
		{
			int iStabDelay = 0;
			byte[] bID = ch341Device.ReadMCUID(ch341Device.IsSPIHISpeedSupport, iStabDelay);

			if (bID != null)
				Log(String.Format("Signature: {0:X2} {1:X2} {2:X2}", bID[0], bID[1], bID[2]));
			else if (!ch341Device.IsDeviceOppened)
				Log("No adapter connected.");
			else
				Log("No chip answered.");
			ch341Device.SpiMCUFree(iStabDelay);
		}

		/// <summary>
		/// Shows the adapter's state; called by StaticObject on every notice, also from the
		/// driver's own thread.
		/// </summary>
		public void UpdateStatus()
		{
			if (IsDisposed) return;
			if (InvokeRequired) { BeginInvoke(new MethodInvoker(UpdateStatus)); return; }

			if (ch341Device != null && ch341Device.IsDeviceOppened)
				tsslStatus.Text = String.Format("Connected, chip version 0x{0:X2}, {1} SPI", ch341Device.uiChipVersion, ch341Device.IsSPIHISpeedSupport ? "hardware" : "bit-banged");
			else
				tsslStatus.Text = "Not connected";
		}
	}
}
