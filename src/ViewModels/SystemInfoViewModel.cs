/*
 * Loads a one-time snapshot of machine details from the injected service and exposes it as
 * bindable strings plus a drive collection. The constructor starts the load without awaiting it,
 * so the properties start empty and fill in when the service call completes, with IsLoading set
 * for the duration. If the call fails, the other fields stay empty and OsName holds the exception
 * message instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SelneRia.Services;

namespace SelneRia.ViewModels;

/// <summary>
/// 系统信息视图模型
/// 包含: 操作系统、计算机名、处理器、内存、硬盘、开机时长
/// </summary>
public partial class SystemInfoViewModel : ObservableObject
{
    private readonly ISystemInfoService _systemInfoService;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _osName = "";
    [ObservableProperty] private string _osVersion = "";
    [ObservableProperty] private string _osBuild = "";
    [ObservableProperty] private string _machineName = "";
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _architecture = "";
    [ObservableProperty] private string _cpuName = "";
    [ObservableProperty] private string _cpuInfo = "";
    [ObservableProperty] private string _memoryInfo = "";
    [ObservableProperty] private string _uptime = "";
    [ObservableProperty] private string _videoCard = "";
    [ObservableProperty] private string _motherboard = "";
    [ObservableProperty] private string _bios = "";
    [ObservableProperty] private string _battery = "";
    [ObservableProperty] private string _screen = "";
    [ObservableProperty] private string _bootDuration = "";

    public ObservableCollection<DiskInfo> Drives { get; } = new();

    public SystemInfoViewModel(ISystemInfoService systemInfoService)
    {
        _systemInfoService = systemInfoService;
        // The task is discarded, so the constructor returns before any data arrives, and errors
        // are handled only by the catch inside LoadAsync.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var info = await _systemInfoService.GetSystemInfoAsync();
            OsName = info.OsName;
            OsVersion = info.OsVersion;
            OsBuild = $"版本 {info.OsBuild}";
            MachineName = info.MachineName;
            UserName = info.UserName;
            Architecture = info.Architecture;
            CpuName = info.CpuName;
            // A few values are formatted here rather than copied: CpuCores 8 shows as "8 个逻辑核心",
            // and memory totals of 15.94 and 7.25 show as 总计 15.9 GB，可用 7.3 GB.
            CpuInfo = $"{info.CpuCores} 个逻辑核心";
            MemoryInfo = $"总计 {info.MemoryTotalGb:0.0} GB，可用 {info.MemoryAvailableGb:0.0} GB";
            Uptime = info.Uptime;
            VideoCard = info.VideoCard;
            Motherboard = info.Motherboard;
            Bios = info.Bios;
            Battery = info.Battery;
            Screen = info.Screen;
            BootDuration = info.BootDuration;

            // Clearing first means the collection holds only the drives from this result.
            Drives.Clear();
            foreach (var d in info.Drives)
                Drives.Add(d);
        }
        catch (Exception ex)
        {
            OsName = $"读取失败: {ex.Message}";
        }
        finally
        {
            // This runs after both success and failure, so the loading flag is always reset.
            IsLoading = false;
        }
    }
}
