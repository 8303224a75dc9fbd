// Stand-in for System.ServiceProcess.ServiceController: Windows' Service Control Manager is a host
// that other machines lack. It keeps each named service's status in this process, so Stop, Start,
// WaitForStatus, Status and GetServices agree; a service is taken as running until it is stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace Lannolio.UpdateService
{
    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> Statuses = new Dictionary<string, ServiceControllerStatus>();

        public ServiceController(string name)
        {
            ServiceName = name;
            lock (Statuses)
            {
                if (!Statuses.ContainsKey(name))
                {
                    Statuses[name] = ServiceControllerStatus.Running;
                }
            }
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get { lock (Statuses) { return Statuses[ServiceName]; } }
            private set { lock (Statuses) { Statuses[ServiceName] = value; } }
        }

        public static ServiceController[] GetServices()
        {
            lock (Statuses)
            {
                return Statuses.Keys.Select(name => new ServiceController(name)).ToArray();
            }
        }

        public void Start()
        {
            Status = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            Status = ServiceControllerStatus.Stopped;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }
    }
}
