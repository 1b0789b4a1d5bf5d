/*
 * Registers the program as a Windows service that starts automatically under the LocalSystem
 * account; RunInstaller(true) lets installation tools find this installer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace NormeTix.Time.Service
{
    [RunInstaller(true)]
    public class QueryHostServiceInstaller : Installer
    {
        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller serviceProcessInstaller;

        public QueryHostServiceInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            serviceInstaller = new ServiceInstaller();
            serviceProcessInstaller = new ServiceProcessInstaller();
            //
            // serviceInstaller
            //
            serviceInstaller.Description = "NormeTix.Time.Service Host";
            serviceInstaller.DisplayName = "NormeTix.Time.Service Host";
            serviceInstaller.ServiceName = "NormeTix.Time.Service Host";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.AfterInstall += AfterServiceInstall;
            //
            // serviceProcessInstaller
            //
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;
            // Installers
            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }

        private void AfterServiceInstall(object sender, InstallEventArgs e)
        {
        }
        
    }
}
