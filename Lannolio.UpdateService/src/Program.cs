/*
 * Chooses the host: when started non-interactively by the Service Control Manager it runs as a
 * service, and otherwise it runs in console mode until a line is entered.
 */
using System;
using System.ServiceProcess;

namespace Lannolio.UpdateService
{
    static class Program
    {

        static void Main()
        {
            LannolioUpdateService service = new LannolioUpdateService();

            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(service);
                return;
            }
            service.RunInConsole(new string[0]);
        }

    }
}
