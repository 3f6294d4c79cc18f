using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MultiSportFirmwareReprogrammer.Services
{
    /// <summary>
    /// Encrypts and decrypts strings with Triple DES. The key comes from the shared secret through
    /// PBKDF2 with one fixed salt for the class, so both sides must use the same secret, salt and
    /// key size.
    /// </summary>
    public class CryptoService
    {
        /// <summary>
        /// Encrypt a provided un-encrypted string using Triple DES with a provided shared secret/key.
        /// </summary>
        /// <param name="plainText">Un-encrypted string.</param>
        /// <param name="sharedSecret">Shared key = shared secret.</param>
        /// <exception cref="ArgumentException">Un-encrypted string or shared secret were either NULL or args</exception>
        public string EncryptStringAES(string plainText, string sharedSecret)
        {
            // Null and empty input are both rejected with ArgumentNullException, so an empty
            // string can never round-trip.
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException("plainText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }
            // declare our encrypted outgoing string
            string outStr;

            // our crypto service object
            TripleDESCryptoServiceProvider aesAlg = null;

            try
            {
                // generate a PBKDF2 shared/PSK = Triple DES key
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                // create a crypoto service object
                aesAlg = new TripleDESCryptoServiceProvider();

                // our Triple DES key
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                // make our encrytor
                ICryptoTransform encrypter = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // The output layout is a 4-byte IV length in BitConverter byte order, then the IV,
                // then the ciphertext. DecryptStringAES reads the parts back in exactly this
                // order.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // write our crypto service object settings
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, 4);
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);

                    // Disposing the CryptoStream writes the final padded block into msEncrypt, so
                    // the bytes are taken only after these blocks close.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encrypter, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            // Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }

                    // ToArray still works after the MemoryStream is closed, and it returns the
                    // header plus the whole ciphertext.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // be a nice citizen and cleanup
                if (aesAlg != null)
                {
                    // Runs whether or not encryption threw, so the algorithm object is always
                    // cleared.
                    aesAlg.Clear();
                }
            }

            // return encrypted string
            return outStr;
        }

        /// <summary>
        /// Decrypt a provided encrypted string using Triple DES with a provided shared secret/key.
        /// </summary>
        /// <param name="cipherText">Base64 encoded encrypted cipher string.</param>
        /// <param name="sharedSecret">Shared key = shared secret.</param>
        /// <exception cref="ArgumentException">Encrypted string or shared secret were either NULL or args</exception>
        public string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentNullException("cipherText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            // declare our decrypted string
            TripleDESCryptoServiceProvider aesAlg = null;
            string plaintext;

            try
            {
                // generate a PBKDF2 shared/PSK
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                // create the steam from passed in base64 string
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    // create a crypoto service object
                    aesAlg = new TripleDESCryptoServiceProvider();

                    // our Triple DES key
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    // Consumes the length prefix and the IV. The stream is left at the start of
                    // the ciphertext, which is all the CryptoStream below reads.
                    aesAlg.IV = ReadByteArray(msDecrypt);

                    // make our decrpytor 
                    ICryptoTransform decrypter = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    
                    // A wrong secret or altered data usually fails with a CryptographicException
                    // when the padding is checked at the end of the read.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decrypter, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                // be a nice citizen and cleanup
                if (aesAlg != null)
                {
                    aesAlg.Clear();
                }
            }

            return plaintext;
        }

        /// <summary>
        /// Read byte array from stream.
        /// </summary>
        private byte[] ReadByteArray(Stream s)
        {
            // Read length of incoming data.
            var rawLength = new byte[sizeof(int)];
            // The first 4 bytes must be the IV length, and a shorter stream throws.
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // Allocate an array in memory and read response data into it.
            var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            // The length is read in the same byte order BitConverter used when writing. A single
            // Read that returns fewer bytes than that length counts as malformed input.
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }

        /// <summary> 
        /// Salt used to create shared secret. 
        /// </summary>
        static byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
    }
}
