/*
 * Defines a WCF service contract for managing subscriptions identified by flow URL: adding or
 * updating, removing, listing, and testing their database settings, plus clearing the current log
 * and requesting an immediate run.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace D2RemoteControl
{
    [ServiceContract()]
    public interface ID2RemoteControl
    {
        [OperationContract()]
        bool AddUpdateSubscription(string flowUrl, string databaseUser, string databasePassword, string databaseParameters);

        [OperationContract()]
        bool RemoveSubscription(string flowUrl);

        [OperationContract()]
        void ClearCurrentLog();

        /// <summary>
        /// Returns SubscriptionItem objects, which are serialized through their data contract, so
        /// only DataMember fields reach the client.
        /// </summary>
        [OperationContract()]
        List<SubscriptionItem> GetSubscriptions();

        [OperationContract()]
        bool TestDatabase(string flowUrl, string databaseUser, string databasePassword, string databaseParameters);

        [OperationContract()]
        void RunNow(string flowUrl);
    }
}
