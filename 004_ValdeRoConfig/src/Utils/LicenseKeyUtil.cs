/*
 * Decodes a base64 license key into a KeyData record. The key begins with a 32-byte AES key and a
 * 128-byte RSA signature over those 32 bytes, which is checked against an embedded public key.
 * Only if the signature holds are the next 16 bytes read as the IV and the rest of the stream
 * decrypted. The plaintext holds a license count, expiry and generation dates, and then tagged
 * properties, which KeyData exposes through typed accessors.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValdeRo.Config.Utils
{
	public class KeyData
	{
		/// <summary>
		/// Boolean properties are stored as these one-letter strings, and any other or missing
		/// value reads as false.
		/// </summary>
		public static string TRUE = "t";
		public static string FALSE = "f";

		public int LicenseCount { get; set; } = 0;
		public DateTime ExpireDate { get; set; }
		public DateTime GenDate { get; set; }
		public string? Licensee
		{
			get => Properties.GetValueOrDefault(KeyProperty.Licensee);
			set => Properties[KeyProperty.Licensee] = value!;
		}

		public Dictionary<KeyProperty, string> Properties { get; } = new Dictionary<KeyProperty, string>();

		private string GetString(bool val) => val ? TRUE : FALSE;

		public bool IsTrial
		{
			get => Properties.GetValueOrDefault(KeyProperty.IsTrial) == TRUE;
			set => Properties[KeyProperty.IsTrial] = GetString(value);
		}

		public bool IsExtension
		{
			get => Properties.GetValueOrDefault(KeyProperty.IsExtension) == TRUE;
			set => Properties[KeyProperty.IsExtension] = GetString(value);
		}
	}

	public class LicenseKeyUtil
	{
		private const int SYM_KEY_LEN = 256;
		//256 bits = 32 bytes
		private const int SYM_KEY_BYTES = 32;

		//1024 bits = 128 bytes
		private const int SIGNATURE_BYTES = 128;

		private static RSAParameters PUBLIC_KEY = new RSAParameters
		{
			Exponent = Convert.FromBase64String("AQAB"),
			Modulus = Convert.FromBase64String("zDrgqkUWuJh9zGxhB1YCC/syTKJOzPLK5GfQsxano5KECqDcwzx05uun9pZOdijJIf1PecrZuQQonMHVNW2gF1ePQpEXLZkLruH1CUFfNZjrOwJKlRiAqcn7cwGp+HJssA1iIv1M/hpUMIZ8ZhtqMmn0rYj3PNygvDiyKx5asoU=")
		};

		/// <summary>
		/// Returns null for an empty key or a failed signature check, while malformed base64 throws
		/// a FormatException.
		/// </summary>
		public static KeyData GetKey(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				return null;
			}

			using var keyStream = new MemoryStream(Convert.FromBase64String(key), writable: false);
			using var reader = new BinaryReader(keyStream);
			var encryptedSymKey = reader.ReadBytes(SYM_KEY_BYTES);

			var signature = reader.ReadBytes(SIGNATURE_BYTES);

			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportParameters(PUBLIC_KEY);
				var validSignature = rsa.VerifyData(encryptedSymKey, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				if (!validSignature)
				{
					return null;
				}
			}

			using Aes aesAlg = Aes.Create();
			aesAlg.KeySize = SYM_KEY_LEN;
			aesAlg.BlockSize = SIGNATURE_BYTES;
			aesAlg.Key = encryptedSymKey;
			aesAlg.Mode = CipherMode.CBC;
			// The IV is read after the key and signature, which leaves the stream at the
			// ciphertext that the CryptoStream reads to its end.
			aesAlg.IV = reader.ReadBytes(16);

			using var decryptor = aesAlg.CreateDecryptor();
			using var cryptoStream = new CryptoStream(keyStream, decryptor, CryptoStreamMode.Read);
			{
				using var outputStream = new MemoryStream();

				cryptoStream.CopyTo(outputStream);
				outputStream.Seek(0, SeekOrigin.Begin);

				var keyData = ReadLicenseData(outputStream);

				return keyData;
			}
		}

		private static KeyData ReadLicenseData(Stream s)
		{
			// leaveOpen keeps the caller's stream open after this reader is disposed.
			using var reader = new BinaryReader(s, Encoding.UTF8, leaveOpen: true);
			var keyData = new KeyData
			{
				LicenseCount = reader.ReadInt32(),
				ExpireDate = DateTime.FromBinary(reader.ReadInt64()),
				GenDate = DateTime.FromBinary(reader.ReadInt64())
			};
			// Each property is a UInt16 id, a UInt16 byte length and that many UTF-8 bytes, read
			// until the stream ends. If an id repeats, the last value wins.
			while (s.Position < s.Length)
			{
				var prop = (KeyProperty)reader.ReadUInt16();
				var valueLength = reader.ReadUInt16();
				var valueBytes = reader.ReadBytes(valueLength);
				var val = Encoding.UTF8.GetString(valueBytes);
				keyData.Properties[prop] = val;
			}

			return keyData;
		}
	}
}
