namespace SelneRia.Services;

/// <summary>分区概览与大文件扫描（硬盘工具）。</summary>
public interface IDiskToolService
{
    Task<List<DriveOverview>> GetDriveOverviewAsync();
    Task<List<LargeFileInfo>> ScanLargeFilesAsync(string root, IProgress<int> progress, CancellationToken token, int top, int minSizeMb);
    void DeleteFile(string path);
}
