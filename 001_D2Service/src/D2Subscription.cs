using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using Flow.Common;
using RMUtility;
using System.Text;
using System.Xml.Serialization;

namespace D2_Service
{
	public class Subscription
	{
        private string _databasePassword;
        private byte[] _secureDatabasePassword;

        private static readonly byte[] Key =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        private static readonly byte[] Vector = {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00
        };
        private static readonly object cryptoLock = new object();

        public string ID { get; set; }
        public string ServerName { get; set; }
        public string DatabaseUser { get; set; }
        public string DatabaseParameters { get; set; }

        [XmlIgnore()]
        public string DatabasePassword 
        {
            get 
            {
                if (SecureDatabasePassword == null)
                {
                    return null;
                }
                lock (cryptoLock)
                {
                    if (String.IsNullOrEmpty(_databasePassword))
                    {
                        using (var encryption = new Encryption(Key, Vector))
                        {
                            byte[] rawPassword = encryption.Decrypt(SecureDatabasePassword, true);
                            _databasePassword = rawPassword != null ? Encoding.Unicode.GetString(rawPassword) : null;
                        }
                    }
                    return _databasePassword;
                }
            }
            set
            {
                lock (cryptoLock)
                {
                    if (_databasePassword != value)
                    {
                        _databasePassword = value;
                        if (String.IsNullOrEmpty(value))
                        {
                            SecureDatabasePassword = null;
                        }
                        else
                        {
                            using (var encryption = new Encryption(Key, Vector))
                            {
                                SecureDatabasePassword = encryption.Encrypt(Encoding.Unicode.GetBytes(value));
                            }
                        }
                    }
                }
            }
        }

        [XmlElement(nameof(DatabasePassword))]
        public byte[] SecureDatabasePassword
        {
            get
            {
                return _secureDatabasePassword;
            }
            set
            {
                _secureDatabasePassword = value;
                // clear old value so we don't need to decrypt immediately, and as a reset if we failed to decrypt the copy
                _databasePassword = null;
            }
        }
    }

    [XmlRoot("Subscriptions")]
    public class SubscriptionList : List<Subscription>
    {

    }

	public class AddUpdateSubscriptionArgs: EventArgs
	{
		public string ServerName { get; set; }
		public string DatabaseUser { get; set; }
		public string DatabasePassword { get; set; }
		public string DatabaseParameters { get; set; }

		public AddUpdateSubscriptionArgs(string serverName)
		{
			this.ServerName = serverName;
		}

		public AddUpdateSubscriptionArgs(string serverName, string databaseUser, string databasePassword, string databaseParameters)
		{
			this.ServerName = serverName;
			this.DatabaseUser = databaseUser;
			this.DatabasePassword = databasePassword;
			this.DatabaseParameters = databaseParameters;
		}
	}
}
