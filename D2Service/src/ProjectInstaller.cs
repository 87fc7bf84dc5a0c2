using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace D2_Service
{
	[RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		/// <summary>
		/// Installs the service under LocalSystem; the AfterInstall handler is empty, so nothing
		/// runs after installing.
		/// </summary>
		public ProjectInstaller()
		{
			InitializeComponent();
		}

		// this was used to start the service after installing -- the component design was undone to remove this method
		// - The Windows service standard would be to remove this step (or to make it configurable for install parameters) 
		//	 installation tool and use of the windows service manager should be used professionally

		private void D2ServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
		{
		}

	}
}
