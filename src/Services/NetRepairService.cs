/*
 * Runs Windows network-reset commands one after another and reports each one as a RepairStep. Each
 * command runs without a window and with its output captured. A step's Detail joins the trimmed
 * stdout and stderr. An exception becomes a failed step and does not stop the others.
 */
using System.Diagnostics;

namespace SelneRia.Services
{
    public class RepairStep
    {
        public string Name { get; set; } = "";
        public string Detail { get; set; } = "";
        public bool Success { get; set; }
        public string StatusText => Success ? "成功" : "失败";
    }

    /// <summary>网络修复:重置 DNS 缓存 / 重置 Winsock 与 TCP/IP 协议栈(部分操作需管理员权限)。</summary>
    public class NetRepairService
    {
        /// <summary>
        /// Steps run in the listed order on one background thread, and a failed step does not skip
        /// the later ones.
        /// </summary>
        public Task<List<RepairStep>> RepairAsync() => Task.Run(() => new List<RepairStep>
        {
            Run("刷新 DNS 缓存", "ipconfig.exe", "/flushdns"),
            Run("清除 ARP 缓存", "netsh.exe", "interface ip delete arpcache"),
            Run("重置 Winsock 目录", "netsh.exe", "winsock reset"),
            Run("重置 TCP/IP 协议栈", "netsh.exe", "int ip reset")
        });

        private static RepairStep Run(string name, string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using var p = Process.Start(psi);
                string o = p?.StandardOutput.ReadToEnd() ?? "";
                string e = p?.StandardError.ReadToEnd() ?? "";
                p?.WaitForExit();
                // If no process was started, the exit code counts as -1, so the step is marked
                // failed with an empty Detail.
                bool ok = (p?.ExitCode ?? -1) == 0;
                return new RepairStep { Name = name, Detail = (o.Trim() + " " + e.Trim()).Trim(), Success = ok };
            }
            catch (Exception ex)
            {
                return new RepairStep { Name = name, Detail = ex.Message, Success = false };
            }
        }
    }
}
