using ArmDot.Client;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FenveMex
{
	[VirtualizeCode]
	[HideStrings]
	[ObfuscateControlFlow]
	internal class Utilities
	{
		/// <summary>
		/// Null until the first call. ComputeHwid never returns an empty string, so the value is
		/// computed once per process.
		/// </summary>
		private static string _cachedHwid = null;
		private static readonly object _hwidLock = new object();

		/// <summary>
		/// The raw components behind the cached HWID (CPU, MB, BIOS, HDD, MAC, GUID, UUID, WID), kept
		/// for HardwareIdProvider.GetComponentTokens; null until HWID() has run or when it fell back.
		/// </summary>
		internal static IReadOnlyDictionary<string, string> Components { get; private set; }

		public static string HWID()
		{
			// Return cached value if available (multi-component fingerprints are expensive)
			string cached = _cachedHwid;
			// The field is read once into a local so the check and the return see the same value.
			if (!string.IsNullOrEmpty(cached))
			{
				return cached;
			}

			// Concurrent first callers block here, and only one of them runs the expensive
			// collection.
			lock (_hwidLock)
			{
				// Double-check pattern
				if (!string.IsNullOrEmpty(_cachedHwid))
				{
					return _cachedHwid;
				}

				_cachedHwid = ComputeHwid();
				return _cachedHwid;
			}
		}

		private static string ComputeHwid()
		{
			try
			{
				// Each getter swallows its own errors and returns "", so this catch is reached
				// only by failures outside them.
				Dictionary<string, string> components = new Dictionary<string, string>();

				// ─── Collect hardware identifiers ───
				string cpuId = GetProcessorId();
				components["CPU"] = cpuId;

				string motherboardId = GetMotherboardSerial();
				components["MB"] = motherboardId;

				string biosId = GetBIOSSerial();
				components["BIOS"] = biosId;

				string diskId = GetDiskDriveSerial();
				components["HDD"] = diskId;

				string macId = GetPrimaryMACAddress();
				components["MAC"] = macId;

				string machineGuid = GetMachineGuid();
				components["GUID"] = machineGuid;

				string systemUuid = GetSystemUUID();
				components["UUID"] = systemUuid;

				string windowsKey = GetWindowsProductId();
				components["WID"] = windowsKey;

				Components = components;
				return CreateCompositeFingerprint(components);
			}
			catch (Exception)
			{
				// Fallback — truncate to 32 chars
				byte[] fallbackBytes = Encoding.UTF8.GetBytes($"{Environment.MachineName}_{Environment.UserName}_{Environment.OSVersion}");
				// The 32-byte hash encodes to 44 Base64 characters, cut to 32. This path yields a
				// different length and alphabet than the composite path.
				byte[] fallbackHash = SHA256.HashData(fallbackBytes);
				string fallback = Convert.ToBase64String(fallbackHash).Substring(0, 32);
				return fallback;
			}
		}

		private static string GetProcessorId()
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = "wmic",
					Arguments = "cpu get processorid",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (Process process = Process.Start(psi))
				{
					string output = process.StandardOutput.ReadToEnd();
					// The redirected output is read fully before waiting. Waiting first can block
					// if the child fills the pipe.
					process.WaitForExit();

					// Blank lines are dropped so index 1 is the first value row after the header.
					// Only the first device is used when several are listed.
					string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 1)
					{
						return lines[1].Trim();
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetMotherboardSerial()
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = "wmic",
					Arguments = "baseboard get serialnumber",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (Process process = Process.Start(psi))
				{
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 1)
					{
						return lines[1].Trim();
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetBIOSSerial()
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = "wmic",
					Arguments = "bios get serialnumber",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (Process process = Process.Start(psi))
				{
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 1)
					{
						return lines[1].Trim();
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetDiskDriveSerial()
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = "wmic",
					Arguments = "diskdrive get serialnumber",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (Process process = Process.Start(psi))
				{
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 1)
					{
						// Trailing dots are removed from the drive serial.
						return lines[1].Trim().TrimEnd('.');
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetPrimaryMACAddress()
		{
			try
			{
				// Get primary enabled network adapter MAC address
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = "wmic",
					Arguments = "nic where \"NetEnabled=true\" get MACAddress",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (Process process = Process.Start(psi))
				{
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 1)
					{
						// Colon and dash separators are stripped so both MAC notations give the
						// same string.
						return lines[1].Trim().Replace(":", "").Replace("-", "");
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetMachineGuid()
		{
			try
			{
				// Read Windows MachineGuid from registry
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
				{
					// A missing key or value yields "".
					if (key != null)
					{
						object val = key.GetValue("MachineGuid");
						if (val != null)
						{
							string guid = val.ToString() ?? "";
							return guid;
						}
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetSystemUUID()
		{
			try
			{
				// BIOS UUID — reads from SMBIOS
				ProcessStartInfo psi = new ProcessStartInfo
				{
					FileName = "wmic",
					Arguments = "csproduct get uuid",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (Process process = Process.Start(psi))
				{
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 1)
					{
						return lines[1].Trim();
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string GetWindowsProductId()
		{
			try
			{
				// Windows Product ID - stable across sessions
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
				{
					if (key != null)
					{
						object val = key.GetValue("ProductId");
						if (val != null)
						{
							string pid = val.ToString() ?? "";
							return pid;
						}
					}
				}
			}
			catch (Exception)
			{
				// Silently fail
			}

			return "";
		}

		private static string CreateCompositeFingerprint(Dictionary<string, string> components)
		{
			// ─── Build weighted composite fingerprint ───
			// Higher weight = more stable component.
			var weightedComponents = new Dictionary<string, int>
			{
				{ "CPU", 10 },   // Very stable — factory-set
				{ "MB", 9 },     // Very stable — permanent hardware ID
				{ "BIOS", 9 },   // Very stable — permanent hardware ID
				{ "GUID", 8 },   // Windows MachineGuid
				{ "UUID", 8 },   // BIOS UUID — stable
				{ "HDD", 7 },    // Stable drive serial
				{ "MAC", 5 },    // Known issues across Hyper-V/aggregation
				{ "WID", 6 },    // Windows product ID
			};

			var fingerprintBuilder = new StringBuilder();

			// Add components consistently — NOT random shuffle
			// Consistent ordering ensures same hardware always = same fingerprint
			foreach (var entry in weightedComponents.OrderByDescending(p => p.Value))
			{
				// Empty components are skipped entirely. Otherwise a value is repeated weight
				// times; for example, CPU "X" appends "X|" ten times.
				if (components.TryGetValue(entry.Key, out string val) && !string.IsNullOrEmpty(val))
				{
					// Add component multiple times based on its stability weight
					for (int i = 0; i < entry.Value; i++)
						fingerprintBuilder.Append(val).Append("|");
				}
			}

			// Add salt and hash
			string salt = "HWID_SALT_PLACEHOLDER";
			fingerprintBuilder.Append(salt);

			using (SHA256 hasher = SHA256.Create())
			{
				byte[] fingerprintBytes = Encoding.UTF8.GetBytes(fingerprintBuilder.ToString());
				byte[] fingerprintHash = hasher.ComputeHash(fingerprintBytes);
				// URL-safe Base64 without padding: 32 hash bytes give 44 characters, 43 once the
				// single '=' is removed.
				string fingerprint = Convert.ToBase64String(fingerprintHash).Replace("+", "-").Replace("/", "_").Replace("=", "");

				return fingerprint;
			}
		}

		public static async Task<string> GetIPAsync()
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					// A slow or unreachable service ends the request after 5 seconds.
					client.Timeout = TimeSpan.FromSeconds(5);
					string ip = await client.GetStringAsync("http://icanhazip.com");
					ip = ip.Replace("\\r\\n", "").Replace("\\n", "").Trim();
					return ip;
				}
			}
			catch (Exception)
			{
				// Any failure returns the loopback address as the result.
				return "127.0.0.1";
			}
		}

		public static string GetIPFast()
		{
			try
			{
				var task = GetIPAsync();
				// Blocks the caller for at most 1 second, less than the 5-second request timeout.
				// On timeout the request keeps running and its result is discarded.
				if (task.Wait(TimeSpan.FromSeconds(1)))
				{
					return task.Result;
				}
				return "127.0.0.1";
			}
			catch (Exception)
			{
				return "127.0.0.1";
			}
		}
	}
}
