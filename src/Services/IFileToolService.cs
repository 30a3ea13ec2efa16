namespace SelneRia.Services;

public interface IFileToolService
{
    Task<List<DuplicateGroup>> FindDuplicateFilesAsync(string rootDir, IProgress<int> progress,
        CancellationToken cancellationToken, int topGroups = 50);
    Task<List<string>> GetFilesAsync(string rootDir);
    Task RenameFileAsync(string oldPath, string newPath);
    Task<int> SecureDeleteAsync(IEnumerable<string> paths);
    Task<OrganizeResult> OrganizeByTypeAsync(string rootDir, IProgress<int> progress);
}
