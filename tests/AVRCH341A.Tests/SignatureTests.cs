/*
 * Runs Read Signature against each target kind and checks the log. An AVR target answers at both
 * chip versions. An AT89 target answers once no MCU is reported and AT89 mode is tried. Without an
 * adapter, nothing else is logged.
 */
using System;
using Xunit;

namespace AVRCH341A.Tests
{
	public class SignatureTests
	{
		[Theory]
		[InlineData("20")]
		[InlineData("30")]
		public void ReadSignatureOnAvrTargetOverBothSpiPaths(string szVersion)
		{
			using (Harness h = new Harness("avr", szVersion))
			{
				h.Click("miChipReadSignature");
				Assert.Contains("1. Enable CH341 SPI interface... OK.", h.Log);
				Assert.Contains("Try to enable AT90/ATMEGA/ATtiny programming mode... OK.", h.Log);
				Assert.Contains("Signature: 1E 95 0F", h.Log);
			}
		}

		[Fact]
		public void ReadSignatureOnAt89TargetThroughTheFallback()
		{
			using (Harness h = new Harness("at89", "20"))
			{
				h.Click("miChipReadSignature");
				Assert.Contains("No MCU Detected!", h.Log);
				Assert.Contains("Try to enable AT89 programming mode... OK.", h.Log);
				Assert.Contains("Signature: 1E 52 06", h.Log);
			}
		}

		[Fact]
		public void ReadSignatureWithAdapterUnpluggedSaysSo()
		{
			// The plug file is never created, so the adapter counts as absent.
			using (Harness h = new Harness("avr", "30", Harness.TempFile("absent")))
			{
				h.Click("miChipReadSignature");
				Assert.Equal("No adapter connected.\n", h.Log);
			}
		}
	}
}
