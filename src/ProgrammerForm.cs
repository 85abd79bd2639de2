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

			tsslStatus = new ToolStripStatusLabel();
			tsslStatus.Text = "Not connected";
			ssStatus = new StatusStrip();
			ssStatus.Items.Add(tsslStatus);

			Controls.Add(rtLog);
			Controls.Add(ssStatus);
			Controls.Add(msMain);
			MainMenuStrip = msMain;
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
