namespace D2_Service
{
	partial class ProjectInstaller
	{
		private System.ComponentModel.IContainer components = null;

		private System.ServiceProcess.ServiceProcessInstaller D2ServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller D2ServiceInstaller;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.D2ServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.D2ServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// D2ServiceProcessInstaller
			// 
			this.D2ServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.D2ServiceProcessInstaller.Password = null;
			this.D2ServiceProcessInstaller.Username = null;
			this.D2ServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.D2ServiceProcessInstaller_AfterInstall);
			// 
			// D2ServiceInstaller
			// 
			this.D2ServiceInstaller.Description = "Kestrel Ridge Data Management service for all BL products";
			this.D2ServiceInstaller.DisplayName = "Kestrel Ridge DMan";
			this.D2ServiceInstaller.ServiceName = "DMan";
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
				this.D2ServiceProcessInstaller,
				this.D2ServiceInstaller});
		}
	}
}
