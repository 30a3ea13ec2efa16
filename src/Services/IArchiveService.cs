namespace SelneRia.Services;

public class ArchiveEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long CompressedSize { get; set; }
    public DateTime LastModified { get; set; }
    public bool IsDirectory { get; set; }
}

public enum ArchiveFormat
{
    Zip,
    SevenZip,
    Tar,
    GZip
}

public interface IArchiveService
{
    Task ExtractAsync(string archivePath, string extractPath, IProgress<double> progress);
    Task CompressAsync(string sourcePath, string archivePath, ArchiveFormat format, IProgress<double> progress);
    Task<List<ArchiveEntry>> ListContentsAsync(string archivePath);
}
