// Stand-in for Windows CryptoAPI's key derivation, which Mono's PasswordDeriveBytes.CryptDeriveKey
// does not offer (it throws NotSupportedException). Compiled into the execution tool only on
// non-Windows builds, where it takes the framework class's place in Helper by name. It derives the
// key as CryptoAPI documents CryptDeriveKey: the password is hashed; when the key is longer than
// the hash, the hash is XORed into a 64-byte buffer of 0x36 and another of 0x5C, each buffer is
// hashed, and the key is taken from the start of the two results joined.
using System;
using System.Security.Cryptography;

namespace ExecutionTool.Common
{
    public class PasswordDeriveBytes : System.Security.Cryptography.PasswordDeriveBytes
    {
        private readonly byte[] password;

        public PasswordDeriveBytes(byte[] password, byte[] salt)
            : base(password, salt)
        {
            this.password = (byte[])password.Clone();
        }

        public new byte[] CryptDeriveKey(string algname, string alghashname, int keySize, byte[] rgbIV)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(alghashname))
            {
                byte[] baseData = hash.ComputeHash(this.password);
                int keyLength = keySize / 8;
                if (keyLength <= baseData.Length)
                {
                    return Slice(baseData, keyLength);
                }

                byte[] first = hash.ComputeHash(Pad(baseData, 0x36));
                byte[] second = hash.ComputeHash(Pad(baseData, 0x5C));
                var joined = new byte[first.Length + second.Length];
                Buffer.BlockCopy(first, 0, joined, 0, first.Length);
                Buffer.BlockCopy(second, 0, joined, first.Length, second.Length);
                return Slice(joined, keyLength);
            }
        }

        private static byte[] Pad(byte[] baseData, byte fill)
        {
            var buffer = new byte[64];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)(fill ^ (i < baseData.Length ? baseData[i] : 0));
            }

            return buffer;
        }

        private static byte[] Slice(byte[] data, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(data, 0, result, 0, length);
            return result;
        }
    }
}
