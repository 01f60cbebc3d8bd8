/*
 * Tells setup tools how to install the service. RunInstaller(true) makes this installer visible to
 * them, and the constructor registers one process installer and one service installer, which set
 * the account, display name, description, start mode and service name.
 */
namespace BelvoRia
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class BelvoRia_Installer: System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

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
            this.components = new System.ComponentModel.Container();
        }

        public BelvoRia_Installer()
        {
            InitializeComponent();

            ServiceProcessInstaller serviceProcessInstaller =
               new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            //# Service Account Information
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // Username and Password stay null because the LocalSystem account needs no
            // credentials.
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            //# Service Information
            serviceInstaller.DisplayName = "BelvoRia";            
            serviceInstaller.Description = "Descompactador de lotes WELMELIO";
            // The Automatic start type launches the service when Windows starts.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //# This must be identical to the ServiceName
            //# set in the service's InitializeComponent
            serviceInstaller.ServiceName = "BelvoRia";

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
