/*
 * Converts configuration text to and from its stored form. Writing uses DPAPI with machine scope
 * and fixed entropy, then Base64. Reading tries DPAPI first; if that throws a
 * CryptographicException, it falls back to AES with a key and IV derived from a password and salt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Core.Configuration
{
	public class ConfigurationSecurity
	{

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private static readonly byte[] keySaltBytes = Encoding.UTF8.GetBytes("KEY_SALT_PLACEHOLDER");
		private static readonly byte[] entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
		public static string EncryptData(string clearText)
		{
			return Convert.ToBase64String(EncryptDPAPI(clearText));
		}

		public static string DecryptData(string cipherText, string password)
		{
			byte[] decrypted;
			try
			{

				// Machine-scope data can only be unprotected on the machine that protected it;
				// anything else throws and takes the fallback path.
				decrypted = DecryptDPAPI(cipherText);
				return Encoding.UTF8.GetString(decrypted);
			}
			catch (CryptographicException)
			{
				byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
				byte[] cipherData = Convert.FromBase64String(cipherText);
				// The key takes the first 32 derived bytes and the IV the next 16, so the order of
				// these calls matters.
				PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(passwordBytes, keySaltBytes);
				decrypted = Decrypt(cipherData, passwordDeriveBytes.GetBytes(32), passwordDeriveBytes.GetBytes(16));
				// Fallback plaintext is decoded as UTF-16, while DPAPI plaintext is decoded as
				// UTF-8.
				return Encoding.Unicode.GetString(decrypted);
			}
		}

		public static byte[] EncryptDPAPI(string clearText)
		{
			return ProtectedData.Protect(Encoding.UTF8.GetBytes(clearText), entropy, DataProtectionScope.LocalMachine);
		}

		public static byte[] DecryptDPAPI(string encryptedText)
		{
			return ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), entropy, DataProtectionScope.LocalMachine);
		}

		private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
		{
			using (AesCryptoServiceProvider AES = new AesCryptoServiceProvider())
			{
				AES.Key = Key;
				AES.IV = IV;
				using (MemoryStream memoryStream = new MemoryStream())
				{
					using (CryptoStream cryptoStream = new CryptoStream(memoryStream, AES.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cryptoStream.Write(cipherData, 0, cipherData.Length);
						cryptoStream.Close();
						return memoryStream.ToArray();
					}
				}
			}
		}
	}
}
