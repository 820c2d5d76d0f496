/*
 * Encrypts or decrypts a whole stream with Rijndael in CBC mode, using a key derived from a
 * caller's password. Both directions build the same transform from the shared static settings at
 * the bottom of the class: the salt and vector strings become ASCII bytes, the password is
 * stretched with PasswordDeriveBytes, and the key plus vector feed CreateEncryptor or
 * CreateDecryptor. Data is then pumped in 4096-byte chunks through a CryptoStream.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace BranoRa
{
    public class Crypto
    {
        // Encrypt a stream into other stream.
        public static void Encrypt(Stream plain, Stream cipher, string Password, int version)
        {
            try
            {
                // Convert strings into byte arrays.
                byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);

                // A new PasswordDeriveBytes is built on every call, so the same password and
                // settings give the same key in Encrypt and Decrypt; with KeySize at 128 the key
                // below is 16 bytes.
                PasswordDeriveBytes keyGen = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations);
                byte[] buffer = new byte[4096]; // a buffer to read blocks of data from the plain stream

                // Generate encryption key. (KeySize is in bits)
                byte[] keyBytes = keyGen.GetBytes(KeySize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initialVectorBytes);

                // Construct cipher stream in write mode
                CryptoStream encryptStream = new CryptoStream(cipher, encryptor, CryptoStreamMode.Write);

                int local_size_read;
                // Copies until Read returns 0; the encryptor holds back any partial block until
                // the final flush pads and writes it.
                while ((local_size_read = plain.Read(buffer, 0, buffer.Length)) > 0)
                    encryptStream.Write(buffer, 0, local_size_read);

                // Finish encryption process and close stream.
                encryptStream.FlushFinalBlock();
                // Closing the CryptoStream also closes the cipher stream passed in, so callers
                // cannot keep writing to it afterwards.
                encryptStream.Close();
                symmetricKey.Clear();
            }
            catch
            {
                throw;
            }
        }

        // Decrypt a stream into other stream.
        public static void Decrypt(Stream cipher, Stream plain, string Password, int version)
        {
            try
            {
                // Convert strings into byte arrays.
                byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);

                PasswordDeriveBytes keyGen = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations);
                byte[] buffer = new byte[4096]; // a buffer to read blocks of data from the cipher

                // Generate decryption key. (KeySize is in bits)
                byte[] keyBytes = keyGen.GetBytes(KeySize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;

                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes);

                // Construct cipher stream in read mode
                CryptoStream decryptStream = new CryptoStream(cipher, decryptor, CryptoStreamMode.Read);

                int local_size_read;
                // Pulls decrypted bytes out of the cipher stream; padding is stripped from the
                // last block, so the plain output is shorter than the input.
                while ((local_size_read = decryptStream.Read(buffer, 0, buffer.Length)) > 0)
                    plain.Write(buffer, 0, local_size_read);

                // Finish decryption process and close stream. Reading to the end has already
                // transformed the final block.
                if (!decryptStream.HasFlushedFinalBlock)
                    decryptStream.FlushFinalBlock();
                decryptStream.Close();
                symmetricKey.Clear();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Shared by both directions; changing any of these makes data encrypted earlier
        /// unreadable.
        /// </summary>
        static String HashAlgorithm = "SHA1";
        static String Salt = "81136279328052531";
        static String InitialVector = "980708130645409716";
        static int PasswordIterations = 3;
        static int KeySize = 128;
    }
}
