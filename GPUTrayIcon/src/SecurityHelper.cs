/*
 * Encrypts and decrypts strings with AES in CBC mode with PKCS7 padding, using a key and IV fixed
 * in this class; ciphertext travels as Base64 text. create_encrypted_string and
 * create_decrypted_string are inverses, so decrypting what encryption produced returns the
 * original UTF-8 text.
 */
namespace GPUTrayIcon
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using System.Windows.Forms;

	public class SecurityHelper
	{
		/// <summary>
		/// Key and IV are used as the UTF-8 bytes of these strings, so their byte lengths must stay
		/// valid AES key and block sizes. Changing either makes earlier ciphertext undecryptable.
		/// </summary>
		private static readonly string _key = "PLACEHOLDER_AES_KEY_32_BYTES____";
		private static readonly string _iv = "PLACEHOLDER_IV16";

		public static string create_encrypted_string(string source)
		{
			return SecurityHelper.EncryptAES256(source, SecurityHelper._key, SecurityHelper._iv);
		}

		public static string create_decrypted_string(string encryptData)
		{
			return SecurityHelper.DecryptAES256(encryptData, SecurityHelper._key, SecurityHelper._iv);
		}

		private static string EncryptAES256(string source, string key, string iv)
		{
			string encryptData;

			byte[] sourceBytes = Encoding.UTF8.GetBytes(source);

			RijndaelManaged rm = new RijndaelManaged
			{
				Key = Encoding.UTF8.GetBytes(key),
				IV = Encoding.UTF8.GetBytes(iv),
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			};

			ICryptoTransform ct = rm.CreateEncryptor();
			// The whole input is encrypted in one TransformFinalBlock call; PKCS7 pads the output
			// to a multiple of 16 bytes.
			encryptData = Convert.ToBase64String(ct.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length));

			return encryptData;
		}

		/// <summary>
		/// decrypt by AES256
		/// </summary>
		private static string DecryptAES256(string encryptData, string key, string iv)
		{
			string source;

			// Malformed Base64 throws FormatException, and a wrong key or damaged data usually
			// throws CryptographicException; neither is caught here.
			byte[] encryptBytes = Convert.FromBase64String(encryptData);

			RijndaelManaged rm = new RijndaelManaged
			{
				Key = Encoding.UTF8.GetBytes(key),
				IV = Encoding.UTF8.GetBytes(iv),
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			};

			ICryptoTransform ct = rm.CreateDecryptor();
			source = Encoding.UTF8.GetString(ct.TransformFinalBlock(encryptBytes, 0, encryptBytes.Length));

			return source;
		}
	}
}
