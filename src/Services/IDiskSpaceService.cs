namespace SelneRia.Services;

/// <summary>磁盘空间分析：AI/开发工具缓存、目录占用、遗孤数据与页面文件。</summary>
public interface IDiskSpaceService
{
    Task<List<SpaceTarget>> ScanAiCacheAsync(IProgress<int> progress, CancellationToken token);
    Task<List<SpaceTarget>> ScanOrphanAsync(IProgress<int> progress, CancellationToken token);
    Task<long> CleanAsync(List<SpaceTarget> targets, IProgress<double> progress);
    Task<List<DirUsage>> GetDirUsageAsync(string root, IProgress<int> progress, CancellationToken token, int top);
    Task<List<PageFileInfo>> GetPageFileInfoAsync();
}
