/*
 * Carries one subscription's details through the WCF service as a data contract; all six fields
 * are public strings marked DataMember, so each is serialized.
 */
namespace D2RemoteControl
{
    [System.Runtime.Serialization.DataContract()]
    public class SubscriptionItem
    {
        [System.Runtime.Serialization.DataMember()]
        public string FlowUrl;

        [System.Runtime.Serialization.DataMember()]
        public string System;

        [System.Runtime.Serialization.DataMember()]
        public string Status;

        [System.Runtime.Serialization.DataMember()]
        public string DatabaseUser;

        [System.Runtime.Serialization.DataMember()]
        public string DatabasePassword;

        [System.Runtime.Serialization.DataMember()]
        public string DatabaseParameters;
    }
}
