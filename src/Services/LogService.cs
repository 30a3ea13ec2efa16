/*
 * Appends timestamped, levelled lines to one log file per local day under LocalAppData and reads
 * them back. Info, Warn and Error all go through Write. Write serializes appends through a shared
 * lock so that concurrent callers do not interleave lines. The constructor creates the folder up
 * front so the first append has somewhere to go.
 */
using System.IO;

namespace SelneRia.Services
{
    /// <summary>日志服务:写入 %LocalAppData%\SelneRia\logs\app-yyyyMMdd.log。</summary>
    public class LogService
    {
        public string LogDirectory { get; }
        private readonly object _lock = new();

        public LogService()
        {
            LogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelneRia", "logs");
            Directory.CreateDirectory(LogDirectory);
        }

        public void Info(string msg) => Write("INFO", msg);
        public void Warn(string msg) => Write("WARN", msg);
        public void Error(string msg, Exception? ex = null)
            => Write("ERROR", ex == null ? msg : $"{msg} | {ex.GetType().Name}: {ex.Message}");

        private void Write(string level, string msg)
        {
            try
            {
                // The file name is worked out again on every write, so a message logged after
                // midnight starts the next day's file.
                lock (_lock)
                    File.AppendAllText(
                        Path.Combine(LogDirectory, $"app-{DateTime.Now:yyyyMMdd}.log"),
                        $"{DateTime.Now:HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}");
            }
            catch { /* 日志失败不影响主流程 */ }
        }

        public string ReadToday()
        {
            try
            {
                var p = Path.Combine(LogDirectory, $"app-{DateTime.Now:yyyyMMdd}.log");
                return File.Exists(p) ? File.ReadAllText(p) : "";
            }
            catch { return ""; }
        }

        public IEnumerable<string> LogFiles()
        {
            if (!Directory.Exists(LogDirectory)) return Enumerable.Empty<string>();
            // The names embed yyyyMMdd, so sorting them as strings in descending order puts the
            // newest first. Only the 30 newest are returned.
            return Directory.GetFiles(LogDirectory, "app-*.log").OrderByDescending(f => f).Take(30);
        }
    }
}
