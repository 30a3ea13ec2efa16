namespace SelneRia.Services;

/// <summary>启动项来源；列表按此顺序排序。</summary>
public enum StartupSource
{
    CurrentUserRun,
    MachineRun,
    StartupFolder,
    CommonStartupFolder
}

public interface IStartupManagerService
{
    Task<List<StartupItem>> GetStartupItemsAsync();
    Task DisableAsync(StartupItem item);
    Task EnableAsync(StartupItem item);
    Task DeleteAsync(StartupItem item);
    Task AddAsync(string filePath, string? name, int delaySeconds);
    Task SetDelayAsync(StartupItem item, int delaySeconds);
    void OpenLocation(StartupItem item);
}
