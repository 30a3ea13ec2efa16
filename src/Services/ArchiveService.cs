/*
 * Extracts, creates and lists archives through SharpCompress, and each operation runs on a
 * thread-pool task through Task.Run. Before extraction writes an entry that has a key, it resolves
 * that entry's path and rejects it if it falls outside the target folder. Extraction and
 * compression both report progress as the percentage of files handled so far. Compression maps the
 * requested format to an archive type and a compression method, then streams each file through a
 * forward-only writer into a newly created file. Listing maps each entry to an ArchiveEntry record
 * without extracting anything.
 */
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace SelneRia.Services;

/// <summary>统一 RAR/7z/ZIP 解压、压缩、列表（SharpCompress），带进度回调。</summary>
public class ArchiveService : IArchiveService
{
    public Task ExtractAsync(string archivePath, string extractPath, IProgress<double> progress) => Task.Run(() =>
    {
        Directory.CreateDirectory(extractPath);
        string baseFull = Path.GetFullPath(extractPath);
        // The trailing separator makes the prefix test exact: with base C:\out, a target C:\out2\x
        // would pass a bare "C:\out" check but fails against "C:\out\".
        string basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        using var archive = ArchiveFactory.OpenArchive(archivePath);
        // Progress counts files only, because the loop skips directory entries; if the archive
        // holds no files, the loop never reaches the report, so a zero total is never divided by.
        int total = archive.Entries.Count(e => !e.IsDirectory);
        int done = 0;
        foreach (var entry in archive.Entries)
        {
            if (entry.IsDirectory) continue;
            if (entry.Key != null)
            {
                // Combining the key with the base and normalising it resolves ".." segments, so a
                // key like "../x.txt" lands outside baseFull and is rejected before anything is
                // written.
                string target = Path.GetFullPath(Path.Combine(baseFull, entry.Key));
                if (!target.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                    throw new ExtractionException("压缩包条目路径超出解压目录：" + entry.Key);
            }
            // ExtractFullPath keeps the entry's folder structure beneath extractPath, and
            // Overwrite replaces files that already exist.
            entry.WriteToDirectory(extractPath, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            done++;
            // Example: with 4 files this reports 25, 50, 75 and 100.
            progress.Report(done * 100.0 / total);
        }
    });

    public Task CompressAsync(string sourcePath, string archivePath, ArchiveFormat format, IProgress<double> progress) =>
        Task.Run(() =>
        {
            // 收集要压缩的文件
            var files = new List<(string entryName, string fullPath)>();
            // A folder source is walked recursively and each file is stored under its path
            // relative to that folder, which keeps the tree; a single file is stored under its
            // bare name.
            if (Directory.Exists(sourcePath))
            {
                foreach (var f in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
                    files.Add((Path.GetRelativePath(sourcePath, f), f));
            }
            else if (File.Exists(sourcePath))
            {
                files.Add((Path.GetFileName(sourcePath), sourcePath));
            }
            // Thrown when the path is neither an existing folder nor an existing file, or when the
            // folder holds no files.
            if (files.Count == 0) throw new InvalidOperationException("没有可压缩的文件");

            // Any format other than SevenZip, Tar or GZip falls back to Zip with Deflate; this
            // switch and the next one must stay in step so that each type gets its matching
            // method.
            var archiveType = format switch
            {
                ArchiveFormat.SevenZip => ArchiveType.SevenZip,
                ArchiveFormat.Tar => ArchiveType.Tar,
                ArchiveFormat.GZip => ArchiveType.GZip,
                _ => ArchiveType.Zip,
            };
            var compression = format switch
            {
                ArchiveFormat.SevenZip => CompressionType.LZMA,
                ArchiveFormat.Tar => CompressionType.None,
                ArchiveFormat.GZip => CompressionType.GZip,
                _ => CompressionType.Deflate,
            };

            // 直接写入目标文件路径
            // The writer, unlike a writable archive, can also write 7z.
            using var fs = File.Create(archivePath);
            using var writer = WriterFactory.OpenWriter(fs, archiveType, new WriterOptions(compression));
            int total = files.Count;
            int done = 0;
            foreach (var (name, full) in files)
            {
                writer.Write(name, full);
                done++;
                progress.Report(done * 100.0 / total);
            }
            progress.Report(100);
        });

    public Task<List<ArchiveEntry>> ListContentsAsync(string archivePath) => Task.Run(() =>
    {
        var list = new List<ArchiveEntry>();
        using var archive = ArchiveFactory.OpenArchive(archivePath);
        foreach (var e in archive.Entries)
        {
            // Null keys become empty strings and a missing timestamp becomes DateTime.MinValue, so
            // these fields are never null.
            list.Add(new ArchiveEntry
            {
                Name = Path.GetFileName(e.Key) ?? "",
                Path = e.Key ?? "",
                Size = e.Size,
                CompressedSize = e.CompressedSize,
                LastModified = e.LastModifiedTime ?? DateTime.MinValue,
                IsDirectory = e.IsDirectory,
            });
        }
        return list;
    });
}
