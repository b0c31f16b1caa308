/*
 * Lets installation tools register the service to run under the LocalSystem account, using the
 * same service name the service sets for itself.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DocopriAuthService {
    // Provide the ProjectInstaller class which allows 
    // the service to be installed by the Installutil.exe utility
    [RunInstaller(true)]
    public class ForDebuggingInstaller : Installer {
        private System.ComponentModel.IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ForDebuggingInstaller() {
            InitializeComponent();
        }

        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e) {
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The process installer sets the account, and the service installer sets the name; adding
        /// both lets installation create the service entry.
        /// </summary>
        private void InitializeComponent() {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceProcessInstaller.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller_AfterInstall);
            this.serviceInstaller.ServiceName = "Print Anywhere Authenticator";
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller,
                this.serviceInstaller});
        }
    }
}
