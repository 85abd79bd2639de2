/*
 * Exercises the fuse and lock editor and the fuse and lock menu commands. The editor is a property
 * grid over a CustomClass. Field, SetField and FieldText reach its properties through their
 * descriptors and converters, so text goes through the same enumerator names the grid shows. Edits
 * land directly in the part's DEFAULTS.FuseLock array, where index 2 is the extended fuse byte and
 * index 7 the lock byte. The write, read and verify commands use the same array.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace AVRCH341A.Tests
{
	public class FuseTests
	{
		static PropertyDescriptor Field(Harness h, string szName)
		{
			CustomClass ccFuses = (CustomClass)h.Form.pgFuses.SelectedObject;
			return ccFuses.GetProperties(null)[szName];
		}

		/// <summary>
		/// Sets a field the way the grid does: the text through the converter, then the value.
		/// </summary>
		static void SetField(Harness h, string szName, string szText)
		{
			PropertyDescriptor pd = Field(h, szName);
			pd.SetValue(h.Form.pgFuses.SelectedObject, pd.Converter.ConvertFrom(szText));
		}

		static string FieldText(Harness h, string szName)
		{
			PropertyDescriptor pd = Field(h, szName);
			return pd.Converter.ConvertToString(pd.GetValue(h.Form.pgFuses.SelectedObject));
		}

		[Fact]
		public void EditorFieldsChangeOnlyTheirOwnBits()
		{
			using (Harness h = new Harness())
			{
				byte[] bFuseLock = h.Form.avrDevice.DEFAULTS.FuseLock;
				Assert.Equal("Brown-out detection disabled", FieldText(h, "BODLEVEL"));
				Assert.Equal("EXTENDED", Field(h, "BODLEVEL").Category);

				// Value 5 of BODLEVEL is "Brown-out at 2.7 V", so the extended byte goes from 0xFF
				// to 0xFD. Only the low three bits take 101, and the other bits stay set.
				SetField(h, "BODLEVEL", "Brown-out at 2.7 V");
				Assert.Equal(0xFD, bFuseLock[2]);
				Assert.Equal("Brown-out at 2.7 V", FieldText(h, "BODLEVEL"));

				Assert.Equal("Programmed", FieldText(h, "SPIEN"));
				Assert.Equal("Unprogrammed", FieldText(h, "RSTDISBL"));
				// From the default 0xD9 only one bit clears, giving 0xD1. Below, CKOUT and CKDIV8
				// together turn the default 0x62 into 0xA2, changing only the top two bits.
				SetField(h, "EESAVE", "Programmed");
				Assert.Equal(0xD1, bFuseLock[1]);
				SetField(h, "CKOUT", "Programmed");
				SetField(h, "CKDIV8", "Unprogrammed");
				Assert.Equal(0xA2, bFuseLock[0]);

				SetField(h, "LB", "Further programming disabled");
				Assert.Equal(0xFE, bFuseLock[7]);
			}
		}

		[Fact]
		public void FusesAndLockAreWrittenReadBackAndVerified()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				byte[] bFuseLock = h.Form.avrDevice.DEFAULTS.FuseLock;
				h.Click("miChipErase");
				// The chip is erased first, then the editor gets values that differ from the
				// defaults, so the read-back shows they came from the chip.
				bFuseLock[0] = 0xE2; bFuseLock[1] = 0xD1; bFuseLock[2] = 0xFD; bFuseLock[7] = 0xFC;
				h.Click("miFusesWrite");
				Assert.Contains("Write FUSE Extended... OK.", h.Log);
				h.Click("miLockWrite");
				Assert.Contains("Write LOCKBITS... OK.", h.Log);

				// Zeroing the editor bytes means the reads must fill them from the chip.
				bFuseLock[0] = bFuseLock[1] = bFuseLock[2] = bFuseLock[7] = 0;
				h.Click("miFusesRead");
				Assert.Contains("Calibration byte: ", h.Log);
				Assert.Equal(new byte[] { 0xE2, 0xD1, 0xFD }, new[] { bFuseLock[0], bFuseLock[1], bFuseLock[2] });
				Assert.Equal("Brown-out at 2.7 V", FieldText(h, "BODLEVEL"));
				h.Click("miLockRead");
				Assert.Equal(0xFC, bFuseLock[7]);

				h.Click("miFusesVerify");
				Assert.Contains("Fuses verified.", h.Log);
				h.Click("miLockVerify");
				Assert.Contains("Lock bits verified.", h.Log);

				// Flipping one bit turns 0xD1 into 0xD9, so the editor no longer matches the chip.
				bFuseLock[1] ^= 0x08;
				h.Click("miFusesVerify");
				Assert.Contains("Fuses differ from the editor.", h.Log);
				Assert.EndsWith("Failed.\n", h.Log);
				h.Click("miChipErase");
			}
		}

		[Fact]
		public void At89LockModeIsWrittenAndReadBack()
		{
			using (Harness h = new Harness("at89", "20"))
			{
				h.Form.OpenPart(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "At89LockPart.xml"));
				// This part file uses fuse-lock mode 2. Each pass erases, writes one of the modes
				// 1 to 3 to the lock byte, clears the editor and reads the mode back.
				Assert.Equal(2, h.Form.avrDevice.ISPInterface.iFuseLockType);
				byte[] bFuseLock = h.Form.avrDevice.DEFAULTS.FuseLock;
				foreach (byte bMode in new byte[] { 1, 2, 3 })
				{
					h.Click("miChipErase");
					bFuseLock[7] = bMode;
					h.Click("miLockWrite");
					bFuseLock[7] = 0;
					h.Click("miLockRead");
					Assert.Equal(bMode, bFuseLock[7]);
				}
			}
		}

		[Fact]
		public void PartWithoutFusesOrLockSaysSo()
		{
			using (Harness h = new Harness("at89", "20"))
			{
				// Index 1 is the AT89S52, which has fuse-lock mode 0, no fuse programming and no
				// lock byte.
				h.Form.cbPart.SelectedIndex = 1;
				h.Click("miFusesRead");
				h.Click("miLockWrite");
				Assert.Contains("The part has no fuses.", h.Log);
				Assert.Contains("The part has no lock bits.", h.Log);
			}
		}
	}
}
