/*
 * Makes the service run under the LocalSystem account, so it needs no user name or password.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace Lannolio.UpdateService.Services.Installers
{
    [RunInstaller(true)]
    public sealed class UpdateServiceProcessInstaller : ServiceProcessInstaller
    {
        public UpdateServiceProcessInstaller()
        {
            Account = ServiceAccount.LocalSystem;
        }
    }
}
