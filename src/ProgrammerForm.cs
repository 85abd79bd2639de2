using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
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
		internal ComboBox cbPart;
		// Parts in the picker, in its order, and the one every chip action uses
		internal List<AVRDevice> lsParts = new List<AVRDevice>();
		internal AVRDevice avrDevice;

		public ProgrammerForm()
		{
			InitializeComponent();
			// Registers the plug/unplug notice; the adapter itself is opened on Load.
			ch341Device = new CH341Interface(this);
			ch341Device.AssignTextbox(rtLog);
			LoadBuiltInParts();
		}

		void InitializeComponent()
		{
			Text = "AVR CH341A Programmer";
			ClientSize = new Size(760, 520);

			rtLog = new RichTextBox();
			rtLog.Name = "rtLog";
			rtLog.Dock = DockStyle.Fill;
			rtLog.ReadOnly = true;

			cbPart = new ComboBox();
			cbPart.Name = "cbPart";
			cbPart.DropDownStyle = ComboBoxStyle.DropDownList;
			cbPart.Dock = DockStyle.Top;
			cbPart.SelectedIndexChanged += delegate { if (cbPart.SelectedIndex >= 0) SetPart(lsParts[cbPart.SelectedIndex]); };

			msMain = new MenuStrip();
			msMain.Name = "msMain";
			ToolStripMenuItem miPart = AddMenu(msMain.Items, "miPart", "&Part", null);
			AddMenu(miPart.DropDownItems, "miPartOpen", "&Open...", delegate { OpenPartDialog(); });
			AddMenu(miPart.DropDownItems, "miPartSaveAs", "Save &as...", delegate { SavePartDialog(); });
			ToolStripMenuItem miChip = AddMenu(msMain.Items, "miChip", "&Chip", null);
			AddMenu(miChip.DropDownItems, "miChipReadSignature", "Read &signature", delegate { ReadSignature(); });

			tsslStatus = new ToolStripStatusLabel();
			tsslStatus.Text = "Not connected";
			ssStatus = new StatusStrip();
			ssStatus.Items.Add(tsslStatus);

			Controls.Add(rtLog);
			Controls.Add(cbPart);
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

		/// <summary>
		/// Fills the picker with the part descriptions embedded under Devices and selects the first.
		/// </summary>
		void LoadBuiltInParts()
		{
			foreach (string szResource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
			{
				if (szResource.StartsWith("AVRCH341A.Devices.") && szResource.EndsWith(".xml"))
				{
					AVRDevice Dev = DeviceSettings.LoadDevice(DeviceSettings.GetResourceStream(szResource));
					lsParts.Add(Dev);
					cbPart.Items.Add(Dev.szName);
				}
			}
			if (lsParts.Count > 0) cbPart.SelectedIndex = 0;
		}

		/// <summary>
		/// Adds a part to the picker and selects it, which makes it the current part.
		/// </summary>
		internal void AddPart(AVRDevice Dev)
		{
			lsParts.Add(Dev);
			cbPart.SelectedIndex = cbPart.Items.Add(Dev.szName);
		}

		void SetPart(AVRDevice Dev)
		{
			avrDevice = Dev;
			Log(String.Format("Part: {0}, flash {1} bytes, EEPROM {2} bytes, fuse-lock mode {3}", Dev.szName, Dev.iFlashSize, Dev.iEEPSize, Dev.ISPInterface.iFuseLockType));
		}

		void OpenPartDialog()
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.Filter = "Part files (*.xml;*.dev)|*.xml;*.dev|All files (*.*)|*.*";
				if (dlg.ShowDialog(this) == DialogResult.OK) OpenPart(dlg.FileName);
			}
		}

		/// <summary>
		/// Loads a part description (.xml) or a saved part (.dev) and makes it the current part.
		/// </summary>
		internal void OpenPart(string szFileName)
		{
			AVRDevice Dev;
			try
			{
				Stream stream = DeviceSettings.GetStream(szFileName);
				if (Path.GetExtension(szFileName).Equals(".dev", StringComparison.OrdinalIgnoreCase))
					Dev = DeviceSettings.Load(stream);
				else
					using (stream) Dev = DeviceSettings.LoadDevice(stream);
			}
			catch (Exception ex)
			{
				Log("Cannot open " + szFileName + ": " + ex.Message);
				return;
			}
			if (Dev != null) AddPart(Dev);
		}

		void SavePartDialog()
		{
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				dlg.Filter = "Part files (*.dev)|*.dev";
				dlg.FileName = avrDevice.szName + ".dev";
				if (dlg.ShowDialog(this) == DialogResult.OK) SavePart(dlg.FileName);
			}
		}

		internal void SavePart(string szFileName)
		{
			Log(DeviceSettings.Save(avrDevice, szFileName) ? "Part saved to " + szFileName : "Cannot save the part to " + szFileName);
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
			int iStabDelay = avrDevice.ISPInterface.iStabDelay;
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
