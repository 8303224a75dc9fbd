/*
 * Registers this program as the automatically started service Lannolio.UpdateService when an
 * installer tool runs it. Reinstalling removes an existing registration first, uninstalling first
 * stops the service if it is running, and the service is started right after installation.
 */
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;

namespace Lannolio.UpdateService.Services.Installers
{
    [RunInstaller(true)]
    public sealed class UpdateServiceInstaller : ServiceInstaller
    {
        public override void Install(IDictionary stateSaver)
        {
            // Removing the existing registration first lets a repeat install replace the service.
            if (DoesServiceExist("Lannolio.UpdateService"))
            {
                base.Uninstall(null);
            }
            base.Install(stateSaver);
        }

        private bool DoesServiceExist(string serviceName)
        {
            // Compares the service name exactly, and case-sensitively, against every installed
            // service.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            if (DoesServiceExist("Lannolio.UpdateService"))
            {
                using (var serviceController = new ServiceController("Lannolio.UpdateService"))
                {
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        // Stop is only requested, and uninstalling goes on without waiting for
                        // Stopped.
                        serviceController.Stop();
                    }
                }
            }
            base.OnBeforeUninstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            using (var serviceController = new ServiceController("Lannolio.UpdateService"))
            {
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    serviceController.Start();
                }
            }
        }

        public UpdateServiceInstaller()
        {
            ServiceName = "Lannolio.UpdateService";
            DisplayName = "Lannolio update service";
            Description = "Lannolio update service";
            StartType = ServiceStartMode.Automatic;
        }
    }
}
