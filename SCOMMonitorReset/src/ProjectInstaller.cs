/*
 * Registers the SCOMMonitorReset service with Windows at install time, running as LocalSystem with
 * automatic start, then calls rocco.Cowabunga once installation completes.
 */
namespace SCOMMonitorReset
{
    using System.ServiceProcess;
    using System.ComponentModel;
    using System.Configuration.Install;

    /// <summary>
    /// RunInstaller(true) lets installutil discover and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        public ProjectInstaller()
        {
            //create a new process installer object
            InitializeComponent();
        }


        #region Component Designer generated code
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller SCOMMonitorResetInstaller;
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new global::System.ServiceProcess.ServiceProcessInstaller();
            this.SCOMMonitorResetInstaller = new global::System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = global::System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // SCOMMonitorResetInstaller
            // 
            this.SCOMMonitorResetInstaller.DisplayName = "SCOMMonitorReset";
            this.SCOMMonitorResetInstaller.ServiceName = "SCOMMonitorReset";
            this.SCOMMonitorResetInstaller.StartType = global::System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new global::System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.SCOMMonitorResetInstaller});
            this.AfterInstall += new global::System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_AfterInstall);

        }
        #endregion

        //installing the service begins the 30-day trial
        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // AfterInstall is raised after all installers in Installers have run, so this call
            // happens only once the service is registered.
            rocco.Cowabunga();
        }
    }
}
