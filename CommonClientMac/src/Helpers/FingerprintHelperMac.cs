/*
 * Builds a device fingerprint by joining the machine name, platform serial number and user name
 * with hyphens. The result is hashed with SHA-256 into uppercase hex and capped at 256 characters.
 * Errors are logged and leave an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Common.Client.Interfaces;
using Serilog;

namespace Common.Client.Mac.Helpers
{
	public class FingerprintHelperMac : IFingerprintHelper {
		private const int MaxHashLength = 256;

		public FingerprintHelperMac () {
		}

		public string Get()
		{
			string fingerprintHashed = "";
			try {
				fingerprintHashed = GetHash(GetFingerprint());
				Log.Debug("Hashed Fingerprint: " + fingerprintHashed);
			} catch (Exception ex) {
				Log.Error ("An error occurred while retrieving fingerprint", ex);
			}

			if (fingerprintHashed.Length > MaxHashLength) {
				fingerprintHashed = fingerprintHashed.Substring (0, MaxHashLength);
			}

			return fingerprintHashed;
		}

		private static string GetFingerprint()
		{
			var systemInfoHelper = new SystemInfoHelperMac();
			// If the serial lookup fails, the middle part is empty, as in "host--user", and that
			// text is still hashed.
			return systemInfoHelper.GetMachineName() + "-" + systemInfoHelper.GetMachineGuid() + "-" + systemInfoHelper.GetUsername();
		}

		private static string GetHash(string fingerprint)
		{
			if (string.IsNullOrEmpty(fingerprint)) {
				return fingerprint;
			}
			var fingerprintHashed = "";
			try {
				var data = Encoding.UTF8.GetBytes(fingerprint);
				using(var sha256 = new SHA256CryptoServiceProvider())
				{
					var result = sha256.ComputeHash(data);
					foreach (var b in result) {
						// Each byte becomes two uppercase hex digits, so the 32-byte digest yields
						// 64 characters.
						fingerprintHashed += string.Format("{0:X2}", b);
					}
				}
			}
			catch (Exception ex) {
				Log.Error ("An error occurred while hashing fingerprint", ex);
			}
			return fingerprintHashed;
		}
	}
}
