using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BranoRa
{
    /// <summary>
    /// Keeps a secret, such as the SMTP password in user_alert.config, unreadable in a file: the
    /// text is protected for the current user by the framework's data protection and stored as
    /// base 64.
    /// </summary>
    public static class StringEncrypt
    {
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("BranoRa Reader");

        public static string EncryptString(SecureString input)
        {
            byte[] data = Encoding.Unicode.GetBytes(ToInsecureString(input));
            return Convert.ToBase64String(ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Text that can't be decrypted (empty, or written for another user) gives an empty secret.
        /// </summary>
        public static SecureString DecryptString(string encrypted_data)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted_data), entropy, DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.Unicode.GetString(data));
            }
            catch
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        private static string ToInsecureString(SecureString input)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
