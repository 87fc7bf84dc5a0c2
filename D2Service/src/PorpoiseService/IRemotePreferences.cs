namespace D2_Service.PorpoiseService {
    using System.Security.Cryptography.X509Certificates;
    
    
    /// <summary>
    /// Service contract (interface)
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="PorpoiseService.IRemotePreferences")]
    public interface IRemotePreferences {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRemotePreferences/GetPreferenceKeys", ReplyAction="http://tempuri.org/IRemotePreferences/GetPreferenceKeysResponse")]
        ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRemotePreferences/GetPreferenceKeys", ReplyAction="http://tempuri.org/IRemotePreferences/GetPreferenceKeysResponse")]
        System.Threading.Tasks.Task<ReaderUtils.FlowRemotePreferences.RemotePreferenceItem[]> GetPreferenceKeysAsync();
    }
}
