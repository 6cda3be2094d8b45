using ArmDot.Client;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace FenveMex
{
	[VirtualizeCode]
	[HideStrings]
	[ObfuscateControlFlow]
	internal class Security
	{
		/// <summary>
		/// SHA-256 of the UTF-8 bytes as 64 lowercase hex characters: 32 bytes, two digits each,
		/// dashes removed.
		/// </summary>
		public static string CalculateResponseHash(string data)
		{
			using (SHA256 val = SHA256.Create())
			{
				byte[] bytes = Encoding.UTF8.GetBytes(data);
				return BitConverter.ToString(val.ComputeHash(bytes)).Replace("-", "").ToLower();
			}
		}

		/// <summary>
		/// Same 64-character format over the file contents, read as a stream. Throws if the file
		/// cannot be opened.
		/// </summary>
		public static string CalculateFileHash(string filename)
		{
			using (SHA256 val = SHA256.Create())
			{
				using (FileStream inputStream = File.OpenRead(filename))
				{
					return BitConverter.ToString(val.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant();
				}
			}
		}
	}
}
