/*
 * Code-behind for the network tools page. It takes NetworkToolViewModel from the application host,
 * makes it the data context, and turns each button click into a call to one of its async commands.
 * Grids and the latency chart are refreshed only after a command finishes. The port grid is bound
 * to the current Ports collection, and the canvas chart is redrawn from LatencyPoints. Before a
 * speed test, the thread count chosen in the combo box is copied into SpeedThreads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class NetworkToolPage : Page
{
    private readonly NetworkToolViewModel _vm;

    public NetworkToolPage()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model is not registered, so the page cannot be
        // built without it.
        _vm = App.CurrentHost.Services.GetRequiredService<NetworkToolViewModel>();
        DataContext = _vm;
        // 绑定适配器集合
        AdapterGrid.ItemsSource = _vm.Adapters;
    }

    private async void QueryDns_Click(object sender, RoutedEventArgs e)
    {
        await _vm.QueryDnsCommand.ExecuteAsync(null);
    }

    private async void RefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        await _vm.RefreshPortsCommand.ExecuteAsync(null);
        // Ports is read after the await, so the grid gets the collection present once the refresh
        // has finished.
        PortGrid.ItemsSource = _vm.Ports; // 重新绑定到新的集合
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        await _vm.PingCommand.ExecuteAsync(null);
    }

    private async void SpeedTest_Click(object sender, RoutedEventArgs e)
    {
        // 读取线程数选择
        int threads = 4;
        // The thread count stays 4 when nothing is selected, the content is null, or the text does
        // not parse. For example, "8 线程" becomes "8", which gives 8.
        if (SpeedThreadsBox.SelectedItem is ComboBoxItem item)
        {
            var text = item.Content?.ToString()?.Replace(" 线程", "") ?? "4";
            if (int.TryParse(text, out var t)) threads = t;
        }
        // This is set before the command runs, so the test uses the chosen count.
        _vm.SpeedThreads = threads;
        await _vm.SpeedTestCommand.ExecuteAsync(null);
    }

    private async void PingTrace_Click(object sender, RoutedEventArgs e)
    {
        await _vm.PingTraceCommand.ExecuteAsync(null);
        // The chart is redrawn only here, once the trace command has completed.
        DrawLatency();
    }

    /// <summary>
    /// Clears the canvas and plots LatencyPoints as a polyline scaled to the largest valid value.
    /// Values of zero or less count as failures and get red dots on the baseline. An empty list
    /// shows a hint text instead.
    /// </summary>
    private void DrawLatency()
    {
        LatencyCanvas.Children.Clear();
        LatencyAxisLabel.Text = "延迟 ms（纵轴随最大值缩放）";
        var points = _vm.LatencyPoints;
        if (points.Count == 0)
        {
            LatencyCanvas.Children.Add(new TextBlock
            {
                Text = "点击「开始追踪」绘制延迟随时间变化曲线",
                FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(12, 8, 0, 0)
            });
            return;
        }

        double w = LatencyCanvas.ActualWidth;
        double h = LatencyCanvas.ActualHeight;
        // Before layout, ActualWidth and ActualHeight are 0, so fixed sizes are used. After
        // subtracting 16, a width of 860 leaves a plot from x=4 to x=848.
        if (w <= 0) w = 860;
        if (h <= 0) h = 160;
        w -= 16;
        h -= 16;

        var validPoints = points.Where(p => p > 0).ToList();
        // Failures are left out of the scale. The top is 10% above the largest value but never
        // below 20. A maximum of 50 gives 55, 15 gives 20, and no valid points gives 20.
        double maxV = validPoints.Count > 0 ? Math.Max(20, validPoints.Max() * 1.1) : 20;

        var axis = new Line
        {
            X1 = 4, Y1 = 4 + h, X2 = 4 + w, Y2 = 4 + h,
            Stroke = (Brush)FindResource("DividerBrush"),
            StrokeThickness = 1
        };
        LatencyCanvas.Children.Add(axis);

        var polyline = new Polyline
        {
            Stroke = (Brush)FindResource("PrimaryBrush"),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        };
        var polyPoints = new PointCollection();
        for (int i = 0; i < points.Count; i++)
        {
            // Points are spaced evenly across the width, and a single point sits at x=4. With 5
            // points and w=844, the step is 211.
            double x = 4 + (points.Count > 1 ? i * w / (points.Count - 1) : 0);
            // The value is scaled so maxV reaches the top and 0 lands on the baseline 4+h. With
            // maxV 55 and h 144, a value of 27.5 gives y=76.
            double y = 4 + h - (points[i] / maxV) * h;
            polyPoints.Add(new Point(x, y));
        }
        polyline.Points = polyPoints;
        LatencyCanvas.Children.Add(polyline);

        // 画失败/超时的红点
        var failBrush = new SolidColorBrush(Color.FromRgb(224, 74, 74));
        // The second pass uses the same x formula, so each dot lines up with its point on the
        // polyline.
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i] <= 0)
            {
                double x = 4 + (points.Count > 1 ? i * w / (points.Count - 1) : 0);
                var dot = new Ellipse
                {
                    Width = 8, Height = 8,
                    Fill = failBrush
                };
                Canvas.SetLeft(dot, x - 4);
                // The 8-pixel dot is offset by half its size, so it is centred on the baseline.
                Canvas.SetTop(dot, 4 + h - 4);
                LatencyCanvas.Children.Add(dot);
            }
        }

        // This replaces the interim label with the actual scale. The empty-list path keeps the
        // earlier text.
        LatencyAxisLabel.Text = $"延迟 ms（纵轴最大值 {maxV:0.#}，红点=失败/超时）";
    }
}
