using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DocopriAuthService {
    // Provide the ProjectInstaller class which allows 
    // the service to be installed by the Installutil.exe utility
    [RunInstaller(true)]
    public class ForDebuggingInstaller : Installer {
        private System.ComponentModel.IContainer components = null;
        private ServiceProcessInstaller debuggingInstaller;
        private ServiceInstaller debugInstaller;

        public ForDebuggingInstaller() {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e) {
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.debuggingInstaller = new ServiceProcessInstaller();
            this.debugInstaller = new ServiceInstaller();
            this.debuggingInstaller.Account = ServiceAccount.LocalSystem;
            this.debuggingInstaller.Password = null;
            this.debuggingInstaller.Username = null;
            this.debuggingInstaller.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            this.debugInstaller.ServiceName = "Print Anywhere Authenticator";
            this.Installers.AddRange(new Installer[] {
                this.debuggingInstaller,
                this.debugInstaller});
        }
    }
}
