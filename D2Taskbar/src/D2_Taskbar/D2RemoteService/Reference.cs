namespace D2_Taskbar.D2RemoteService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SubscriptionItem", Namespace="http://schemas.datacontract.org/2004/07/D2RemoteControl")]
    [System.SerializableAttribute()]
    public partial class SubscriptionItem : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private D2_Handler.Mode D2ModeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DatabaseParametersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DatabasePasswordField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DatabaseUserField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FlowUrlField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public D2_Handler.Mode D2Mode {
            get {
                return this.D2ModeField;
            }
            set {
                this.D2ModeField = value;
                this.RaisePropertyChanged("D2Mode");
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseParameters {
            get {
                return this.DatabaseParametersField;
            }
            set {
                this.DatabaseParametersField = value;
                this.RaisePropertyChanged("DatabaseParameters");
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabasePassword {
            get {
                return this.DatabasePasswordField;
            }
            set {
                this.DatabasePasswordField = value;
                this.RaisePropertyChanged("DatabasePassword");
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseUser {
            get {
                return this.DatabaseUserField;
            }
            set {
                this.DatabaseUserField = value;
                this.RaisePropertyChanged("DatabaseUser");
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FlowUrl {
            get {
                return this.FlowUrlField;
            }
            set {
                this.FlowUrlField = value;
                this.RaisePropertyChanged("FlowUrl");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="D2RemoteService.ID2RemoteControl")]
    public interface ID2RemoteControl {
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/AddUpdateSubscription", ReplyAction="http://tempuri.org/ID2RemoteControl/AddUpdateSubscriptionResponse")]
        bool AddUpdateSubscription(string flowUrl, string databaseUser, string databasePassword, string databaseParameters);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/AddUpdateSubscription", ReplyAction="http://tempuri.org/ID2RemoteControl/AddUpdateSubscriptionResponse")]
        System.Threading.Tasks.Task<bool> AddUpdateSubscriptionAsync(string flowUrl, string databaseUser, string databasePassword, string databaseParameters);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/RemoveSubscription", ReplyAction="http://tempuri.org/ID2RemoteControl/RemoveSubscriptionResponse")]
        bool RemoveSubscription(string flowUrl);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/RemoveSubscription", ReplyAction="http://tempuri.org/ID2RemoteControl/RemoveSubscriptionResponse")]
        System.Threading.Tasks.Task<bool> RemoveSubscriptionAsync(string flowUrl);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/ClearCurrentLog", ReplyAction="http://tempuri.org/ID2RemoteControl/ClearCurrentLogResponse")]
        void ClearCurrentLog();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/ClearCurrentLog", ReplyAction="http://tempuri.org/ID2RemoteControl/ClearCurrentLogResponse")]
        System.Threading.Tasks.Task ClearCurrentLogAsync();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/GetSubscriptions", ReplyAction="http://tempuri.org/ID2RemoteControl/GetSubscriptionsResponse")]
        SubscriptionItem[] GetSubscriptions();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/GetSubscriptions", ReplyAction="http://tempuri.org/ID2RemoteControl/GetSubscriptionsResponse")]
        System.Threading.Tasks.Task<SubscriptionItem[]> GetSubscriptionsAsync();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/TestDatabase", ReplyAction="http://tempuri.org/ID2RemoteControl/TestDatabaseResponse")]
        bool TestDatabase(string flowUrl, string databaseUser, string databasePassword, string databaseParameters);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/TestDatabase", ReplyAction="http://tempuri.org/ID2RemoteControl/TestDatabaseResponse")]
        System.Threading.Tasks.Task<bool> TestDatabaseAsync(string flowUrl, string databaseUser, string databasePassword, string databaseParameters);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/RunNow", ReplyAction="http://tempuri.org/ID2RemoteControl/RunNowResponse")]
        void RunNow(string flowUrl);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ID2RemoteControl/RunNow", ReplyAction="http://tempuri.org/ID2RemoteControl/RunNowResponse")]
        System.Threading.Tasks.Task RunNowAsync(string flowUrl);
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class D2RemoteControlClient : System.ServiceModel.ClientBase<ID2RemoteControl>, ID2RemoteControl {
        
        public D2RemoteControlClient() {
        }
        
        public D2RemoteControlClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public D2RemoteControlClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public D2RemoteControlClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public D2RemoteControlClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool AddUpdateSubscription(string flowUrl, string databaseUser, string databasePassword, string databaseParameters) {
            return base.Channel.AddUpdateSubscription(flowUrl, databaseUser, databasePassword, databaseParameters);
        }
        
        public System.Threading.Tasks.Task<bool> AddUpdateSubscriptionAsync(string flowUrl, string databaseUser, string databasePassword, string databaseParameters) {
            return base.Channel.AddUpdateSubscriptionAsync(flowUrl, databaseUser, databasePassword, databaseParameters);
        }
        
        public bool RemoveSubscription(string flowUrl) {
            return base.Channel.RemoveSubscription(flowUrl);
        }
        
        public System.Threading.Tasks.Task<bool> RemoveSubscriptionAsync(string flowUrl) {
            return base.Channel.RemoveSubscriptionAsync(flowUrl);
        }
        
        public void ClearCurrentLog() {
            base.Channel.ClearCurrentLog();
        }
        
        public System.Threading.Tasks.Task ClearCurrentLogAsync() {
            return base.Channel.ClearCurrentLogAsync();
        }
        
        public SubscriptionItem[] GetSubscriptions() {
            return base.Channel.GetSubscriptions();
        }
        
        public System.Threading.Tasks.Task<SubscriptionItem[]> GetSubscriptionsAsync() {
            return base.Channel.GetSubscriptionsAsync();
        }
        
        public bool TestDatabase(string flowUrl, string databaseUser, string databasePassword, string databaseParameters) {
            return base.Channel.TestDatabase(flowUrl, databaseUser, databasePassword, databaseParameters);
        }
        
        public System.Threading.Tasks.Task<bool> TestDatabaseAsync(string flowUrl, string databaseUser, string databasePassword, string databaseParameters) {
            return base.Channel.TestDatabaseAsync(flowUrl, databaseUser, databasePassword, databaseParameters);
        }
        
        public void RunNow(string flowUrl) {
            base.Channel.RunNow(flowUrl);
        }
        
        public System.Threading.Tasks.Task RunNowAsync(string flowUrl) {
            return base.Channel.RunNowAsync(flowUrl);
        }
    }
}
