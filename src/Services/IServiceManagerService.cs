namespace SelneRia.Services;

public class ServiceInfo
{
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string StartType { get; set; } = "";
    public bool CanStop { get; set; }
}

public interface IServiceManagerService
{
    Task<List<ServiceInfo>> GetServicesAsync();
    Task StartAsync(ServiceInfo service);
    Task StopAsync(ServiceInfo service);
    Task RestartAsync(ServiceInfo service);
}
