namespace SelneRia.Services;

public interface ISystemInfoService
{
    Task<SystemInfoResult> GetSystemInfoAsync();
}
