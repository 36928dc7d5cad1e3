/*
 * Decides whether the host program may run, keeping its licence state as values under
 * HKEY_CLASSES_ROOT\Interface keys whose names come from StringToGuidString of the program name.
 * The constructor writes a registered marker when the supplied code equals Encoder of program name
 * plus user name. PassOrExit then asks GetCurrentRegistrationState, which reads that marker, a
 * stored first-use date and an expired marker. It shows TryBuyForm until the user is registered,
 * picks Try, or leaves the dialog with no choice. Dates and markers are stored as GUID-shaped
 * strings made by DateToGuidString and StringToGuidString, and read back by GuidStringToDate or by
 * string comparison.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Globalization;

namespace Registration
{
	/// <summary>
	/// Registration Algoritm for Library Projects
	/// </summary>
	public class RegistrationCore
	{
		/// <summary>
		/// Registered is reported only when the TypeLib marker matches; otherwise the expired state
		/// depends on the ProxyStubClsid32 marker.
		/// </summary>
		public enum RegistrationStates {UnregisteredTrialNotExpired, UnregisteredTrialExpired, Registered};
		/// <summary>
		/// Pass lets the caller continue; Exit is returned when the dialog closes with no button
		/// chosen.
		/// </summary>
		public enum SelectorStates {Pass, Exit};

		/// <summary>
		/// Kept across iterations of the PassOrExit loop and rebuilt only when it is null or
		/// disposed.
		/// </summary>
		private TryBuyForm tryBuyForm;
		private string programName;
		private int trialPeriodInDays;
		/// <summary>
		/// Address of the XML document read by GetOrderInfo when Buy is pressed.
		/// </summary>
		private string padURL;
				
		public RegistrationCore(string programName, string userName, string regCode, int trialPeriodInDays, string padURL) 
		{
			this.programName = programName;
			this.trialPeriodInDays = trialPeriodInDays;
			this.padURL = padURL;

			// The code must match exactly, case included; a mismatch writes nothing and does not
			// clear an earlier registration.
			if( regCode == Registration.RegistrationCore.Encoder(programName + userName) ) 
			{
				RegistryKey typeLibKey = Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(programName) + "\\TypeLib");
				// An existing TypeLib key keeps its value, so the marker is written only when the
				// key is first created.
				if( typeLibKey == null ) 
				{
					typeLibKey = Registry.ClassesRoot.CreateSubKey("Interface\\" + StringToGuidString(programName) + "\\TypeLib");
					typeLibKey.SetValue("ClassID", StringToGuidString("Registered"));
				}
			}
		}
		
		/// <summary>
		/// Returns the inner text of the first Application_Order_URL element in the XML at padURL.
		/// Any failure gives "", because the empty catch swallows it: an unreachable address,
		/// malformed XML, or a missing element, whose indexer result is null and throws on
		/// InnerText. The parameter hides the field, and PassOrExit passes the field.
		/// </summary>
		public string GetOrderInfo(string padURL)
		{
			string padStr = "";

			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				// With null resolvers and DTDs ignored, loading does not fetch external DTDs or
				// entities named by the document.
				xmlDocument.XmlResolver = null;
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				readerSettings.DtdProcessing = DtdProcessing.Ignore;
				readerSettings.XmlResolver = null;
				using(XmlReader xmlReader = XmlReader.Create(padURL, readerSettings))
				{
					xmlDocument.Load(xmlReader);
				}
				XmlNodeList applicationNodeList = xmlDocument.GetElementsByTagName("Application_Order_URL");
				padStr = applicationNodeList[0].InnerText;
			}
			catch{}
			return padStr;
		}

		/// <summary>
		/// Each pass re-reads the registry state, so a registration recorded while the dialog was
		/// open is seen on the next pass. Try passes; no choice exits; Buy opens the order page or
		/// warns, then loops to show the dialog again.
		/// </summary>
		public SelectorStates PassOrExit()
		{
			while(true)
			{
				if(GetCurrentRegistrationState() == RegistrationStates.Registered)
				{
					return SelectorStates.Pass;
				}
				if(tryBuyForm == null || tryBuyForm.IsDisposed)
				{
					tryBuyForm = new TryBuyForm(programName, trialPeriodInDays, 
										GetSoftwareUseTimeInDays(), GetCurrentRegistrationState());
				}
				else
				{
					// Clear resets Button to None, so a click from the previous showing is not
					// read again when this showing ends without one.
					tryBuyForm.Clear();
				}
				tryBuyForm.ShowDialog();
				switch(tryBuyForm.Button)
				{
					case Registration.TryBuyForm.Buttons.None:
						return SelectorStates.Exit;
					case Registration.TryBuyForm.Buttons.Try:
						return SelectorStates.Pass;
					case Registration.TryBuyForm.Buttons.Buy:
						string padStr = GetOrderInfo(padURL);
						// Only an http or https address is handed to Process.Start, which opens it
						// with the shell's default handler. The empty string from a failed
						// GetOrderInfo, or any other text, shows the warning instead.
						if(padStr != "" && (padStr.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
											padStr.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
						{
							Process.Start(padStr);
						}
						else
						{
							MessageBox.Show("Please check the Internet connection!", "Warning",
											MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						// Buy leaves the switch without returning, so the while loop shows the
						// dialog again.
						break;
				}
			}
		}

		/// <summary>
		/// The trial check runs only when the program is not registered. Through
		/// GetSoftwareUseTimeInDays and IsTrialPeriodExpired, it can also create registry keys.
		/// </summary>
		private RegistrationStates GetCurrentRegistrationState()
		{
			RegistrationStates currentRegistrationState = RegistrationStates.UnregisteredTrialNotExpired;
			if(IsRegistered())
			{
				currentRegistrationState = RegistrationStates.Registered;
			}
			else
			{
				if(IsTrialPeriodExpired())
				{
					currentRegistrationState = RegistrationStates.UnregisteredTrialExpired;
				}
				else
				{
					currentRegistrationState = RegistrationStates.UnregisteredTrialNotExpired;
				}
			}
			return currentRegistrationState;
		}

		/// <summary>
		/// A missing key or value yields null from the cast, which does not match, so the result is
		/// false.
		/// </summary>
		private bool IsRegistered()
		{
			bool isRegistered = false;
			RegistryKey typeLibKey = Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(programName) + "\\TypeLib");
			if(typeLibKey != null)
			{
				string typeLibStr = (string)typeLibKey.GetValue("ClassID");
				if( typeLibStr == StringToGuidString("Registered") ) 
				{
					isRegistered = true;
				}
			}
			return isRegistered;
		}

		/// <summary>
		/// Once use time reaches the trial length, the expired marker is written and later calls
		/// read the marker, not the date. Example: trial 14, first use 1 March, today 15 March
		/// gives 14 &gt;= 14, so the marker is written.
		/// </summary>
		private bool IsTrialPeriodExpired()
		{
			bool isPeriodExpired = false;
		   
			// Called before the key check, so the first-use date is recorded even on the first
			// run.
			bool thresholdUseTime = 
							GetSoftwareUseTimeInDays() >= trialPeriodInDays;
			
			RegistryKey proxyStubClsid32Key = 
				Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(programName)
				 + "\\ProxyStubClsid32");

			// The marker is written only when the key does not exist; an existing key with another
			// value is left as it is.
			if(proxyStubClsid32Key == null)
			{
				if(thresholdUseTime)
				{
					proxyStubClsid32Key =
						Registry.ClassesRoot.CreateSubKey("Interface\\" + StringToGuidString(programName) + "\\ProxyStubClsid32");
					proxyStubClsid32Key.SetValue("ClassID", StringToGuidString("Expired"));
				}
			}

			if(proxyStubClsid32Key != null)
			{			
				string proxyStubClsid32KeyStr = (string)proxyStubClsid32Key.GetValue("ClassID");
				if( proxyStubClsid32KeyStr == StringToGuidString("Expired") )
				{
					isPeriodExpired = true;
				}
			}
			return isPeriodExpired;
		}

		/// <summary>
		/// On the first call, today's date is stored; each call then returns whole days from it to
		/// today. Example: stored 1 March, today 15 March gives 14. Setting the clock before the
		/// stored date gives a negative count, which TryBuyForm clamps to 0.
		/// </summary>
		private int GetSoftwareUseTimeInDays()
		{
			int usedDays = 0;
			RegistryKey proxyStubClsidKey = 
				Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(programName)
				 + "\\ProxyStubClsid");
			if(proxyStubClsidKey == null)
			{
				proxyStubClsidKey = 
					Registry.ClassesRoot.CreateSubKey("Interface\\" + StringToGuidString(programName) + "\\ProxyStubClsid");
				proxyStubClsidKey.SetValue("ClassID", DateToGuidString(System.DateTime.Today));
			}
			// A value that is not in DateToGuidString's layout makes GuidStringToDate throw, and
			// nothing here catches it.
			DateTime firstSettingDate = GuidStringToDate( (string)proxyStubClsidKey.GetValue("ClassID") ); 
			System.DateTime todayDate = System.DateTime.Today;
			usedDays = todayDate.Subtract(firstSettingDate).Days;
			return usedDays;
		}

		/// <summary>
		/// Puts 14664 + year in the third group, day + 27 in the first byte of the fourth group,
		/// and month + 58 in the second. The other fields are fixed. Example: 15 March 2024 gives
		/// third group 16688 = 4130 and bytes 42 = 2A and 61 = 3D, so "...-4130-2A3D-...".
		/// </summary>
		public static string DateToGuidString(DateTime dateTime) 
		{
			Guid timeGuid = new Guid(739765647, (short)20816, (short)(14664 + dateTime.Year),
                      (byte)(dateTime.Day + 27), (byte)(dateTime.Month + 58),
                      (byte)0x17, 0xb7, (byte)0x52, 0xac, (byte)0x10, (byte)0x72);
			return "{" + timeGuid.ToString().ToUpper() + "}";
		}

		/// <summary>
		/// Reads the hex fields at the positions DateToGuidString writes, counting the opening
		/// brace as index 0. Example: "4130" gives 16688 - 14664 = 2024, "2A" gives 42 - 27 = 15,
		/// "3D" gives 61 - 58 = 3. A null, short or invalid string throws.
		/// </summary>
		public static DateTime GuidStringToDate(string dateString)
		{
			int year =
				int.Parse(dateString.Substring(15, 4),
						NumberStyles.HexNumber) - 14664;
			int day =
				int.Parse(dateString.Substring(20, 2),
						NumberStyles.HexNumber) - 27;
			int month =
				int.Parse(dateString.Substring(22, 2),
						NumberStyles.HexNumber) - 58;
			return new DateTime(year, month, day);
		}

		public static string StringToGuidString(string theString) 
		{
			string returnStr = "";

			// Empty input returns "", which then names a key under Interface with an empty
			// segment.
			if(theString.Length > 0 ) 
			{	
				string encodedString = Encoder(theString);
				returnStr = "{";
			
				returnStr += "2C17ED8F";
				returnStr += "-";

				// Characters 0 to 11 of the encoded string are read by index, so Encoder must
				// return at least 12 characters. "X" writes each byte in hex without padding.
				returnStr += ((byte)encodedString[0]).ToString("X");
				returnStr += ((byte)encodedString[1]).ToString("X");
				returnStr += "-";

				returnStr += ((byte)encodedString[2]).ToString("X");
				returnStr += ((byte)encodedString[3]).ToString("X");
				returnStr += "-";

				returnStr += ((byte)encodedString[4]).ToString("X");
				returnStr += ((byte)encodedString[5]).ToString("X");
				returnStr += "-";

				returnStr += ((byte)encodedString[6]).ToString("X");
				returnStr += ((byte)encodedString[7]).ToString("X");
				returnStr += ((byte)encodedString[8]).ToString("X");
				returnStr += ((byte)encodedString[9]).ToString("X");
				returnStr += ((byte)encodedString[10]).ToString("X");
				returnStr += ((byte)encodedString[11]).ToString("X");
				returnStr += "}";
			}
			return returnStr;
		}
		
		/// <summary>
		/// For each input character, each of the 12 slots is XORed with its mask, with the
		/// generator entry at the character code, and with the entry at position mod 256. Each slot
		/// then becomes one character. Convert.ToByte throws OverflowException for a character
		/// above 255.
		/// </summary>
		public static string Encoder(string str)
		{		
			// placeholder: 256 generator values of the registration key
			int[] szRamdomNumGen = new int[256];
						
			// placeholder: 12 mask values of the registration key
			int[] szMask =  new int[12];
			
			// placeholder: 12 seed values of the registration key
			int[] szResult = new int[12];

			string encodeStr = "";
			StringBuilder stringBuilder = new StringBuilder();

			// Empty input skips both loops and returns "".
			if(str.Length>0)
			{
				for(int i=0;i<str.Length;i++)
				{
					for(int j=0;j<12;j++)
					{	
						szResult[j] ^= szMask[j];
						szResult[j] ^= szRamdomNumGen[Convert.ToByte(str[i])];
						szResult[j] ^= szRamdomNumGen[i%256];		
					}
				}
				
				for(int i=0;i<12;i++)
				{	
					// Remainder 0 gives a digit, 1 an uppercase letter and 2 a lowercase letter.
					// Example: 7 gives 7 % 26 + 65 = 'H', 9 gives '9', and 11 gives 11 % 26 + 97 =
					// 'l'.
					switch(szResult[i]%3)
					{
						case 0:
						{
							stringBuilder.Append(Convert.ToChar((szResult[i]%10)+48));
							break;
						}
						case 1:
						{
							stringBuilder.Append(Convert.ToChar((szResult[i]%26)+65));
							break;
						}
						case 2:
						{
							stringBuilder.Append(Convert.ToChar((szResult[i]%26)+97));
							break;
						}							
					}	
				}
			}
			encodeStr = stringBuilder.ToString();
			return encodeStr;		
		}		
	}
}
