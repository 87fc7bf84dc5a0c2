/*
 * Holds process-wide settings and the file helpers for the subscription list, ini settings and
 * instance list, all under Utilities.BaseCommonAppPath(). SubscriptionsLastModified links
 * ReadSubscriptionXml to IfSubscriptionsModifed: a read records the file's write time, and the
 * check compares against it. ReadIniPreferences rereads values only when the ini write time
 * changes, and it writes current values back for missing keys.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Net.Http;

using BLSoft;

namespace D2_Service
{
	public class Globals
	{
		internal static int ProgramsMonthsBackToAge = 1;

		/// <summary>
		/// Write time of the settings file at the last read; a changed stamp triggers a reread.
		/// </summary>
		private static DateTime dtTimeStamp = DateTime.MinValue;
		private static IniFile iniFile = null;

		private static string SettingsFile { get; set; } = "settings.ini";
		private static string InstancesFile { get; set; } = "instances.xml";

		internal static string SubscriptionXmlFile = "Subscriptions.xml";
		internal static DateTime SubscriptionsLastModified = DateTime.MinValue;


		// configure the daemon query database endpoint access
		internal static string MYSQLUserId = "Updater";
		internal static string MYSQLPassword = "<database-password>";
		internal static int AutoDeleteLogsOlderThan { get; set; } = 10;
		internal static bool Verbose { get; set; } = false;
		internal static int Port = 81;

		internal static InstanceList Instances { get; set; } = new InstanceList();

		/// <summary>
		/// One HttpClient for the whole process, returned by GetHttpClient.
		/// </summary>
		private static readonly HttpClient httpClient = new HttpClient();

		public static HttpClient GetHttpClient() => httpClient;

		// these methods help characterize the subscription list ...

		public static SubscriptionList ReadSubscriptionXml()
		{
			// Returns null when the file is missing or fails to deserialize; the timestamp updates
			// only when Deserialize does not throw.
			SubscriptionList subscriptions = null;
			try
			{
				var xmlFile = Path.Combine(Utilities.BaseCommonAppPath(), SubscriptionXmlFile);
				if (File.Exists(xmlFile))
				{
					subscriptions = XmlHelper.Deserialize<SubscriptionList>(xmlFile);
					SubscriptionsLastModified = File.GetLastWriteTime(xmlFile);
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("ReadSubscriptionXml", ex);
			}
			return subscriptions;
		}

		public static bool IfSubscriptionsModifed()
		{
			bool blnReturn = false;
			try
			{
				var xmlFile = Path.Combine(Utilities.BaseCommonAppPath(), SubscriptionXmlFile);
				if (File.Exists(xmlFile))
				{
					// A file strictly newer than the last read counts as modified. A missing file
					// also counts as modified, so callers rebuild it, and an error counts as
					// unmodified.
					blnReturn = File.GetLastWriteTime(xmlFile) > SubscriptionsLastModified;
				}
				else
				{
					blnReturn = true;
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("IfSubscriptionsModifed", ex);
			}
			return blnReturn;
		}

		public static bool SaveSubscriptionXml(SubscriptionList subscriptions)
		{
			bool blnReturn = false;
			try
			{
				if (subscriptions != null && subscriptions != null)
				{
					var xmlFile = Path.Combine(Utilities.BaseCommonAppPath(), SubscriptionXmlFile);
					// Saving leaves SubscriptionsLastModified unchanged, so the next check sees
					// the saved file as newer and rereads it.
					XmlHelper.Serialize<SubscriptionList>(subscriptions, xmlFile, true);
					blnReturn = true;
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log("SaveSubscriptionXml", ex);
			}
			return blnReturn;
		}

		public static void ReadIniPreferences()
		{
			var filePath = Path.Combine(Utilities.BaseCommonAppPath(), SettingsFile);
			// The IniFile object is created once, for the path computed on the first call.
			if (iniFile == null)
			{
				iniFile = new IniFile(filePath);
			}
			if (iniFile != null)
			{
				var currentFileStamp = File.GetLastWriteTime(filePath);
				// Each value is read with the current one as default, so a missing key keeps and
				// stores the current value.
				if (currentFileStamp != dtTimeStamp)
				{
					dtTimeStamp = currentFileStamp;
					AutoDeleteLogsOlderThan = iniFile.ReadValueSaveIfMissing("Logs", "DeleteLogsOlderThan", Globals.AutoDeleteLogsOlderThan);
					Globals.Verbose = iniFile.ReadValueSaveIfMissing("Logs", "Verbose", Globals.Verbose);
					Port = iniFile.ReadValueSaveIfMissing("Settings", "Port", Port);
					MYSQLUserId = iniFile.ReadValueSaveIfMissing("Database", "Userid", Globals.MYSQLUserId);
					MYSQLPassword = iniFile.ReadValueSaveIfMissing("Database", "Password", Globals.MYSQLPassword);
				}
			}
		}

		public static void ReadInstances()
		{
			// A null result keeps the previous list; an exception from Deserialize goes to the
			// caller.
			InstanceList instances = XmlHelper.Deserialize<InstanceList>(Path.Combine(Utilities.BaseCommonAppPath(), InstancesFile));
			if(instances!=null)
			{
				Instances = instances;
			}
		}
	}
}
