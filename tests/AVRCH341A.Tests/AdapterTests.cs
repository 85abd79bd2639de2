/*
 * Checks that the form follows the adapter as it comes and goes, using a plug file whose existence
 * the harness treats as the adapter being present. It also checks that HasEvent.DemoEvent passes
 * its message to SampleEvent handlers.
 */
using System;
using System.IO;
using Xunit;

namespace AVRCH341A.Tests
{
	public class AdapterTests
	{
		[Fact]
		public void AdapterIsOpenedAtStartClosedOnRemovalAndReopenedOnArrival()
		{
			string szPlug = Harness.TempFile("plug");
			File.WriteAllText(szPlug, "");
			using (Harness h = new Harness("avr", "31", szPlug))
			{
				Assert.True(h.Form.ch341Device.IsDeviceOppened);
				Assert.Contains("Connected, chip version 0x31, hardware SPI", h.Status);

				// Deleting the plug file counts as removal. WaitFor returns false if the status
				// never reaches the awaited state, and the current status then becomes the assert
				// message.
				File.Delete(szPlug);
				Assert.True(h.WaitFor(() => h.Status == "Not connected"), h.Status);
				Assert.False(h.Form.ch341Device.IsDeviceOppened);

				File.WriteAllText(szPlug, "");
				Assert.True(h.WaitFor(() => h.Status.StartsWith("Connected")), h.Status);
				Assert.True(h.Form.ch341Device.IsDeviceOppened);
			}
			File.Delete(szPlug);
		}

		[Fact]
		public void DemoEventRaisesSampleEventWithTheMessage()
		{
			HasEvent hasEvent = new HasEvent();
			MyEventArgs eReceived = null;
			hasEvent.SampleEvent += (sender, e) => eReceived = (MyEventArgs)e;

			hasEvent.DemoEvent(this, "sample");

			Assert.Equal("sample", eReceived.Message);
		}
	}
}
