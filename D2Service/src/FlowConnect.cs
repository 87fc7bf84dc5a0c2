/*
 * Fetches a Flow server's preference keys and values through a WCF client over BasicHttpBinding
 * and turns them into FlowPreferenceItem pairs. If the service call fails, GetPreferences returns
 * an empty list and stores the error in GetPreferencesException, which each call clears first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using D2_Service.PorpoiseService;

namespace D2_Service
{
	internal class FlowPreferenceItem
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}

	/// <summary>
	/// Asks a Flow server for its preferences over IRemotePreferences at {FlowUrl}/services/RemotePreferences.svc.
	/// </summary>
	internal class FlowConnect
	{
		private readonly string flowUrl;

		internal FlowConnect(string flowUrlIn)
		{
			flowUrl = flowUrlIn;
		}

		/// <summary>
		/// Why the last GetPreferences call returned nothing, or null.
		/// </summary>
		internal Exception GetPreferencesException { get; private set; }

		internal IEnumerable<FlowPreferenceItem> GetPreferences()
		{
			GetPreferencesException = null;
			string address = (flowUrl.Contains("://") ? flowUrl : "http://" + flowUrl).TrimEnd('/') + "/services/RemotePreferences.svc";
			var client = new RemotePreferencesClient(new BasicHttpBinding(), new EndpointAddress(address));
			try
			{
				// A null reply counts as no preferences, not as an error.
				var items = client.GetPreferenceKeys() ?? new ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[0];
				client.Close();
				return items.Select(x => new FlowPreferenceItem { Key = x.Key, Value = x.Value }).ToList();
			}
			catch (Exception ex)
			{
				// Abort is used here because Close on a faulted WCF channel throws again.
				client.Abort();
				GetPreferencesException = ex;
				return new List<FlowPreferenceItem>();
			}
		}
	}
}
