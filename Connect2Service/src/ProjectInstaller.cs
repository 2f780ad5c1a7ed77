using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Connect2.Service
{
    /// <summary>
    /// Installs the service connect2hotspot for "/i" and removes it for "/u".
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = "connect2hotspot",
                StartType = ServiceStartMode.Manual
            });
        }
    }
}
