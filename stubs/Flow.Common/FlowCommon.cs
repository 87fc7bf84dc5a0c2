// Stand-in for the Flow libraries: Flow.Common.SerialEnum, ReaderUtils.FlowRemotePreferences and
// RMUtility.Encryption, with the members DMan calls.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Flow.Common
{
    public static class SerialEnum
    {
        public enum Product
        {
            Unknown = 0,
            VEEPLAY,
            SAS
        }
    }
}

namespace ReaderUtils
{
    public static class FlowRemotePreferences
    {
        /// <summary>One preference as IRemotePreferences.GetPreferenceKeys returns it.</summary>
        [DataContract(Name = "RemotePreferenceItem", Namespace = "http://schemas.datacontract.org/2004/07/ReaderUtils")]
        public class RemotePreferenceItem
        {
            [DataMember]
            public string Key { get; set; }

            [DataMember]
            public string Value { get; set; }
        }
    }
}

namespace RMUtility
{
    /// <summary>AES with the caller's key and initialisation vector.</summary>
    public class Encryption : IDisposable
    {
        private readonly Aes aes = Aes.Create();

        public Encryption(byte[] key, byte[] iv)
        {
            aes.Key = key;
            aes.IV = iv;
        }

        public byte[] Encrypt(byte[] data)
        {
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>With quiet set, data that does not decrypt gives null instead of an exception.</summary>
        public byte[] Decrypt(byte[] data, bool quiet)
        {
            try
            {
                using (ICryptoTransform transform = aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (CryptographicException) when (quiet)
            {
                return null;
            }
        }

        public void Dispose()
        {
            aes.Dispose();
        }
    }
}
