using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using D2RemoteControl;

namespace D2_Service
{
    internal class RemoteServiceHostCreator
    {
        internal ServiceHost Host { get; set; }

        internal D2RemoteControl RemoteControlInstance { get; set; }

        internal RemoteServiceHostCreator()
        {
            try
            {
                this.RemoteControlInstance = new D2RemoteControl();
                if (this.RemoteControlInstance != null)
                {
                    Uri remoteControlUri = new Uri(string.Format("http://localhost:{0}/D2Service/D2Remote", Globals.Port));
                    // Passing an instance rather than a type makes every call share this one
                    // D2RemoteControl object.
                    this.Host = new ServiceHost(this.RemoteControlInstance, new Uri[] { remoteControlUri });
                    if (this.Host != null)
                    {
                        this.Host.AddServiceEndpoint(typeof(ID2RemoteControl), new WSHttpBinding(SecurityMode.None), "D2Service");

                        ServiceMetadataBehavior metaBehavior = new ServiceMetadataBehavior();

                        if (metaBehavior != null)
                        {
                            metaBehavior.HttpGetEnabled = true;
                            this.Host.Description.Behaviors.Add(metaBehavior);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
