/*
 * Encrypts and decrypts byte arrays with DPAPI at machine scope with a fixed entropy, so any
 * account on this machine can decrypt them but another machine cannot.
 */
using System.Security.Cryptography;

namespace Model
{
    /// <summary>
    /// Protects stored secrets with the machine's data protection key.
    /// </summary>
    public static class StringEncryptor
    {
        private static readonly byte[] Entropy = { 0x50, 0x44, 0x69, 0x73, 0x74, 0x72, 0x69, 0x62 };

        public static byte[] Encrypt(byte[] data)
        {
            return ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        }

        public static byte[] Decrypt(byte[] data)
        {
            // An empty array is returned unchanged, without calling Unprotect.
            return data.Length == 0 ? data : ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
        }
    }
}
