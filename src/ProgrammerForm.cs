/*
 * Builds the main window of an AVR programmer that works through a CH341 adapter. All menu actions
 * share one set of form state: the current part in avrDevice, its fuse and lock bytes in
 * DEFAULTS.FuseLock, and the flash and EEPROM images. Chip actions pass through ChipSession, which
 * enters programming mode, runs a list of steps, frees the chip whatever the outcome and logs Done
 * or Failed. RunStep wraps single steps so they report into the adapter's log. Choosing a part in
 * the picker runs SetPart, which rebuilds the fuse editor over that part's DEFAULTS, so bytes read
 * into FuseLock appear in the editor after a refresh. Hex loads and saves record their folder and
 * file name in Settings; Execute can reload from those, and they persist when the window closes.
 */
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
		/// <summary>
		/// Created in the constructor and disposed in OnFormClosed; every chip action calls it
		/// directly.
		/// </summary>
		internal CH341Interface ch341Device;
		internal RichTextBox rtLog;
		internal MenuStrip msMain;
		internal StatusStrip ssStatus;
		internal ToolStripStatusLabel tsslStatus;
		internal ComboBox cbPart;
		internal PropertyGrid pgFuses;
		// Parts in the picker, in its order, and the one every chip action uses
		internal List<AVRDevice> lsParts = new List<AVRDevice>();
		/// <summary>
		/// Set only by SetPart, which the picker's selection handler calls; it stays null until a
		/// part is selected.
		/// </summary>
		internal AVRDevice avrDevice;
		// Flash and EEPROM images: loaded from a file or read from the chip; null until then
		internal List<byte> lbFlash, lbEeprom;
		/// <summary>
		/// Holds the Execute options that the Options check items toggle, plus the last hex folders
		/// and names for load and save.
		/// </summary>
		internal UAppSettings Settings = new UAppSettings();

		public ProgrammerForm()
		{
			// Must run first: the adapter wrapper is handed rtLog, and LoadBuiltInParts fills
			// cbPart.
			InitializeComponent();
			// Registers the plug/unplug notice; the adapter itself is opened on Load.
			ch341Device = new CH341Interface(this);
			ch341Device.AssignTextbox(rtLog);
			// Selecting the first part fires SelectedIndexChanged, so SetPart and the fuse editor
			// are ready before the window is shown.
			LoadBuiltInParts();
		}

		/// <summary>
		/// rtLog is added first because WinForms docks the last-added control first. The Fill box
		/// therefore takes only the space that the menu, status strip, picker and fuse grid leave.
		/// The picker's index always equals the part's index in lsParts, and the selection handler
		/// relies on that.
		/// </summary>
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
			AddMemoryMenu("miFlash", "&Flash", false);
			AddMemoryMenu("miEeprom", "&EEPROM", true);
			AddFuseMenu("miFuses", "F&uses", false);
			AddFuseMenu("miLock", "&Lock", true);
			ToolStripMenuItem miChip = AddMenu(msMain.Items, "miChip", "&Chip", null);
			AddMenu(miChip.DropDownItems, "miChipReadSignature", "Read &signature", delegate { ReadSignature(); });
			AddMenu(miChip.DropDownItems, "miChipErase", "&Erase", delegate { ChipSession(EraseChip); });
			AddMenu(miChip.DropDownItems, "miChipExecute", "E&xecute", delegate { ChipSession(ExecuteSteps); });
			ToolStripMenuItem miOptions = AddMenu(msMain.Items, "miOptions", "&Options", null);
			AddOption(miOptions, "bChipErase", "Execute: chip erase");
			AddOption(miOptions, "bFlashProgramm", "Execute: program flash");
			AddOption(miOptions, "bFlashVerify", "Execute: verify flash");
			AddOption(miOptions, "bEepromProgramm", "Execute: program EEPROM");
			AddOption(miOptions, "bEepromVerify", "Execute: verify EEPROM");
			AddOption(miOptions, "bFuseProgramm", "Execute: program fuses");
			AddOption(miOptions, "bFuseVerify", "Execute: verify fuses");
			AddOption(miOptions, "bLockProgramm", "Execute: program lock bits");
			AddOption(miOptions, "bLockVerify", "Execute: verify lock bits");
			AddOption(miOptions, "bReloadData", "Reload the data files before Execute");

			tsslStatus = new ToolStripStatusLabel();
			tsslStatus.Text = "Not connected";
			ssStatus = new StatusStrip();
			ssStatus.Items.Add(tsslStatus);

			pgFuses = new PropertyGrid();
			pgFuses.Name = "pgFuses";
			pgFuses.Dock = DockStyle.Right;
			pgFuses.Width = 320;
			pgFuses.ToolbarVisible = false;

			Controls.Add(rtLog);
			Controls.Add(pgFuses);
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
			// The item is returned so callers can hang sub-items under it.
			return mi;
		}

		/// <summary>
		/// Item names are szName plus the action, e.g. "miFlash" gives "miFlashLoad" through
		/// "miFlashVerify"; Harness.Find looks items up by these names.
		/// </summary>
		void AddMemoryMenu(string szName, string szText, bool bEeprom)
		{
			ToolStripMenuItem mi = AddMenu(msMain.Items, szName, szText, null);
			// Each lambda captures bEeprom, so every Flash item passes false and every EEPROM item
			// passes true.
			AddMenu(mi.DropDownItems, szName + "Load", "&Load HEX...", delegate { LoadHexDialog(bEeprom); });
			AddMenu(mi.DropDownItems, szName + "Save", "&Save HEX...", delegate { SaveHexDialog(bEeprom); });
			AddMenu(mi.DropDownItems, szName + "Read", "&Read", delegate { ReadMemory(bEeprom); });
			AddMenu(mi.DropDownItems, szName + "Write", "&Write", delegate { WriteMemory(bEeprom); });
			AddMenu(mi.DropDownItems, szName + "Verify", "&Verify", delegate { VerifyMemory(bEeprom); });
		}

		/// <summary>
		/// A check item bound to a bool member of the settings.
		/// </summary>
		void AddOption(ToolStripMenuItem miOptions, string szMember, string szText)
		{
			// szMember must name a public bool property of UAppSettings exactly. Otherwise
			// GetProperty returns null and the GetValue call below throws.
			PropertyInfo piMember = typeof(UAppSettings).GetProperty(szMember);
			// The name drops the member's first letter, e.g. "bChipErase" gives
			// "miOptionChipErase".
			ToolStripMenuItem mi = AddMenu(miOptions.DropDownItems, "miOption" + szMember.Substring(1), szText, null);
			mi.CheckOnClick = true;
			mi.Checked = (bool)piMember.GetValue(Settings, null);
			// The check state is written straight into Settings, so the next Execute sees the
			// change at once.
			mi.CheckedChanged += delegate { piMember.SetValue(Settings, mi.Checked, null); };
		}

		/// <summary>
		/// Item names follow the same pattern, e.g. "miLock" gives "miLockRead", "miLockWrite" and
		/// "miLockVerify".
		/// </summary>
		void AddFuseMenu(string szName, string szText, bool bLock)
		{
			ToolStripMenuItem mi = AddMenu(msMain.Items, szName, szText, null);
			AddMenu(mi.DropDownItems, szName + "Read", "&Read", delegate { ReadFuseLock(bLock); });
			AddMenu(mi.DropDownItems, szName + "Write", "&Write", delegate { WriteFuseLock(bLock); });
			AddMenu(mi.DropDownItems, szName + "Verify", "&Verify", delegate { VerifyFuseLock(bLock); });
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
			// Settings.Save is called only here, so options and hex paths from this run persist
			// only through a normal close.
			Settings.Save();
			base.OnFormClosed(e);
		}

		/// <summary>
		/// Fills the picker with the part descriptions embedded under Devices and selects the first.
		/// </summary>
		void LoadBuiltInParts()
		{
			foreach (string szResource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
			{
				// Only resources under the Devices prefix with an .xml ending are parsed. Each
				// part's index in lsParts matches its picker entry.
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
			// Items.Add returns the new index. Setting SelectedIndex to it fires the handler,
			// which reads lsParts at that index, so the part must be appended first.
			cbPart.SelectedIndex = cbPart.Items.Add(Dev.szName);
		}

		void SetPart(AVRDevice Dev)
		{
			avrDevice = Dev;
			// Must follow the assignment, because BuildFuseEditor reads avrDevice.
			BuildFuseEditor();
			Log(String.Format("Part: {0}, flash {1} bytes, EEPROM {2} bytes, fuse-lock mode {3}", Dev.szName, Dev.iFlashSize, Dev.iEEPSize, Dev.ISPInterface.iFuseLockType));
		}

		/// <summary>
		/// One editor line per field of each fuse byte present and of the lock byte, each working
		/// on its byte of the part's DEFAULTS.
		/// </summary>
		void BuildFuseEditor()
		{
			// iPos is both the fuse byte's index in FUSES and its slot in DEFAULTS.FuseLock. Each
			// field gets a value over DEFAULTS at that slot, plus a converter holding DEFAULTS by
			// ref with the field's FUSE description.
			CustomClass ccFuses = new CustomClass();
			for (int iPos = 0; iPos < avrDevice.FUSES.Count; iPos++)
			{
				foreach (FUSE F in avrDevice.FUSES[iPos].sFuses)
					ccFuses.Add(new CustomProperty(F.name, avrDevice.FUSES[iPos].szName, F.text, new PacketValue(avrDevice.DEFAULTS, iPos), false, true, null, new FuseByteTypeConverter(ref avrDevice.DEFAULTS, (byte)iPos, F)));
			}
			foreach (FUSE F in avrDevice.FLOCKBITS)
				ccFuses.Add(new CustomProperty(F.name, "LOCKBIT", F.text, new PacketValue(avrDevice.DEFAULTS, 7), false, true, null, new FuseByteTypeConverter(ref avrDevice.DEFAULTS, 7, F)));
			pgFuses.SelectedObject = ccFuses;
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
				// A ".dev" extension, in any letter case, selects DeviceSettings.Load. Any other
				// extension is read as a part description, and its stream is disposed afterwards.
				if (Path.GetExtension(szFileName).Equals(".dev", StringComparison.OrdinalIgnoreCase))
					Dev = DeviceSettings.Load(stream);
				else
					using (stream) Dev = DeviceSettings.LoadDevice(stream);
			}
			catch (Exception ex)
			{
				// On any failure the current part and the picker stay unchanged.
				Log("Cannot open " + szFileName + ": " + ex.Message);
				return;
			}
			// A null result adds nothing.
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
			// Save reports failure through its return value, which is only logged.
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
			// This action does not use ChipSession. ReadMCUID enters programming mode itself, and
			// the bytes are logged in hex; for example 10, 255 and 3 print "Signature: 0A FF 03".
			byte[] bID = ch341Device.ReadMCUID(ch341Device.IsSPIHISpeedSupport, iStabDelay);

			if (bID != null)
				Log(String.Format("Signature: {0:X2} {1:X2} {2:X2}", bID[0], bID[1], bID[2]));
			else if (!ch341Device.IsDeviceOppened)
				Log("No adapter connected.");
			else
				Log("No chip answered.");
			// Runs on every path, including when no adapter or no chip answered.
			ch341Device.SpiMCUFree(iStabDelay);
		}

		/// <summary>
		/// Enters programming mode, runs the steps, frees the chip and logs the overall result.
		/// </summary>
		internal bool ChipSession(Func<bool> Steps)
		{
			// If entry fails, Steps never runs. IsDeviceOppened distinguishes a missing adapter
			// from a silent chip.
			bool bSuc = ch341Device.InitiateMCUAccess(ch341Device.IsSPIHISpeedSupport, avrDevice.ISPInterface.iStabDelay, false);
			if (!bSuc)
				Log(ch341Device.IsDeviceOppened ? "No chip answered." : "No adapter connected.");
			else
				bSuc = Steps();
			// The chip is freed whether the steps passed or failed, before the result is logged.
			ch341Device.SpiMCUFree(avrDevice.ISPInterface.iStabDelay);
			Log(bSuc ? "Done." : "Failed.");
			return bSuc;
		}

		/// <summary>
		/// One numbered step of the device log.
		/// </summary>
		bool RunStep(string szStep, Func<bool> Step)
		{
			ch341Device.ReportLog(szStep + "...");
			bool bSuc = Step();
			// Reports the step's outcome after the "name..." line that the wrapper logged.
			ch341Device.ReportProcessState(bSuc);
			return bSuc;
		}

		bool EraseChip()
		{
			return RunStep("Chip erase", () => ch341Device.SpiERASECMD(avrDevice.ISPInterface.iEraseDelay));
		}

		/// <summary>
		/// The positions in FuseLock of the fuse bytes present, or 7 for the lock byte.
		/// </summary>
		List<int> FuseLockPositions(bool bLock)
		{
			// Example: for a part with three fuse bytes where only bytes 0 and 1 are present, the
			// result is [0, 1]; for the lock byte it is [7] or empty. An empty result also writes
			// a log line.
			List<int> liPos = new List<int>();
			if (bLock)
			{
				if (avrDevice.IsLockBytePresent()) liPos.Add(7);
			}
			else
			{
				for (int iPos = 0; iPos < avrDevice.FUSES.Count; iPos++)
					if (avrDevice.IsFuseBytePresent(iPos)) liPos.Add(iPos);
			}
			if (liPos.Count == 0) Log(bLock ? "The part has no lock bits." : "The part has no fuses.");
			return liPos;
		}

		string FuseLockName(int iPos)
		{
			// Slot 7 is the lock byte; any other iPos must be below FUSES.Count.
			return iPos == 7 ? "LOCKBIT" : avrDevice.FUSES[iPos].szName;
		}

		/// <summary>
		/// Reads the fuse or lock bytes into bFuseLock; the fuses also log the calibration byte.
		/// </summary>
		bool ReadFuseLockBytes(bool bLock, byte[] bFuseLock)
		{
			int iMode = avrDevice.ISPInterface.iFuseLockType;
			foreach (int iPos in FuseLockPositions(bLock))
			{
				// A failed read returns false at once, leaving the slots filled so far. Slots not
				// in the list keep their old values.
				if (!ch341Device.ReadFUSELOCKBits(ref bFuseLock[iPos], iMode, iPos)) return false;
				Log(String.Format("{0}: {1:X2}", FuseLockName(iPos), bFuseLock[iPos]));
			}
			byte bCalibration = 0;
			// Calibration is read only for fuses, and its failure does not fail the read; only the
			// log line is dropped.
			if (!bLock && ch341Device.ReadCalibration(ref bCalibration, iMode))
				Log(String.Format("Calibration byte: {0:X2}", bCalibration));
			return true;
		}

		/// <summary>
		/// Writes the editor's bytes with the bits outside the part's fields set to 1.
		/// </summary>
		bool WriteFuseLockBytes(bool bLock)
		{
			int iMode = avrDevice.ISPInterface.iFuseLockType;
			foreach (int iPos in FuseLockPositions(bLock))
			{
				byte bMask = bLock ? avrDevice.GetLockMask() : avrDevice.GetFusesMask(iPos);
				// Bits outside the mask are forced to 1. Example: mask 0x3F and editor value 0x12
				// give ~0x3F, whose low byte is 0xC0; 0x12 | 0xC0 is 0xD2, and the byte cast keeps
				// those low eight bits.
				if (!ch341Device.WriteFUSELOCKBits((byte)(avrDevice.DEFAULTS.FuseLock[iPos] | ~bMask), iMode, iPos)) return false;
			}
			return true;
		}

		bool VerifyFuseLockBytes(bool bLock)
		{
			// Eight slots so that the lock byte's slot 7 fits.
			byte[] bRead = new byte[8];
			if (!ReadFuseLockBytes(bLock, bRead)) return false;
			bool bEqual = bLock ? avrDevice.IsLockEqual(bRead[7]) : avrDevice.IsFusesEqual(bRead);
			Log((bLock ? "Lock bits " : "Fuses ") + (bEqual ? "verified." : "differ from the editor."));
			return bEqual;
		}

		void ReadFuseLock(bool bLock)
		{
			if (FuseLockPositions(bLock).Count == 0) return;
			// Reading straight into DEFAULTS.FuseLock changes what the editor shows. The refresh
			// also runs after a failure, showing any bytes read before it.
			ChipSession(() => ReadFuseLockBytes(bLock, avrDevice.DEFAULTS.FuseLock));
			pgFuses.Refresh();
		}

		void WriteFuseLock(bool bLock)
		{
			if (FuseLockPositions(bLock).Count == 0) return;
			// A declined warning stops before programming mode is entered. Lock writes have no
			// such check.
			if (!bLock && !avrDevice.CheckFusesWarning()) { Log("Fuse write cancelled."); return; }
			ChipSession(() => WriteFuseLockBytes(bLock));
		}

		void VerifyFuseLock(bool bLock)
		{
			if (FuseLockPositions(bLock).Count == 0) return;
			ChipSession(() => VerifyFuseLockBytes(bLock));
		}

		/// <summary>
		/// Reloads the flash and EEPROM files last loaded, named by the settings.
		/// </summary>
		bool ReloadData()
		{
			// An empty stored name skips that memory. A failed load stops Execute before any erase
			// or write.
			if (!String.IsNullOrEmpty(Settings.FlashFileNameLoad) && !LoadHex(false, Path.Combine(Settings.FlashFilePathLoad, Settings.FlashFileNameLoad))) return false;
			if (!String.IsNullOrEmpty(Settings.EepromFileNameLoad) && !LoadHex(true, Path.Combine(Settings.EepromFilePathLoad, Settings.EepromFileNameLoad))) return false;
			return true;
		}

		/// <summary>
		/// Execute: the steps chosen in the options, in order, up to the first that fails.
		/// </summary>
		bool ExecuteSteps()
		{
			// Runs inside ChipSession, in this fixed order, and && stops at the first false.
			// Example: with only erase and flash verify chosen and no flash image, the chip is
			// erased, then HasMemory logs "No FLASH image loaded." and Execute fails.
			if (Settings.bReloadData && !ReloadData()) return false;
			if (Settings.bChipErase && !EraseChip()) return false;
			if (Settings.bFlashProgramm && !(HasMemory(false, true) && WriteChipStep(false))) return false;
			if (Settings.bFlashVerify && !(HasMemory(false, true) && VerifyChip(false))) return false;
			if (Settings.bEepromProgramm && !(HasMemory(true, true) && WriteChipStep(true))) return false;
			if (Settings.bEepromVerify && !(HasMemory(true, true) && VerifyChip(true))) return false;
			// The fuse warning is asked here mid-session; declining it fails Execute and skips the
			// lock steps.
			if (Settings.bFuseProgramm && !(FuseLockPositions(false).Count > 0 && avrDevice.CheckFusesWarning() && WriteFuseLockBytes(false))) return false;
			if (Settings.bFuseVerify && !(FuseLockPositions(false).Count > 0 && VerifyFuseLockBytes(false))) return false;
			if (Settings.bLockProgramm && !(FuseLockPositions(true).Count > 0 && WriteFuseLockBytes(true))) return false;
			if (Settings.bLockVerify && !(FuseLockPositions(true).Count > 0 && VerifyFuseLockBytes(true))) return false;
			return true;
		}

		string MemoryName(bool bEeprom)
		{
			return bEeprom ? "EEPROM" : "FLASH";
		}

		List<byte> MemoryImage(bool bEeprom)
		{
			return bEeprom ? lbEeprom : lbFlash;
		}

		/// <summary>
		/// False, with a log line, where the part has no EEPROM or no image is loaded.
		/// </summary>
		bool HasMemory(bool bEeprom, bool bNeedImage)
		{
			// Only EEPROM can be missing; flash is always treated as present.
			if (bEeprom && avrDevice.iEEPSize <= 0) { Log("The part has no EEPROM."); return false; }
			if (bNeedImage && MemoryImage(bEeprom) == null) { Log("No " + MemoryName(bEeprom) + " image loaded."); return false; }
			return true;
		}

		bool ReadChip(bool bEeprom, byte[] bData)
		{
			// EEPROM counts bytes, while flash counts 16-bit words, e.g. a 1024-byte buffer asks
			// for 512 words. VerifyChip rounds its buffer up to even for this.
			if (bEeprom) return ch341Device.ReadEEPBytes(bData, 0, 0, (uint)bData.Length, ch341Device.IsSPIHISpeedSupport);
			return ch341Device.ReadFLASHBytes(bData, 0, 0, (uint)bData.Length / 2, ch341Device.IsSPIHISpeedSupport);
		}

		/// <summary>
		/// Flash goes page by page where the part has a page size, else byte by byte.
		/// </summary>
		bool WriteChip(bool bEeprom, List<byte> lbImage)
		{
			PROGRAMMING isp = avrDevice.ISPInterface;
			bool bSpi = ch341Device.IsSPIHISpeedSupport;

			if (bEeprom) return ch341Device.WriteEEP(lbImage, 0, 0, (uint)lbImage.Count, isp.iEEPDelay, bSpi);
			// Without a page size the word count rounds up: a 5-byte image gives (5 + 1) / 2 = 3
			// words.
			if (isp.iFlashPageSize <= 0) return ch341Device.WriteFLASH(lbImage, 0, 0, (uint)(lbImage.Count + 1) / 2, isp.iFLASHDelay, bSpi);

			// iFlashPageSize is in bytes. Example: 128 bytes gives 64 words, so the passes start
			// at byte offsets 0, 128, 256 and commit pages at word addresses 0, 64, 128.
			uint uiPageWords = (uint)isp.iFlashPageSize / 2;
			for (uint uiOffset = 0; uiOffset < lbImage.Count; uiOffset += uiPageWords * 2)
			{
				// A page is loaded, then committed by WriteFLASHPage; a failure at either call
				// stops the write.
				if (!ch341Device.LoadFLASHPage(lbImage, uiOffset, uiPageWords, bSpi)) return false;
				if (!ch341Device.WriteFLASHPage(uiOffset / 2, isp.iFLASHDelay, bSpi)) return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the image's length back and logs the first differing address.
		/// </summary>
		bool VerifyChip(bool bEeprom)
		{
			List<byte> lbImage = MemoryImage(bEeprom);
			// Rounds up to even, so flash is read as whole words: 5 becomes 6, 6 stays 6. Only the
			// image's own length is compared.
			byte[] bRead = new byte[(lbImage.Count + 1) & ~1];

			if (!RunStep("Verify " + MemoryName(bEeprom), () => ReadChip(bEeprom, bRead))) return false;
			for (int i = 0; i < lbImage.Count; i++)
			{
				if (bRead[i] != lbImage[i])
				{
					// Example: a mismatch at index 16 logs address 0x0010.
					Log(String.Format("{0} differs at 0x{1:X4}: chip {2:X2}, image {3:X2}", MemoryName(bEeprom), i, bRead[i], lbImage[i]));
					return false;
				}
			}
			Log(MemoryName(bEeprom) + " verified, " + lbImage.Count + " bytes.");
			return true;
		}

		bool WriteChipStep(bool bEeprom)
		{
			// The image is fetched when the step runs, so an image that Execute reloaded earlier
			// in the session is the one written.
			return RunStep("Write " + MemoryName(bEeprom), () => WriteChip(bEeprom, MemoryImage(bEeprom)));
		}

		void WriteMemory(bool bEeprom)
		{
			// HasMemory is checked before the session, so nothing reaches the chip without an
			// image.
			if (HasMemory(bEeprom, true)) ChipSession(() => WriteChipStep(bEeprom));
		}

		void VerifyMemory(bool bEeprom)
		{
			if (HasMemory(bEeprom, true)) ChipSession(() => VerifyChip(bEeprom));
		}

		void ReadMemory(bool bEeprom)
		{
			if (!HasMemory(bEeprom, false)) return;
			// The buffer spans the part's whole memory, not the loaded image.
			byte[] bRead = new byte[bEeprom ? avrDevice.iEEPSize : avrDevice.iFlashSize];
			// The image is replaced only after the session and the read both succeed; otherwise
			// the previous image stays.
			if (!ChipSession(() => RunStep("Read " + MemoryName(bEeprom), () => ReadChip(bEeprom, bRead)))) return;
			if (bEeprom) lbEeprom = new List<byte>(bRead); else lbFlash = new List<byte>(bRead);
		}

		void LoadHexDialog(bool bEeprom)
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.Filter = "Intel HEX (*.hex)|*.hex|All files (*.*)|*.*";
				// The dialog opens on the folder and name of the last load.
				dlg.InitialDirectory = bEeprom ? Settings.EepromFilePathLoad : Settings.FlashFilePathLoad;
				dlg.FileName = bEeprom ? Settings.EepromFileNameLoad : Settings.FlashFileNameLoad;
				if (dlg.ShowDialog(this) == DialogResult.OK) LoadHex(bEeprom, dlg.FileName);
			}
		}

		/// <summary>
		/// Loads an Intel HEX file as the flash or EEPROM image and keeps its folder and name.
		/// </summary>
		internal bool LoadHex(bool bEeprom, string szFileName)
		{
			List<byte> lbImage;
			try
			{
				lbImage = IntelHex.Read(szFileName);
			}
			catch (Exception ex)
			{
				// Only HEX format, IO and access errors are logged, with false returned and the
				// old image kept. Any other exception propagates.
				if (!(ex is IntelHexException || ex is IOException || ex is UnauthorizedAccessException)) throw;
				Log("Cannot load " + szFileName + ": " + ex.Message);
				return false;
			}
			if (bEeprom)
			{
				lbEeprom = lbImage;
				// The folder is stored as a full path, so a relative name still reloads the same
				// file through ReloadData.
				Settings.EepromFilePathLoad = Path.GetDirectoryName(Path.GetFullPath(szFileName));
				Settings.EepromFileNameLoad = Path.GetFileName(szFileName);
			}
			else
			{
				lbFlash = lbImage;
				Settings.FlashFilePathLoad = Path.GetDirectoryName(Path.GetFullPath(szFileName));
				Settings.FlashFileNameLoad = Path.GetFileName(szFileName);
			}
			Log(String.Format("{0} image loaded from {1}, {2} bytes.", MemoryName(bEeprom), szFileName, lbImage.Count));
			return true;
		}

		void SaveHexDialog(bool bEeprom)
		{
			// Saving needs an image, either loaded from a file or read from the chip.
			if (!HasMemory(bEeprom, true)) return;
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				dlg.Filter = "Intel HEX (*.hex)|*.hex|All files (*.*)|*.*";
				dlg.InitialDirectory = bEeprom ? Settings.EepromFilePathSave : Settings.FlashFilePathSave;
				dlg.FileName = bEeprom ? Settings.EepromFileNameSave : Settings.FlashFileNameSave;
				if (dlg.ShowDialog(this) == DialogResult.OK) SaveHex(bEeprom, dlg.FileName);
			}
		}

		internal void SaveHex(bool bEeprom, string szFileName)
		{
			try
			{
				IntelHex.Write(szFileName, MemoryImage(bEeprom));
			}
			catch (Exception ex)
			{
				if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
				Log("Cannot save " + szFileName + ": " + ex.Message);
				return;
			}
			// Save paths are kept apart from load paths, so saving never changes what Execute
			// reloads.
			if (bEeprom)
			{
				Settings.EepromFilePathSave = Path.GetDirectoryName(Path.GetFullPath(szFileName));
				Settings.EepromFileNameSave = Path.GetFileName(szFileName);
			}
			else
			{
				Settings.FlashFilePathSave = Path.GetDirectoryName(Path.GetFullPath(szFileName));
				Settings.FlashFileNameSave = Path.GetFileName(szFileName);
			}
			Log(MemoryName(bEeprom) + " image saved to " + szFileName);
		}

		/// <summary>
		/// Shows the adapter's state; called by StaticObject on every notice, also from the
		/// driver's own thread.
		/// </summary>
		public void UpdateStatus()
		{
			// A notice that arrives after the window is disposed is ignored.
			if (IsDisposed) return;
			// Posted to the UI thread and returns at once; the posted call runs these checks again
			// there.
			if (InvokeRequired) { BeginInvoke(new MethodInvoker(UpdateStatus)); return; }

			// The null check covers a notice that arrives before the constructor has assigned
			// ch341Device.
			if (ch341Device != null && ch341Device.IsDeviceOppened)
				tsslStatus.Text = String.Format("Connected, chip version 0x{0:X2}, {1} SPI", ch341Device.uiChipVersion, ch341Device.IsSPIHISpeedSupport ? "hardware" : "bit-banged");
			else
				tsslStatus.Text = "Not connected";
		}
	}
}
