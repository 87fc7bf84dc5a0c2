/*
 * Reads and edits the comma-separated "Subscriptions" app setting of the service's own exe
 * configuration. Both edit methods first check for the entry in the loaded settings. They then
 * write the config file and refresh the section, so the next GetSubscriptions read sees the
 * change.
 */
using System;
using System.Configuration;
using System.Collections.Specialized;
using BLSoft;

namespace D2_Service
{
    internal static class SettingsControl
    {
        internal static string GetSubscriptions
        {
            get
            {
                var settingReturn = String.Empty;
                NameValueCollection settings = ConfigurationManager.AppSettings;
                // An empty appSettings section gives String.Empty; a section without the key gives
                // null.
                if (settings.Count != 0)
                {
                    settingReturn = settings["Subscriptions"];
                }

                return settingReturn;
            }
        }

        /// <summary>
        /// Split does not trim, so in "a, b" the second entry is " b" and "b" is not found. The log
        /// line is written whether or not the entry was new.
        /// </summary>
        internal static bool SetSubcription(string subscriptionIn)
        {
            var result = false;
            var settings = GetSubscriptions;
            // Present means one whole entry of the comma list; "ab" is not present when only
            // "abc" is listed.
            if (!string.IsNullOrEmpty(settings) && Array.IndexOf(settings.Split(','), subscriptionIn) >= 0)
            {
                result = true;
            }
            else
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // When the key exists, KeyValueConfigurationCollection.Add joins the new value
                // with a comma, so "a,b" plus "c" becomes "a,b,c"; when it does not, the key is
                // created.
                config.AppSettings.Settings.Add("Subscriptions", subscriptionIn);

                config.Save(ConfigurationSaveMode.Modified);

                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);

                result = true;
            }

            ErrorLog.Log(ErrorLogType.IMPORTANT, "SettingsControl:SetSubcription", string.Format("Subscription {0} added through Remote Control.", subscriptionIn));
            return result;
        }

        internal static bool RemoveSubcription(string subscriptionIn)
        {
            var result = false;
            var settings = GetSubscriptions;
            if (!string.IsNullOrEmpty(settings) && Array.IndexOf(settings.Split(','), subscriptionIn) >= 0)
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var keys = config.AppSettings.Settings;

                string[] allSubscriptions = settings.Split(',');

                // The key is removed and rebuilt, relying on Add joining repeated values with
                // commas. Removing "b" from "a,b,c" leaves "a,c", and removing the only entry
                // leaves no key at all.
                keys.Remove("Subscriptions");
                foreach (string subscription in allSubscriptions)
                {
                    if (subscription != subscriptionIn)
                    {
                        keys.Add("Subscriptions", subscription);
                    }
                }

                config.Save(ConfigurationSaveMode.Modified);

                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);

                result = true;

                ErrorLog.Log(ErrorLogType.IMPORTANT, "SettingsControl:RemoveSubcription", string.Format("Subscription {0} removed through Remote Control.", subscriptionIn));
            }
            return result;
        }
    }
}
