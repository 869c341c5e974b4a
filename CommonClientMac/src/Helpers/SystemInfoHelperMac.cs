/*
 * Reports machine, user, OS and screen details on macOS. Screen sizes come from the main screen's
 * frame in points and are truncated to int. The machine id is the platform serial number, parsed
 * from the output of the ioreg tool. Any failure while reading it is logged, and an empty string
 * is returned.
 */
using System;
using Foundation;

using AppKit;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Common.Client.Interfaces;
using Serilog;

namespace Common.Client.Mac.Helpers
{
	public class SystemInfoHelperMac : ISystemInfoHelper {
		public object RegRead (string keyName, string valueName, object defaultValue) {
			return string.Empty; //not implemented
		}
		public void RegWrite (string keyName, string valueName, Object value, object rawValueKind) {
			//not implemented
		}

		public void RegDelete (Object rawKey, string keyPath, string valueName) {
			//not implemented
		}

		public string GetOsVersionName(Action<string> log)
		{
			return Environment.OSVersion.ToString();
		}

		public int GetMainScreenWidth () {
			return (int)NSScreen.MainScreen.Frame.Width;
		}

		public int GetMainScreenHeight () {
			return (int)NSScreen.MainScreen.Frame.Height;
		}

		public int GetNumberOfMonitors () {
			return NSScreen.Screens.Length;
		}

		public string GetMachineName()
		{
			return Environment.MachineName;
		}

		public string GetUsername()
		{
			return Environment.UserName;
		}

		public string GetMachineGuid()
		{
			string output = string.Empty;
			// Captures the non-whitespace text inside the quotes that follow the serial-number
			// key.
			Regex re = new Regex("\"IOPlatformSerialNumber\" = \"(\\S+)\"");
			try{
				using (var proc = new Process ()) {
					proc.StartInfo = new ProcessStartInfo ("/usr/sbin/ioreg", "-c IOPlatformExpertDevice") {
						UseShellExecute = false,
						RedirectStandardOutput = true
					};
					proc.Start ();
					// If nothing matches, Captures[0] throws, the catch below logs it, and output
					// stays empty. Standard output is read to the end before WaitForExit so that
					// the child process never blocks on a full pipe.
					output = re.Match(proc.StandardOutput.ReadToEnd()).Groups[1].Captures[0].Value;
					proc.WaitForExit ();
				}
			}catch(Exception ex) {
				Log.Error ("Failed to retrieve Machine Guid", ex);
			}
			return output;
		}
	}
}
