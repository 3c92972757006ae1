using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace WSA.util
{
	internal class StringCipher
	{
		// This constant is used to determine the keysize of the encryption algorithm in bits.
		// We divide this by 8 within the code below to get the equivalent number of bytes.
		private const int keysize = 256;

		static bool legacyMode = false;
		static Type symAlg = null;
		static Type deriveBytes = null;

		// Initialization vector used for the symmetric algorithm (16 bytes).
		static readonly byte[] initVectorBytes = Encoding.UTF8.GetBytes("IV-PLACEHOLDER-0");

		// Salt used for the key derivation.
		static readonly byte[] salt = new byte[]{1, 2, 3, 4, 5, 6, 7, 8};

		public static string Encrypt(string plainText, string passPhrase)
		{
		    // Convert our plaintext into a byte array.
		    // Let us assume that plaintext contains UTF8-encoded characters.
		    byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

		    // First, we must create a password, from which the key will be derived.
		    // This password will be generated from the specified passphrase and 
		    // salt value.
		    DeriveBytes password = getDeriveBytes(passPhrase);
		        
		    // Use the password to generate pseudo-random bytes for the encryption
		    // key. Specify the size of the key in bytes (instead of bits).
		    byte[] keyBytes = password.GetBytes(keysize / 8);

		    // Create uninitialized Rijndael encryption object.
		    using (SymmetricAlgorithm symmetricKey = getSymmetricAlgorithm())
		    {
		        // Generate encryptor from the existing key bytes and initialization 
		        // vector. Key size will be defined based on the number of the key 
		        // bytes.
		        using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
		        {
		            // Define memory stream which will be used to hold encrypted data.
		            using (MemoryStream memoryStream = new MemoryStream())
		            {
		                // Define cryptographic stream (always use Write mode for encryption).
		                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
		                {
		                    // Start encrypting.
		                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

		                    // Finish encrypting.
		                    cryptoStream.FlushFinalBlock();

		                    // Convert our encrypted data from a memory stream into a byte array.
		                    byte[] cipherTextBytes = memoryStream.ToArray();

		                    // Convert encrypted data into a base64-encoded string.
		                    string cipherText = Convert.ToBase64String(cipherTextBytes);

		                    // Return encrypted string.
		                    return cipherText;
		                }
		            }
		        }
		    }
		}

		public static void setLegacyMode(bool mode)
		{
			legacyMode = mode;
		}

		public static string Decrypt(string cipherText, string passPhrase)
		{
			// Convert our ciphertext into a byte array.
			byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            // First, we must create a password, from which the key will be 
            // derived. This password will be generated from the specified 
            // passphrase and salt value.
            DeriveBytes password = getDeriveBytes(passPhrase);
            
            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = password.GetBytes(keysize / 8);

            using (SymmetricAlgorithm symmetricKey = getSymmetricAlgorithm())
            {
                // Generate decryptor from the existing key bytes and initialization 
                // vector. Key size will be defined based on the number of the key 
                // bytes.
                using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                {
                    // Define memory stream which will be used to hold encrypted data.
                    using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                    {
                        // Define cryptographic stream (always use Read mode for decryption).
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            // Since at this point we don't know what the size of decrypted data
                            // will be, allocate the buffer long enough to hold ciphertext;
                            // plaintext is never longer than ciphertext.
                            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

                            // Start decrypting.
                            // A single Read may return only part of the text, so read until the end.
                            int decryptedByteCount = 0, read;
                            while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                            {
                                decryptedByteCount += read;
                            }

                            // Convert decrypted data into a string. 
                            // Let us assume that the original plaintext string was UTF8-encoded.
                            string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

                            // Return decrypted string.   
                            return plainText;
                        }
                    }
                }
            }
		}

		private static SymmetricAlgorithm getSymmetricAlgorithm()
		{
			if (legacyMode)
			{
				if (symAlg == null)
				{
					symAlg = Type.GetType("System.Security.Cryptography.RijndaelManaged,mscorlib");
				}

				return (SymmetricAlgorithm)Activator.CreateInstance(symAlg);
			}
			else
			{
		        return new AesManaged();
			}
		}

		private static DeriveBytes getDeriveBytes(string pass)
		{
			if (legacyMode)
			{
				if (deriveBytes == null)
				{
					deriveBytes = Type.GetType("System.Security.Cryptography.PasswordDeriveBytes,mscorlib");
				}

				return (DeriveBytes)Activator.CreateInstance(deriveBytes, new object[] {pass, null});
			}
			else
			{
				return new Rfc2898DeriveBytes (pass, salt);
			}
		}
	}
}
