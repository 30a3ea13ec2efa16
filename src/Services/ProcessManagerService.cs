/*
 * Takes ProcessInfo snapshots of running processes and kills one by its PID, both inside Task.Run.
 */
using System.Diagnostics;

namespace SelneRia.Services;

public class ProcessManagerService : IProcessManagerService
{
    public Task<List<ProcessInfo>> GetProcessesAsync()
    {
        return Task.Run(() =>
        {
            var result = new List<ProcessInfo>();
            var procs = Process.GetProcesses();
            foreach (var proc in procs)
            {
                // A process that exits or denies access while its name, Responding or Id is read
                // is dropped; memory and path failures fall back to 0 and "".
                try
                {
                    var name = proc.ProcessName;
                    var responding = proc.Responding;
                    double mem = 0;
                    // Converts bytes to MB and rounds to one decimal below: 157,286,400 bytes
                    // becomes 150.0.
                    try { mem = proc.WorkingSet64 / 1024.0 / 1024.0; } catch { }
                    var path = "";
                    try { path = proc.MainModule?.FileName ?? ""; } catch { }
                    result.Add(new ProcessInfo
                    {
                        Pid = proc.Id,
                        Name = name,
                        Path = path,
                        MemoryMb = Math.Round(mem, 1),
                        SessionId = proc.SessionId,
                        Responding = responding
                    });
                }
                catch { }
                finally { proc.Dispose(); }
            }
            return result;
        });
    }

    public Task KillProcessAsync(ProcessInfo process)
    {
        return Task.Run(() =>
        {
            // The process is looked up again by PID; if it has exited, the lookup throws and the
            // task faults.
            using var proc = Process.GetProcessById(process.Pid);
            proc.Kill();
        });
    }
}
