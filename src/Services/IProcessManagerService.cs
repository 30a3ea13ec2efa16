namespace SelneRia.Services;

public class ProcessInfo
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public double MemoryMb { get; set; }
    public int SessionId { get; set; }
    public bool Responding { get; set; }
}

public interface IProcessManagerService
{
    Task<List<ProcessInfo>> GetProcessesAsync();
    Task KillProcessAsync(ProcessInfo process);
}
