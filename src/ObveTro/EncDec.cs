using System;
using System.IO;
using System.Security.Cryptography;

namespace ObveTro
{
	/// <summary>
	/// Rijndael encryption of byte buffers, the same cipher FileManager uses for the note body.
	/// </summary>
	public class EncDec
	{
		public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
		{
			using (Rijndael rijndael = Rijndael.Create())
				return Transform(data, rijndael.CreateEncryptor(key, iv));
		}

		/// <summary>
		/// A wrong key throws CryptographicException.
		/// </summary>
		public static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
		{
			using (Rijndael rijndael = Rijndael.Create())
				return Transform(data, rijndael.CreateDecryptor(key, iv));
		}

		private static byte[] Transform(byte[] data, ICryptoTransform transform)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (CryptoStream crypto = new CryptoStream(ms, transform, CryptoStreamMode.Write))
				{
					crypto.Write(data, 0, data.Length);
					crypto.FlushFinalBlock();
				}
				return ms.ToArray();
			}
		}
	}
}
