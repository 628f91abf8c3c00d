/*
 * Encrypts text with a passphrase and decrypts it again, and makes random strings. encrypt turns
 * UTF-8 text into Base64 Rijndael ciphertext in CBC mode, and decrypt reverses it. Both methods
 * derive a 32-byte key from the passphrase in the same way and use the same fixed IV, so text only
 * comes back with the passphrase that encrypted it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Supertitle
{
	public static class Encryption
	{
		/// <summary>
		/// encrypt and decrypt both use this IV, so changing it makes text that is already stored
		/// unreadable.
		/// </summary>
		private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("vQPKg/Bh$ÖRrQ?$E");
		/// <summary>
		/// The key size is in bits: 256 / 8 gives the 32 key bytes taken from the derivation.
		/// </summary>
		private const int keySize = 256;

		/// <summary>
		/// Each character comes from four random bytes read as an unsigned int, taken modulo the
		/// alphabet length to pick an index; a length of 0 gives an empty string.
		/// </summary>
		public static string getRandomString(int length)
		{
			StringBuilder builder = new StringBuilder();

			string randomChars = "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvw!öäüÖÄÜß\"§$%&/()=?*#-";

			using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
			{
				byte[] buffer = new byte[4];
				for (int i = 0; i < length; i++)
				{
					random.GetBytes(buffer);
					builder.Append(randomChars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)randomChars.Length)]);
				}
			}

			return builder.ToString();
		}

		public static string encrypt(string plainText, string passPhrase)
		{
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
			using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
			{
				byte[] keyBytes = password.GetBytes(keySize / 8);
				using (RijndaelManaged symmetricKey = new RijndaelManaged())
				{
					symmetricKey.Mode = CipherMode.CBC;
					using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
							{
								cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
								// FlushFinalBlock writes the padded last block; without it the
								// Base64 output would lack the final block.
								cryptoStream.FlushFinalBlock();
								return Convert.ToBase64String(memoryStream.ToArray());
							}
						}
					}
				}
			}
		}

		public static string decrypt(string cipherText, string passPhrase)
		{
			byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
			using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
			{
				byte[] keyBytes = password.GetBytes(keySize / 8);
				using (RijndaelManaged symmetricKey = new RijndaelManaged())
				{
					symmetricKey.Mode = CipherMode.CBC;
					using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
					{
						using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
							{
								// Padded CBC plaintext is never longer than its ciphertext, so
								// this buffer is always large enough.
								byte[] plainTextBytes = new byte[cipherTextBytes.Length];
								// A read may return less than is left, so it goes on until the end.
								int decryptedByteCount = 0;
								int read;
								while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
								{
									decryptedByteCount += read;
								}
								// Only the bytes actually read are decoded, so the padding and the
								// unused end of the buffer never reach the string.
								return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
							}
						}
					}
				}
			}
		}
	}
}
