/*
 * Finds duplicate files, does plain file operations and sorts a folder's files into category
 * subfolders, with each public method running its work on a thread-pool task. The duplicate search
 * walks the directory tree, keeps only files whose byte length is shared with another file, then
 * hashes those contents with MD5 so that files are grouped only when size and hash both match.
 * Secure delete overwrites a file's bytes in three passes before removing it. Every method
 * swallows per-item I/O errors and skips that item, so one bad file never stops the batch.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;

namespace SelneRia.Services;

public class FileToolService : IFileToolService
{
    public Task<List<DuplicateGroup>> FindDuplicateFilesAsync(string rootDir, IProgress<int> progress,
        CancellationToken cancellationToken, int topGroups = 50)
    {
        return Task.Run(() =>
        {
            // Step 1: collect files, group by size
            var allFiles = new List<FileInfo>();
            // The directory walk uses an explicit stack instead of recursion, so deep trees cannot
            // overflow the call stack. A directory that cannot be listed is skipped together with
            // its whole subtree.
            var stack = new Stack<string>();
            stack.Push(rootDir);
            int scanned = 0;
            while (stack.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                string[] files;
                string[] subDirs;
                try { files = Directory.GetFiles(dir); subDirs = Directory.GetDirectories(dir); }
                catch { continue; }
                foreach (var f in files)
                {
                    // A path whose FileInfo cannot be built is left out of the comparison but is
                    // still counted as scanned.
                    try { allFiles.Add(new FileInfo(f)); } catch { }
                    scanned++;
                }
                foreach (var d in subDirs) stack.Push(d);
                // The count is checked once per directory, so a report is sent only when the
                // running total lands exactly on a multiple of 500. The report after the loop
                // always sends the final total.
                if (scanned % 500 == 0) progress.Report(scanned);
            }
            progress.Report(scanned);

            // Files with a unique length cannot have a duplicate, so only lengths held by two or
            // more files are read and hashed.
            var sizeGroups = allFiles.GroupBy(f => f.Length).Where(g => g.Count() > 1);
            var candidates = new List<DuplicateGroup>();
            // Ids are assigned before sorting and truncation, so the returned groups can have gaps
            // in their ids.
            int idCounter = 1;
            foreach (var sg in sizeGroups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Second step: MD5 within same size
                var byHash = new Dictionary<string, List<string>>();
                foreach (var f in sg)
                {
                    var h = ComputeMd5(f.FullName);
                    // An empty string marks a file that could not be read, and such a file never
                    // joins a hash group.
                    if (h == "") continue;
                    if (!byHash.TryGetValue(h, out var list)) { list = new List<string>(); byHash[h] = list; }
                    list.Add(f.FullName);
                }
                foreach (var kv in byHash)
                {
                    if (kv.Value.Count > 1)
                        candidates.Add(new DuplicateGroup { Id = idCounter++, SizeBytes = sg.Key, Count = kv.Value.Count, Files = kv.Value });
                }
            }
            // Sort by total wasted bytes desc
            return candidates.OrderByDescending(d => d.SizeBytes * d.Count).Take(topGroups).ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the MD5 of the file contents as a 32-character uppercase hex string, or an empty
    /// string on any exception.
    /// </summary>
    private static string ComputeMd5(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var hasher = MD5.Create();
            var hash = hasher.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Lists only the top-level files of the folder, without recursion. A missing folder gives an
    /// empty list.
    /// </summary>
    public Task<List<string>> GetFilesAsync(string rootDir)
    {
        return Task.Run(() =>
        {
            if (!Directory.Exists(rootDir)) return new List<string>();
            return Directory.GetFiles(rootDir).ToList();
        });
    }

    /// <summary>
    /// Does nothing, and gives no sign, when the source is missing or the target already exists.
    /// </summary>
    public Task RenameFileAsync(string oldPath, string newPath)
    {
        return Task.Run(() =>
        {
            if (File.Exists(oldPath) && !File.Exists(newPath))
                File.Move(oldPath, newPath);
        });
    }

    /// <summary>
    /// The count covers only files that were overwritten and deleted. Directories, missing paths
    /// and failed files are skipped silently.
    /// </summary>
    public Task<int> SecureDeleteAsync(IEnumerable<string> paths)
    {
        return Task.Run(() =>
        {
            int success = 0;
            foreach (var p in paths)
            {
                try
                {
                    if (Directory.Exists(p)) continue; // 只处理文件
                    if (!File.Exists(p)) continue;
                    OverwriteAndDelete(p);
                    success++;
                }
                catch { }
            }
            return success;
        });
    }

    /// <summary>
    /// Opening with FileMode.Open does not truncate, so each pass overwrites the original length in
    /// place. For example, a 2.5 MB file is written as chunks of 1 MB, 1 MB and 0.5 MB in each of
    /// the three passes.
    /// </summary>
    private static void OverwriteAndDelete(string path)
    {
        var fi = new FileInfo(path);
        long len = fi.Length;
        const int bufSize = 1024 * 1024;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Write);
        var buffer = new byte[bufSize];
        using var random = RandomNumberGenerator.Create();
        for (int pass = 0; pass < 3; pass++)
        {
            fs.Position = 0;
            long remaining = len;
            while (remaining > 0)
            {
                int chunk = (int)Math.Min(bufSize, remaining);
                if (pass == 0)
                    Array.Clear(buffer, 0, chunk); // 0
                else if (pass == 1)
                    Array.Fill(buffer, (byte)0xFF, 0, chunk);     // 0xFF
                else
                    random.GetBytes(buffer, 0, chunk);            // 随机
                fs.Write(buffer, 0, chunk);
                remaining -= chunk;
            }
            // Flushing at the end of each pass pushes that pass's bytes out before the position is
            // reset for the next pass.
            fs.Flush();
        }
        // Closed before the delete: Windows refuses to delete a file that is still open.
        fs.Dispose();
        File.Delete(path);
    }

    public Task<OrganizeResult> OrganizeByTypeAsync(string rootDir, IProgress<int> progress)
    {
        return Task.Run(() =>
        {
            var result = new OrganizeResult();
            if (!Directory.Exists(rootDir)) { result.Status = "目录不存在"; return result; }

            var files = Directory.GetFiles(rootDir);
            int done = 0;
            foreach (var f in files)
            {
                try
                {
                    // The extension is lowered and stripped of its dot, so "Photo.JPG" becomes
                    // "jpg". A file with no extension gives "", which goes to the catch-all
                    // category.
                    string ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant();
                    string category = Categorize(ext);
                    string destDir = Path.Combine(rootDir, category);
                    Directory.CreateDirectory(destDir);
                    string destFile = Path.Combine(destDir, Path.GetFileName(f));
                    // 源与目标相同时跳过
                    if (string.Equals(f, destFile, StringComparison.OrdinalIgnoreCase)) continue;
                    // If the target folder already holds a file with this name, the move throws,
                    // the catch skips the file, and it stays where it was.
                    File.Move(f, destFile);
                    result.Moved++;
                    result.MovedBytes += new FileInfo(destFile).Length;
                    result.Items.Add(new OrganizeItem { From = f, To = destFile });
                }
                catch { }
                done++;
                // Progress is reported as a whole percent after every file, including skipped
                // ones. For example, 3 of 8 files gives 37.5, which is truncated to 37.
                progress?.Report(files.Length > 0 ? (int)((double)done / files.Length * 100) : 100);
            }
            result.Status = "完成";
            return result;
        });
    }

    /// <summary>
    /// Matching is exact on the lowered extension. Any extension not listed falls to the last arm.
    /// </summary>
    private static string Categorize(string ext) => ext switch
    {
        "jpg" or "png" or "gif" or "bmp" or "ico" or "svg" or "tif" or "jpeg" or "webp" or "heic" or "tiff" => "图片",
        "doc" or "xls" or "ppt" or "pdf" or "odt" or "ods" or "txt" or "csv" or "rtf" or "docx" or "xlsx" or "pptx" or "md" => "文档",
        "mp4" or "mkv" or "avi" or "mov" or "wmv" or "flv" or "m4v" or "webm" or "ts" => "视频",
        "mp3" or "wav" or "aac" or "ogg" or "m4a" or "wma" or "flac" => "音频",
        "zip" or "rar" or "tar" or "bz2" or "iso" or "cab" or "7z" or "gz" or "xz" => "压缩包",
        "exe" or "msi" or "msu" or "appx" or "apk" => "安装包",
        _ => "其他"
    };
}
