/*
 * Checks how part descriptions load. The two built-in parts fill the picker, and selecting one
 * sets avrDevice and logs a summary. OpenPart and SavePart read and write part files. FieldNames
 * lists the field names of one fuse stack so the tests can compare stacks between parts. A failed
 * open logs the error and keeps the current part.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AVRCH341A.Tests
{
	public class PartTests
	{
		static string[] FieldNames(AVRDevice Dev, int iStack)
		{
			return Dev.FUSES[iStack].sFuses.Select(F => F.name).ToArray();
		}

		[Fact]
		public void BuiltInPartsLoadIntoThePickerWithTheirDescriptions()
		{
			using (Harness h = new Harness())
			{
				// The first built-in part is selected at start, so avrDevice is the same object as
				// lsParts[0].
				Assert.Equal(new object[] { "ATmega328P", "AT89S52" }, h.Form.cbPart.Items.Cast<object>().ToArray());
				AVRDevice Mega = h.Form.avrDevice;
				Assert.Same(h.Form.lsParts[0], Mega);
				Assert.Contains("Part: ATmega328P, flash 32768 bytes, EEPROM 1024 bytes, fuse-lock mode 7", h.Log);
				Assert.Equal(new byte[] { 0x1E, 0x95, 0x0F }, Mega.bSignature);
				Assert.Equal(128, Mega.ISPInterface.iFlashPageSize);
				Assert.Equal(100, Mega.ISPInterface.iStabDelay);
				Assert.Equal(new[] { "CKDIV8", "CKOUT", "SUT", "CKSEL" }, FieldNames(Mega, 0));
				Assert.Equal("RSTDISBL", FieldNames(Mega, 1)[0]);
				Assert.Equal(new[] { "BODLEVEL" }, FieldNames(Mega, 2));
				Assert.Equal("Brown-out at 2.7 V", Mega.FUSES[2].sFuses[0].fenum.Single(E => E.val == 5).text);
				Assert.Equal(3, Mega.FLOCKBITS.Count);
				Assert.All(Mega.FLOCKBITS, F => Assert.Equal(4, F.fenum.Count));
				// The three fuse defaults come from the part's own settings, unlike the AT89S52
				// below, whose file has none.
				Assert.Equal(new byte[] { 0x62, 0xD9, 0xFF }, Mega.DEFAULTS.FuseLock.Take(3).ToArray());
				FUSEWarning Warning = Mega.ISPInterface.sFUSEWarnings.Single();
				// The part has exactly one fuse warning, checked by its position, mask and warning
				// value.
				Assert.Equal(new byte[] { 1, 0x80, 0 }, new[] { Warning.bFusePos, Warning.bFuseMask, Warning.bWarningValue });

				// Switching the picker replaces avrDevice and logs the new part's summary.
				h.Form.cbPart.SelectedIndex = 1;
				AVRDevice At89 = h.Form.avrDevice;
				Assert.Contains("Part: AT89S52, flash 8192 bytes, EEPROM 0 bytes, fuse-lock mode 0", h.Log);
				Assert.Equal(new byte[] { 0x1E, 0x52, 0x06 }, At89.bSignature);
				Assert.Equal(0, At89.ISPInterface.iFlashPageSize);
				Assert.False(At89.ISPInterface.bFuseProg);
				Assert.False(At89.ISPInterface.bFuseLockRead);
				Assert.False(At89.IsLockBytePresent());
				// no DEFAULT_SETTINGS in the file: FF defaults
				Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, At89.DEFAULTS.FuseLock.Take(3).ToArray());
				Assert.Equal(0xFF, At89.DEFAULTS.FuseLock[7]);
			}
		}

		[Fact]
		public void SaveAsThenOpenOfADevFileGivesTheSamePart()
		{
			string szFile = Harness.TempFile("part.dev");
			using (Harness h = new Harness())
			{
				AVRDevice Saved = h.Form.avrDevice;
				// The first save gives the reference bytes that the second save must reproduce.
				h.Form.SavePart(szFile);
				byte[] bSaved = File.ReadAllBytes(szFile);
				// saving again over a longer file leaves none of its bytes behind
				File.WriteAllBytes(szFile, Enumerable.Repeat((byte)0xEE, bSaved.Length * 2).ToArray());
				h.Form.SavePart(szFile);
				Assert.Equal(bSaved, File.ReadAllBytes(szFile));
				// Opening the saved file adds it to the picker as a third entry and makes it the
				// current part, as a new object.
				h.Form.OpenPart(szFile);

				AVRDevice Opened = h.Form.avrDevice;
				Assert.NotSame(Saved, Opened);
				Assert.Equal(3, h.Form.cbPart.Items.Count);
				Assert.Equal(Saved.szName, Opened.szName);
				Assert.Equal(Saved.bSignature, Opened.bSignature);
				Assert.Equal(Saved.iFlashSize, Opened.iFlashSize);
				Assert.Equal(Saved.iEEPSize, Opened.iEEPSize);
				Assert.Equal(Saved.ISPInterface.iFlashPageSize, Opened.ISPInterface.iFlashPageSize);
				Assert.Equal(Saved.ISPInterface.iFuseLockType, Opened.ISPInterface.iFuseLockType);
				Assert.Equal(Saved.ISPInterface.sFUSEWarnings[0].text, Opened.ISPInterface.sFUSEWarnings[0].text);
				Assert.Equal(Saved.DEFAULTS.FuseLock, Opened.DEFAULTS.FuseLock);
				// Field names must match in all six fuse stacks. One enumerator list and the lock
				// masks must also survive the round trip.
				for (int i = 0; i < 6; i++)
					Assert.Equal(FieldNames(Saved, i), FieldNames(Opened, i));
				Assert.Equal(Saved.FUSES[1].sFuses[5].fenum.Select(E => E.text), Opened.FUSES[1].sFuses[5].fenum.Select(E => E.text));
				Assert.Equal(Saved.FLOCKBITS.Select(F => F.mask), Opened.FLOCKBITS.Select(F => F.mask));
			}
			File.Delete(szFile);
		}

		[Fact]
		public void OldLayoutPartFileGivesItsFieldsAndFreeEnumerators()
		{
			using (Harness h = new Harness())
			{
				// A file in the older layout must still give the part's name, stack names, fields
				// and enumerators.
				h.Form.OpenPart(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "OldLayout.xml"));
				AVRDevice Dev = h.Form.avrDevice;

				Assert.Equal("OldLayoutPart", Dev.szName);
				Assert.Equal(new[] { "CKSEL", "BODEN" }, FieldNames(Dev, 0));
				Assert.Equal("FUSEBYTE1", Dev.FUSES[1].szName);
				Assert.Equal(new[] { "Internal 1 MHz", "Internal 8 MHz" }, Dev.FUSES[0].sFuses[0].fenum.Select(E => E.text));
				// the lock enumerator came before its field and was kept free until then
				Assert.Equal(new[] { "No lock", "Locked" }, Dev.FLOCKBITS.Single().fenum.Select(E => E.text));
			}
		}

		[Fact]
		public void OpeningAMissingPartFileIsLogged()
		{
			using (Harness h = new Harness())
			{
				// The log message includes the path that failed.
				h.Form.OpenPart("/nonexistent/part.xml");
				Assert.Contains("Cannot open /nonexistent/part.xml", h.Log);
				Assert.Equal("ATmega328P", h.Form.avrDevice.szName);
			}
		}
	}
}
