/*
 * Covers the Intel HEX reader and writer and the FLASH and EEPROM commands on AVR and AT89
 * targets. LoadImage writes a list to a temporary hex file and loads it into lbFlash or lbEeprom.
 * The write and verify commands use those images, and the read commands replace them with the
 * whole memory. A verify failure names the first differing address, and the log then ends with
 * "Failed.".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AVRCH341A.Tests
{
	public class MemoryTests
	{
		static void LoadImage(Harness h, bool bEeprom, List<byte> lbImage)
		{
			string szFile = Harness.TempFile("image.hex");
			IntelHex.Write(szFile, lbImage);
			Assert.True(h.Form.LoadHex(bEeprom, szFile));
			File.Delete(szFile);
		}

		[Fact]
		public void HexFileWithGapAndExtendedLinearAddressRoundTrips()
		{
			string szIn = Harness.TempFile("in.hex"), szOut = Harness.TempFile("out.hex");
			// The first two data records leave a gap after address 3, and index 4 in that gap
			// reads 0xFF. The type 04 record moves the last data byte to 0x10000, so the image is
			// 0x10001 bytes long.
			File.WriteAllLines(szIn, new[] { ":0400000001020304F2", ":02001000AABB89", ":020000040001F9", ":01000000CC33", ":00000001FF" });
			using (Harness h = new Harness())
			{
				Assert.True(h.Form.LoadHex(false, szIn));
				List<byte> lbLoaded = h.Form.lbFlash;
				Assert.Equal(0x10001, lbLoaded.Count);
				Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF }, lbLoaded.Take(5));
				Assert.Equal(0xAA, lbLoaded[0x10]);
				Assert.Equal(0xCC, lbLoaded[0x10000]);

				h.Form.SaveHex(false, szOut);
				// Saving must write the same extended address record and end with the end-of-file
				// record. Loading the saved file must give back the identical image.
				Assert.Contains(":020000040001F9", File.ReadAllLines(szOut));
				Assert.Equal(":00000001FF", File.ReadAllLines(szOut).Last());
				Assert.True(h.Form.LoadHex(false, szOut));
				Assert.Equal(lbLoaded, h.Form.lbFlash);
			}
			File.Delete(szIn);
			File.Delete(szOut);
		}

		[Fact]
		public void HexFileWithBadChecksumIsRefused()
		{
			string szFile = Harness.TempFile("bad.hex");
			// This is the same first record as the valid file, but with a checksum one higher.
			// IntelHex.Read throws, while LoadHex logs the line number and leaves lbFlash null.
			File.WriteAllLines(szFile, new[] { ":0400000001020304F3", ":00000001FF" });
			Assert.Throws<IntelHexException>(() => IntelHex.Read(szFile));
			using (Harness h = new Harness())
			{
				Assert.False(h.Form.LoadHex(false, szFile));
				Assert.Contains("Line 1: bad checksum", h.Log);
				Assert.Null(h.Form.lbFlash);
			}
			File.Delete(szFile);
		}

		[Fact]
		public void FlashWriteVerifyReadAndEraseOnAvrInPageMode()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				List<byte> lbImage = Harness.Pattern(300, 1);
				LoadImage(h, false, lbImage);
				h.Click("miChipErase");
				// With 128-byte pages, the 300-byte image fills two pages and 44 bytes of a third.
				h.Click("miFlashWrite");
				Assert.Contains("Write FLASH... OK.", h.Log);
				h.Click("miFlashVerify");
				Assert.Contains("FLASH verified, 300 bytes.", h.Log);

				h.Click("miFlashRead");
				// Reading returns the whole 32768-byte FLASH, and byte 300, which was never
				// written, stays at the erased 0xFF.
				Assert.Equal(32768, h.Form.lbFlash.Count);
				Assert.Equal(lbImage, h.Form.lbFlash.Take(300));
				Assert.Equal(0xFF, h.Form.lbFlash[300]);

				h.Click("miChipErase");
				Assert.Contains("Chip erase... OK.", h.Log);
				h.Click("miFlashRead");
				Assert.All(h.Form.lbFlash, b => Assert.Equal(0xFF, b));
			}
		}

		[Fact]
		public void FlashWriteVerifyAndReadOnAt89InByteMode()
		{
			using (Harness h = new Harness("at89", "20"))
			{
				h.Form.cbPart.SelectedIndex = 1;
				List<byte> lbImage = Harness.Pattern(40, 3);
				// One byte in the image equals the erased value, and the read-back must still
				// match it.
				lbImage[10] = 0xFF;
				LoadImage(h, false, lbImage);
				h.Click("miChipErase");
				h.Click("miFlashWrite");
				Assert.Contains("Try to enable AT89 programming mode... OK.", h.Log);
				h.Click("miFlashVerify");
				Assert.Contains("FLASH verified, 40 bytes.", h.Log);

				h.Click("miFlashRead");
				Assert.Equal(8192, h.Form.lbFlash.Count);
				Assert.Equal(lbImage, h.Form.lbFlash.Take(40));
			}
		}

		[Fact]
		public void EepromWriteReadAndVerify()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				List<byte> lbImage = Harness.Pattern(8, 5);
				LoadImage(h, true, lbImage);
				h.Click("miEepromWrite");
				h.Click("miEepromVerify");
				Assert.Contains("EEPROM verified, 8 bytes.", h.Log);
				h.Click("miEepromRead");
				Assert.Equal(1024, h.Form.lbEeprom.Count);
				Assert.Equal(lbImage, h.Form.lbEeprom.Take(8));
			}
		}

		[Fact]
		public void VerifyOfADifferingImageFailsAndNamesTheAddress()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				LoadImage(h, false, Harness.Pattern(16, 9));
				h.Click("miFlashWrite");
				// The image changes after the write, so verify must stop at address 5.
				h.Form.lbFlash[5] ^= 0xFF;
				h.Click("miFlashVerify");
				Assert.Contains("FLASH differs at 0x0005", h.Log);
				Assert.EndsWith("Failed.\n", h.Log);
			}
		}

		[Fact]
		public void WithoutAnImageOrEepromTheActionSaysSo()
		{
			using (Harness h = new Harness())
			{
				h.Click("miFlashWrite");
				Assert.Contains("No FLASH image loaded.", h.Log);
				// Index 1 is the AT89S52, which has 0 bytes of EEPROM, so the read reports that
				// the part has none.
				h.Form.cbPart.SelectedIndex = 1;
				h.Click("miEepromRead");
				Assert.Contains("The part has no EEPROM.", h.Log);
			}
		}

		[Fact]
		public void PollModeWaitEndsAsSoonAsTheChipIsReady()
		{
			using (Harness h = new Harness("avr", "30"))
			{
				Assert.True(h.Form.ch341Device.InitiateMCUAccess(true, 1, false));
				Stopwatch sw = Stopwatch.StartNew();
				// After the access starts, waiting for ready with a zero argument must return true
				// in under 300 ms.
				Assert.True(h.Form.ch341Device.WaitProgramReady(0));
				Assert.True(sw.ElapsedMilliseconds < 300, sw.ElapsedMilliseconds + " ms");
			}
		}
	}
}
