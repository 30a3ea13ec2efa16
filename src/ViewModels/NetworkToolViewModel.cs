/*
 * A view model that backs a network tools screen: it lists active adapters and open ports,
 * resolves host names, and runs ping, multi-threaded download speed tests and repeated latency
 * traces through an injected network service. Adapters load once at construction, and the other
 * operations run as generated commands bound from the view. Ping, speed test and latency trace
 * share one paid flow: a charge check under the same feature key, optional user confirmation, the
 * operation, then a consume call recorded only after a usable result. The shared IsLoading flag is
 * raised for each operation and cleared in its finally block.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels
{
    public partial class NetworkToolViewModel : ObservableObject
    {
        /// <summary>
        /// The service performs all network work, while the charge guard decides whether a paid
        /// operation may run and records its use afterwards.
        /// </summary>
        private readonly INetworkToolService _networkService;
        private readonly ChargeGuard _charge;

        /// <summary>
        /// Both collections are cleared and refilled on each load, so the view always shows the
        /// latest full list rather than appending to it.
        /// </summary>
        public ObservableCollection<NetworkAdapter> Adapters { get; } = new();
        public ObservableCollection<PortInfo> Ports { get; } = new();

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string _statusText = "";

        [ObservableProperty] private string _host = "";
        [ObservableProperty] private string _dnsResult = "";

        [ObservableProperty] private string _pingHost = "";
        [ObservableProperty] private string _pingResultText = "";

        [ObservableProperty] private string _speedUrl = "";
        [ObservableProperty] private string _speedResultText = "";
        /// <summary>
        /// Passed straight to the speed test as the number of concurrent downloads, defaulting to
        /// 4.
        /// </summary>
        [ObservableProperty] private int _speedThreads = 4;

        // 延迟追踪
        [ObservableProperty] private string _latencyHost = "";
        [ObservableProperty] private string _latencyResultText = "";
        /// <summary>
        /// Holds one sample per trace attempt and is rebuilt from scratch on every trace.
        /// </summary>
        public ObservableCollection<double> LatencyPoints { get; } = new();

        public NetworkToolViewModel(INetworkToolService networkService, ChargeGuard charge)
        {
            _networkService = networkService;
            _charge = charge;
            // Started without awaiting, because a constructor cannot await; failures are caught
            // inside and reported through StatusText.
            _ = LoadAdaptersAsync();
        }

        private async Task LoadAdaptersAsync()
        {
            IsLoading = true;
            try
            {
                var list = await _networkService.GetNetworkAdaptersAsync();
                Adapters.Clear();
                foreach (var a in list) Adapters.Add(a);
                StatusText = $"检测到 {list.Count} 个活动的网络适配器";
            }
            catch (Exception ex) { StatusText = "读取网卡失败: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// A blank host returns before the loading flag is touched, leaving the previous DnsResult
        /// in place.
        /// </summary>
        [RelayCommand]
        private async Task QueryDnsAsync()
        {
            if (string.IsNullOrWhiteSpace(Host)) return;
            IsLoading = true;
            try
            {
                var ips = await _networkService.DnsQueryAsync(Host);
                // Each resolved address goes on its own line; an empty result clears the text.
                DnsResult = string.Join(Environment.NewLine, ips);
            }
            catch (Exception ex) { DnsResult = "查询失败: " + ex.Message; }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        private async Task RefreshPortsAsync()
        {
            IsLoading = true;
            try
            {
                var list = await _networkService.GetPortsAsync();
                Ports.Clear();
                foreach (var p in list) Ports.Add(p);
                StatusText = $"共 {list.Count} 个网络连接/监听端口";
            }
            catch (Exception ex) { StatusText = "读取端口失败: " + ex.Message; }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        private async Task PingAsync()
        {
            if (string.IsNullOrWhiteSpace(PingHost))
            {
                PingResultText = "请输入要 Ping 的主机";
                return;
            }

            // The gate first blocks unusable cases and pops up a warning only when points are
            // insufficient. When a charge applies, the user must confirm; declining returns
            // silently with the previous result text kept.
            var decision = await _charge.CheckAsync("net_diag", "网络诊断 Ping");
            if (!decision.CanUse)
            {
                PingResultText = decision.Message;
                if (decision.Insufficient)
                    MessageBox.Show(decision.Message, "积分不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (decision.NeedCharge)
            {
                if (MessageBox.Show(decision.Message + "\n\n是否继续？", "积分消费",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            // A fresh key per run, made before the work starts, so the later consume call can
            // identify this single use.
            var refKey = Guid.NewGuid().ToString("N");

            IsLoading = true;
            try
            {
                // Sends 4 echo requests per run.
                var r = await _networkService.PingAsync(PingHost, 4);
                // Returning inside the try still runs the finally, so the loading flag clears, and
                // the consume call below is skipped, so nothing is charged.
                if (!string.IsNullOrEmpty(r.Error))
                {
                    PingResultText = $"Ping {r.Host} 失败: {r.Error}";
                    return;
                }
                PingResultText =
                    $"Ping {r.Host}：发送 {r.Sent}，接收 {r.Received}，丢包 {r.LostPercent}%" +
                    Environment.NewLine +
                    $"延迟：平均 {r.AvgMs:0.#} ms，最小 {r.MinMs:0.#} ms，最大 {r.MaxMs:0.#} ms";

                // Consumption happens only after results are shown, and any exception from it is
                // ignored so the displayed result stays as it is.
                try { await _charge.ConsumeAsync("net_diag", refKey, "网络诊断 Ping"); }
                catch { }
            }
            catch (Exception ex) { PingResultText = "Ping 失败: " + ex.Message; }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        private async Task SpeedTestAsync()
        {
            if (string.IsNullOrWhiteSpace(SpeedUrl))
            {
                SpeedResultText = "请输入测速文件地址";
                return;
            }

            var decision = await _charge.CheckAsync("net_diag", "网络测速");
            if (!decision.CanUse)
            {
                SpeedResultText = decision.Message;
                if (decision.Insufficient)
                    MessageBox.Show(decision.Message, "积分不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (decision.NeedCharge)
            {
                if (MessageBox.Show(decision.Message + "\n\n是否继续？", "积分消费",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            var refKey = Guid.NewGuid().ToString("N");

            IsLoading = true;
            try
            {
                var r = await _networkService.SpeedTestMultiAsync(SpeedUrl, SpeedThreads);
                // Any status other than the completion string is shown as it is, and the run is
                // not charged.
                if (r.Status != "完成")
                {
                    SpeedResultText = r.Status;
                    return;
                }
                // Megabits are divided by 8 for megabytes per second, for example 80 Mbps is shown
                // as 10 MB/s.
                SpeedResultText =
                    $"多线程({r.Threads} 并发)下载 {r.DownloadedMB:0.##} MB，用时 {r.ElapsedMs:0} ms，" +
                    $"速率 {r.SpeedMbps:0.##} Mbps（{r.SpeedMbps / 8d:0.##} MB/s）";

                try { await _charge.ConsumeAsync("net_diag", refKey, "网络测速"); }
                catch { }
            }
            catch (Exception ex) { SpeedResultText = "测速失败: " + ex.Message; }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        private async Task PingTraceAsync()
        {
            if (string.IsNullOrWhiteSpace(LatencyHost))
            {
                LatencyResultText = "请输入要追踪延迟的主机";
                return;
            }

            var decision = await _charge.CheckAsync("net_diag", "延迟追踪");
            if (!decision.CanUse)
            {
                LatencyResultText = decision.Message;
                if (decision.Insufficient)
                    MessageBox.Show(decision.Message, "积分不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (decision.NeedCharge)
            {
                if (MessageBox.Show(decision.Message + "\n\n是否继续？", "积分消费",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            var refKey = Guid.NewGuid().ToString("N");

            IsLoading = true;
            // Cleared before the try, so the old chart disappears even when the new trace fails.
            LatencyPoints.Clear();
            try
            {
                // Requests 30 samples per trace.
                var pts = await _networkService.PingTraceAsync(LatencyHost, 30);
                foreach (var p in pts)
                    LatencyPoints.Add(p);
                // Only positive values count as successful replies, and zero or below counts as a
                // failure or timeout. For example, 30 samples with 27 positive give the average
                // and maximum over those 27 and report 3 lost.
                var ok = pts.Where(p => p > 0).ToList();
                if (ok.Count > 0)
                {
                    var avg = ok.Average();
                    var max = ok.Max();
                    var lost = pts.Count - ok.Count;
                    LatencyResultText = $"追踪 {pts.Count} 次：平均 {avg:0.#} ms，最大 {max:0.#} ms，失败/超时 {lost} 次";
                }
                else
                {
                    // With no positive samples, Average would throw on the empty list, so this
                    // branch reports total failure instead.
                    LatencyResultText = $"追踪 {pts.Count} 次：全部失败/超时";
                }

                // Charged even when every sample timed out, as long as the trace call itself
                // returned.
                try { await _charge.ConsumeAsync("net_diag", refKey, "延迟追踪"); }
                catch { }
            }
            catch (Exception ex) { LatencyResultText = "追踪失败: " + ex.Message; }
            finally { IsLoading = false; }
        }
    }
}
