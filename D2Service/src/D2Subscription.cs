/*
 * Holds subscription settings in two forms: the serializable Subscription, which stores its
 * password encrypted for XML, and the runtime D2Subscription, which takes its settings from the
 * preferences sent by the Flow server. SubscriptionConnection reads server, port and database name
 * through D2Subscription.GetPreference, and the login from the subscription itself, to build a
 * MySQL connection string. D2SubscriptionOptions lists the option names that the
 * SubscriptionOptions preference can turn on.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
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
        /// <summary>
        /// Plain-text cache of the password. It is null until first decrypted and is reset whenever
        /// the encrypted bytes are replaced.
        /// </summary>
        private string _databasePassword;
        private byte[] _secureDatabasePassword;

        /// <summary>
        /// Key and Vector are passed to Encryption in both directions; changing either one means
        /// previously saved SecureDatabasePassword bytes no longer decrypt to the original
        /// password.
        /// </summary>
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
        /// <summary>
        /// Static, so encryption and decryption are serialized across every Subscription instance,
        /// not just within one object.
        /// </summary>
        private static readonly object cryptoLock = new object();

        public string ID { get; set; }
        public string ServerName { get; set; }
        public string DatabaseUser { get; set; }
        public string DatabaseParameters { get; set; }

        /// <summary>
        /// Not serialized itself; the XML carries only the encrypted bytes through
        /// SecureDatabasePassword.
        /// </summary>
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
                    // Decrypts lazily on first read and caches the text. If decryption returns
                    // null the cache stays empty, and the next read tries again.
                    if (String.IsNullOrEmpty(_databasePassword))
                    {
                        using (var encryption = new Encryption(Key, Vector))
                        {
                            byte[] rawPassword = encryption.Decrypt(SecureDatabasePassword, true);
                            // Unicode (UTF-16) here must match the encoding the setter uses when
                            // encrypting.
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
                    // An unchanged value skips re-encryption. A null or empty value clears the
                    // encrypted bytes, so the getter then returns null.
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
                                // Assigning through the SecureDatabasePassword property resets
                                // _databasePassword to null again, so the next read decrypts these
                                // new bytes rather than returning the cached text.
                                SecureDatabasePassword = encryption.Encrypt(Encoding.Unicode.GetBytes(value));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serialized under the element name DatabasePassword, so the XML keeps the plain name but
        /// holds the encrypted bytes.
        /// </summary>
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

    /// <summary>
    /// Gives the serialized list the root element Subscriptions.
    /// </summary>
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

		/// <summary>
		/// Only the server is set here; user, password and parameters stay null.
		/// </summary>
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

namespace D2_Service
{
	/// <summary>
	/// A Flow server subscription: its database login and the preferences the Flow server sent.
	/// Product, options, Flow version and the database's place are read from those preferences.
	/// </summary>
	internal class D2Subscription
	{
		public D2Subscription(string flowUrl, string dbUser, string dbPassword, string dbParameters)
		{
			FlowUrl = flowUrl;
			DatabaseUserName = dbUser;
			DatabasePassword = dbPassword;
			DatabaseParameters = dbParameters;
		}

		public string FlowUrl { get; }
		public string DatabaseUserName { get; set; }
		public string DatabasePassword { get; set; }
		public string DatabaseParameters { get; set; }
		public SubscriptionStatus Status { get; set; } = SubscriptionStatus.CONNECTION_PENDING;
		public List<FlowPreferenceItem> Preferences { get; set; } = new List<FlowPreferenceItem>();

		/// <summary>
		/// The value the Flow server sent for key, or defaultValue when it sent none or an empty one.
		/// </summary>
		public string GetPreference(string key, string defaultValue)
		{
			// A null Preferences list is tolerated, and when a key appears more than once,
			// List.Find returns the first match.
			var item = Preferences?.Find(x => x.Key == key);
			return string.IsNullOrEmpty(item?.Value) ? defaultValue : item.Value;
		}

		public string ProductOption => GetPreference("Product", string.Empty);

		/// <summary>
		/// Matching ignores case; an empty or unrecognized value gives Product.Unknown.
		/// </summary>
		public SerialEnum.Product Product => Enum.TryParse(ProductOption, true, out SerialEnum.Product product) ? product : SerialEnum.Product.Unknown;

		/// <summary>
		/// The comma separated option names of the "SubscriptionOptions" preference; unknown names are skipped.
		/// </summary>
		public IEnumerable<D2SubscriptionOptions> SubscriptionOptions
		{
			get
			{
				foreach (var name in GetPreference("SubscriptionOptions", string.Empty).Split(','))
				{
					// This TryParse overload is case-sensitive, so "reportpulse" is skipped while
					// "ReportPulse" is yielded. An empty preference splits into one empty name,
					// which yields nothing.
					if (Enum.TryParse(name.Trim(), out D2SubscriptionOptions option))
					{
						yield return option;
					}
				}
			}
		}

		/// <summary>
		/// Each access builds a new SubscriptionConnection, so a DBParameters value set on one
		/// instance is lost on the next access.
		/// </summary>
		public SubscriptionConnection GetSubscriptionConnection => new SubscriptionConnection(this);
	}

	/// <summary>
	/// The subscription's database: server, port and name from the preferences, the login and
	/// DBParameters (the subscription's DatabaseParameters unless set) from the subscription.
	/// </summary>
	internal class SubscriptionConnection
	{
		private readonly D2Subscription subscription;

		public SubscriptionConnection(D2Subscription subscriptionIn)
		{
			subscription = subscriptionIn;
			DBParameters = subscriptionIn.DatabaseParameters;
		}

		public string DBParameters { get; set; }

		public string DBName => subscription.GetPreference("DatabaseName", "flow");

		public string ConnectionString
		{
			get
			{
				// DBParameters is parsed first and the five properties below then override it, so
				// a server, port, database, user or password inside DBParameters is replaced. With
				// no preferences the result is localhost, port 3306 and database flow. A
				// non-numeric DatabasePort makes Convert.ToUInt32 throw FormatException.
				var builder = new MySqlConnectionStringBuilder(DBParameters ?? string.Empty)
				{
					Server = subscription.GetPreference("DatabaseServer", "localhost"),
					Port = Convert.ToUInt32(subscription.GetPreference("DatabasePort", "3306")),
					Database = DBName,
					UserID = subscription.DatabaseUserName,
					Password = subscription.DatabasePassword
				};
				// Passing true keeps the password in the returned string.
				return builder.GetConnectionString(true);
			}
		}
	}

	/// <summary>
	/// Member names must match the text of the SubscriptionOptions preference exactly, so renaming
	/// a member stops the old text from enabling it.
	/// </summary>
	internal enum D2SubscriptionOptions
	{
		ReportPulse, AuditAging, IISLogAging, ReplicationMonitoring, ScheduleAging, ScheduleExtending, ScoreAging,
		StoryAging, ElectionAging, EventAging, ClosingsValidate, AsRunAging, AssetAging
	}
}
