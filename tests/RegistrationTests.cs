/*
 * Checks the trial gate that a RegistrationCore or a new VideoMotionDetection puts up, clicking
 * the trial dialog's buttons from a timer while the call blocks. The first trial day is kept in
 * the registry as a GUID string, in the ClassID value of ProxyStubClsid under a key named from the
 * program name. The expired test rewrites that value and afterwards restores it, and removes
 * ProxyStubClsid32 if that key was not there before.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Registration;
using VideoMotionDetectionLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The trial check, always passed by the trial dialog's buttons: no test registers with a code,
	/// and the expired test puts back the registry values it found.
	/// </summary>
	public class RegistrationTests
	{
		const string programName = "VideoMotionDetectionLibrary";
		/// <summary>
		/// The key must come from the same program name the detector uses, or the lookups below
		/// find nothing.
		/// </summary>
		static readonly string trialKey = "Interface\\" + RegistrationCore.StringToGuidString(programName);

		static string DaysLeft(Form tryBuyForm)
		{
			return tryBuyForm.Controls.OfType<GroupBox>().Single().Text;
		}

		[Fact]
		public void TheTrialDialogShowsTheDaysLeftAndTryGoesOn()
		{
			string title = null, daysLeft = null;
			Ui.Answering(form =>
			{
				title = form.Text;
				daysLeft = DaysLeft(form);
				Ui.Button(form, "Try").PerformClick();
			}, () => new VideoMotionDetection("", ""));

			string firstDay = (string)Registry.ClassesRoot.OpenSubKey(trialKey + "\\ProxyStubClsid").GetValue("ClassID");
			// Days left are 14 minus the days since the first day; a trial begun 3 days ago shows
			// 11 Days Left.
			int usedDays = (DateTime.Today - RegistrationCore.GuidStringToDate(firstDay)).Days;
			Assert.Equal("Unregistered Version", title);
			Assert.Equal((14 - usedDays) + " Days Left", daysLeft);
		}

		[Fact]
		public void BuyWithoutAnOrderAddressAsksForTheInternetAndTheDialogComesBack()
		{
			// The PAD path names a file that does not exist, so there is no order address.
			RegistrationCore registrationCore = new RegistrationCore(programName, "", "", 14, Path.Combine(Path.GetTempPath(), "missing-pad.xml"));
			string message = null;
			int dialogs = 0;
			RegistrationCore.SelectorStates state = RegistrationCore.SelectorStates.Exit;
			// The first trial dialog gets Buy and the second gets Try; any other modal form is the
			// message box, which is read and closed.
			Ui.Answering(form =>
			{
				if (form is TryBuyForm)
					Ui.Button(form, ++dialogs == 1 ? "Buy" : "Try").PerformClick();
				else
				{
					message = Ui.MessageText(form);
					form.Close();
				}
			}, () => state = registrationCore.PassOrExit());

			Assert.Equal("Please check the Internet connection!", message);
			Assert.Equal(2, dialogs);
			// Try in the second dialog lets the call pass.
			Assert.Equal(RegistrationCore.SelectorStates.Pass, state);
		}

		[Fact]
		public void GetOrderInfoReadsTheOrderAddressOfThePADFile()
		{
			string pad = Path.GetTempFileName();
			File.WriteAllText(pad, "<?xml version=\"1.0\"?><XML_DIZ_INFO><Web_Info><Application_URLs><Application_Order_URL>https://order.example/buy</Application_Order_URL></Application_URLs></Web_Info></XML_DIZ_INFO>");
			RegistrationCore registrationCore = new RegistrationCore(programName, "", "", 14, pad);

			Assert.Equal("https://order.example/buy", registrationCore.GetOrderInfo(pad));
			File.WriteAllText(pad, "<XML_DIZ_INFO/>");
			// A PAD file without the order element gives an empty string.
			Assert.Equal("", registrationCore.GetOrderInfo(pad));
			File.Delete(pad);
			// A missing PAD file gives an empty string as well.
			Assert.Equal("", registrationCore.GetOrderInfo(pad));
		}

		[Fact]
		public void OnceExpiredTryIsDisabledAndClosingTheDialogExits()
		{
			RegistryKey started = Registry.ClassesRoot.CreateSubKey(trialKey + "\\ProxyStubClsid");
			object firstDay = started.GetValue("ClassID");
			bool expiredBefore = Registry.ClassesRoot.OpenSubKey(trialKey + "\\ProxyStubClsid32") != null;
			try
			{
				// A first day 14 days back uses up all 14 trial days and leaves 0.
				started.SetValue("ClassID", RegistrationCore.DateToGuidString(DateTime.Today.AddDays(-14)));
				bool tryEnabled = true;
				string daysLeft = null;
				RegistrationCore.SelectorStates state = RegistrationCore.SelectorStates.Pass;
				Ui.Answering(form =>
				{
					tryEnabled = Ui.Button(form, "Try").Enabled;
					daysLeft = DaysLeft(form);
					Ui.Button(form, "Try").PerformClick();
					// Try is disabled, so its click does nothing; closing the dialog ends the call
					// with Exit.
					form.Close();
				}, () => state = new RegistrationCore(programName, "", "", 14, "").PassOrExit());

				Assert.False(tryEnabled);
				Assert.Equal("0 Days Left", daysLeft);
				Assert.Equal(RegistrationCore.SelectorStates.Exit, state);
			}
			finally
			{
				// The registry is put back as it was found, whether the value existed or not.
				if (firstDay != null)
					started.SetValue("ClassID", firstDay);
				else
					Registry.ClassesRoot.DeleteSubKey(trialKey + "\\ProxyStubClsid");
				if (!expiredBefore)
					Registry.ClassesRoot.DeleteSubKeyTree(trialKey + "\\ProxyStubClsid32", false);
				started.Close();
			}
		}
	}
}
