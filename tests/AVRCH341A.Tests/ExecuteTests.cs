/*
 * Drives the form's Execute command against an AVR target and checks from the log which steps ran
 * and where a run stops. Choose sets the step options to a known set before each test, because the
 * form's Settings carry over from one harness to the next, as the last test shows. Results are
 * read from the log text and, where needed, by reading the chip back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AVRCH341A.Tests
{
	public class ExecuteTests
	{
		/// <summary>
		/// Turns on only the requested steps and always clears EEPROM verify, every fuse and lock
		/// step and the EEPROM load name, so no earlier setting adds steps.
		/// </summary>
		static void Choose(Harness h, bool bErase, bool bFlashProgram, bool bFlashVerify, bool bEepromProgram, bool bReload)
		{
			UAppSettings Settings = h.Form.Settings;
			Settings.bChipErase = bErase;
			Settings.bFlashProgramm = bFlashProgram;
			Settings.bFlashVerify = bFlashVerify;
			Settings.bEepromProgramm = bEepromProgram;
			Settings.bEepromVerify = false;
			Settings.bFuseProgramm = Settings.bFuseVerify = Settings.bLockProgramm = Settings.bLockVerify = false;
			Settings.bReloadData = bReload;
			Settings.EepromFileNameLoad = "";
		}

		[Fact]
		public void ExecuteErasesProgramsAndVerifiesFlashInOneRun()
		{
			string szFile = Harness.TempFile("flash.hex");
			IntelHex.Write(szFile, Harness.Pattern(200, 11));
			using (Harness h = new Harness("avr", "30"))
			{
				Choose(h, true, true, true, false, false);
				Assert.True(h.Form.LoadHex(false, szFile));
				h.Click("miChipExecute");

				// Programming mode must be entered once for the whole run, not once per step.
				Assert.Single(Regex.Matches(h.Log, "Try to enable").Cast<Match>());
				Assert.Contains("Chip erase... OK.", h.Log);
				Assert.Contains("Write FLASH... OK.", h.Log);
				Assert.Contains("FLASH verified, 200 bytes.", h.Log);
				Assert.EndsWith("Done.\n", h.Log);
			}
			File.Delete(szFile);
		}

		[Fact]
		public void ExecuteWithReloadWritesTheFileAsItIsNow()
		{
			string szFile = Harness.TempFile("flash.hex");
			IntelHex.Write(szFile, Harness.Pattern(64, 1));
			using (Harness h = new Harness("avr", "30"))
			{
				Choose(h, true, true, true, false, true);
				Assert.True(h.Form.LoadHex(false, szFile));
				// The file changes after loading. With reload on, Execute must read it again, so
				// the chip ends up holding pattern 2, not the loaded pattern 1.
				IntelHex.Write(szFile, Harness.Pattern(64, 2));
				h.Click("miChipExecute");

				Assert.EndsWith("Done.\n", h.Log);
				h.Click("miFlashRead");
				Assert.Equal(Harness.Pattern(64, 2), h.Form.lbFlash.Take(64));
			}
			File.Delete(szFile);
		}

		[Fact]
		public void ExecuteWithReloadFailsWhenTheFolderIsGone()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				Choose(h, true, true, true, false, true);
				// TempFile gives a path that is never created, so the load folder does not exist
				// and the reload fails before any chip step runs.
				string szFolder = Harness.TempFile("gone");
				h.Form.Settings.FlashFilePathLoad = szFolder;
				h.Form.Settings.FlashFileNameLoad = Path.GetFileName(szFolder) + ".hex";
				h.Click("miChipExecute");

				Assert.Contains("Cannot load ", h.Log);
				Assert.DoesNotContain("Chip erase", h.Log);
				Assert.EndsWith("Failed.\n", h.Log);
				h.Form.Settings.FlashFileNameLoad = "";
			}
		}

		[Fact]
		public void ExecuteStopsAtTheFirstFailingStep()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				// Erase runs, then FLASH verify compares the erased chip with an image that was
				// never written, so verify fails at the first byte and the EEPROM write after it
				// never runs.
				Choose(h, true, false, true, true, false);
				h.Form.lbFlash = Harness.Pattern(16, 4);
				h.Form.lbEeprom = Harness.Pattern(4, 4);
				h.Click("miChipExecute");

				Assert.Contains("FLASH differs at 0x0000", h.Log);
				Assert.DoesNotContain("Write EEPROM", h.Log);
				Assert.EndsWith("Failed.\n", h.Log);
			}
		}

		[Fact]
		public void OptionsLastAcrossARestart()
		{
			bool bErase;
			using (Harness h = new Harness())
			{
				bErase = h.Form.Settings.bChipErase;
				h.Click("miOptionChipErase");
				Assert.Equal(!bErase, h.Form.Settings.bChipErase);
			}
			using (Harness h = new Harness())
			{
				Assert.Equal(!bErase, h.Form.Settings.bChipErase);
				Assert.Equal(!bErase, Harness.Find(h.Form.msMain.Items, "miOptionChipErase").Checked);
				// Toggling back leaves the stored option as it was before the test.
				h.Click("miOptionChipErase");
			}
		}
	}
}
