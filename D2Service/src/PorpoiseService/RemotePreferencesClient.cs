namespace D2_Service.PorpoiseService {
    using System.Security.Cryptography.X509Certificates;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemotePreferencesClient : System.ServiceModel.ClientBase<IRemotePreferences>, IRemotePreferences {
        
        public RemotePreferencesClient() {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemotePreferencesClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemotePreferencesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        // Note: 
        // - DO NOT CHANGE THE METHOD NAME SIGNATURES!
        
        public ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys() {
            return base.Channel.GetPreferenceKeys();
        }
        
        public System.Threading.Tasks.Task<ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[]> GetPreferenceKeysAsync() {
            return base.Channel.GetPreferenceKeysAsync();
        }
    }
}
