/*
 * Wraps ServiceController to list Windows services and to start, stop or restart one by name,
 * running each call on a pool thread. GetServicesAsync copies each service's fields into plain
 * ServiceInfo records, sorts them by display name and disposes every controller. The control
 * methods open a fresh controller from ServiceInfo.ServiceName, so only that field matters. Each
 * waits up to 30 seconds for the target state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace SelneRia.Services
{
    public class ServiceManagerService : IServiceManagerService
    {
        public Task<List<ServiceInfo>> GetServicesAsync()
        {
            return Task.Run(() =>
            {
                var list = new List<ServiceInfo>();
                // A service whose properties cannot be read is left out; the finally disposes each
                // controller whether or not it was added.
                foreach (var svc in ServiceController.GetServices())
                {
                    try
                    {
                        list.Add(new ServiceInfo
                        {
                            ServiceName = svc.ServiceName,
                            DisplayName = svc.DisplayName,
                            Status = svc.Status.ToString(),
                            StartType = svc.StartType.ToString(),
                            CanStop = svc.CanStop
                        });
                    }
                    catch { }
                    finally { svc.Dispose(); }
                }
                return list.OrderBy(s => s.DisplayName).ToList();
            });
        }

        public Task StartAsync(ServiceInfo service)
        {
            return Task.Run(() =>
            {
                using var sc = new ServiceController(service.ServiceName);
                // Only a stopped service is started; any other status, including a pending one,
                // makes this a no-op.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    // WaitForStatus throws a timeout exception after 30 seconds, which faults the
                    // returned task.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            });
        }

        public Task StopAsync(ServiceInfo service)
        {
            return Task.Run(() =>
            {
                using var sc = new ServiceController(service.ServiceName);
                if (sc.Status == ServiceControllerStatus.Running && sc.CanStop)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            });
        }

        public Task RestartAsync(ServiceInfo service)
        {
            return Task.Run(() =>
            {
                using var sc = new ServiceController(service.ServiceName);
                if (sc.Status == ServiceControllerStatus.Running && sc.CanStop)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                // Start runs in every case, so a service that was already stopped is simply
                // started.
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            });
        }
    }
}
