using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    // The chart surface of MainWindow.xaml (a Grid per chart): its Canvas holds a Polyline per visible series over the
    // time axis (TimeAxisStartSeconds, TimeAxisDurationSeconds) and the value axis (MinimumY..MaximumY), its Rectangle
    // the selected range. Dragging selects a time range through the chart's selection methods; moving sets its hover.
    private void ChartSurface_Loaded(object sender, RoutedEventArgs e)
    {
        // Ignores any Grid whose DataContext is not a chart, so the handlers below can assume one.
        if (sender is not Grid { DataContext: MetricChartViewModel chart } surface)
        {
            return;
        }

        // New points end in TimeAxisEndSeconds (CopyStateFrom raises every axis property after SetPoints).
        PropertyChangedEventHandler onChartChanged = (_, args) =>
        {
            if (args.PropertyName is nameof(MetricChartViewModel.TimeAxisEndSeconds))
            {
                DrawChart(surface, chart);
            }
            else if (args.PropertyName is nameof(MetricChartViewModel.SelectionStartSeconds) or nameof(MetricChartViewModel.SelectionEndSeconds))
            {
                PlaceChartSelection(surface, chart);
            }
        };
        chart.PropertyChanged += onChartChanged;
        // Unloaded calls this to detach the handler. The handler captures the surface, so without
        // it the chart keeps the Grid alive and keeps redrawing it.
        surface.Tag = (Action)(() => chart.PropertyChanged -= onChartChanged);
        DrawChart(surface, chart);
    }

    private void ChartSurface_Unloaded(object sender, RoutedEventArgs e)
    {
        (((Grid)sender).Tag as Action)?.Invoke();
    }

    private void ChartSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Grid { DataContext: MetricChartViewModel chart } surface)
        {
            DrawChart(surface, chart);
        }
    }

    private void ChartSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Grid { DataContext: MetricChartViewModel chart } surface)
        {
            return;
        }

        // Capturing keeps MouseMove and MouseLeftButtonUp arriving when the drag leaves the
        // surface. MouseMove only extends the selection while captured.
        surface.CaptureMouse();
        chart.BeginSelection(SecondsAt(surface, chart, e));
    }

    private void ChartSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Grid { DataContext: MetricChartViewModel chart } surface)
        {
            return;
        }

        var seconds = SecondsAt(surface, chart, e);
        if (surface.IsMouseCaptured)
        {
            chart.UpdateSelection(seconds);
        }

        var x = e.GetPosition(surface).X;
        chart.IsPointerOver = true;
        chart.HoverSeconds = seconds;
        chart.HoverText = MetricChartViewModel.FormatDuration(seconds);
        // Hover is a single x, so it serves as both edges of the placement.
        var (alignment, margin) = OverlayPlacement(x, x, surface.ActualWidth);
        chart.SetHoverOverlay(alignment, margin);
    }

    private void ChartSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A button-up without a press on this surface (no capture) leaves the selection unchanged.
        if (sender is not Grid { DataContext: MetricChartViewModel chart } surface || !surface.IsMouseCaptured)
        {
            return;
        }

        var seconds = SecondsAt(surface, chart, e);
        surface.ReleaseMouseCapture();
        // The drag start comes from BeginSelection. The end may lie before it; PlaceChartSelection
        // orders the two.
        chart.SetSelection(chart.SelectionStartSeconds, seconds);
    }

    private void ChartSurface_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Grid { DataContext: MetricChartViewModel chart })
        {
            chart.IsPointerOver = false;
            chart.HoverSeconds = null;
        }
    }

    // The pointer's x over the time axis, as a whole second within the chart's samples.
    private static double SecondsAt(Grid surface, MetricChartViewModel chart, MouseEventArgs e)
    {
        // Clamping maps a drag past either edge to the axis ends. Max(1, width) avoids dividing by
        // zero before layout. Example: width 400, x 100, start 10, duration 60 gives 10 + 0.25 ×
        // 60 = 25.
        var x = Math.Clamp(e.GetPosition(surface).X, 0, surface.ActualWidth);
        return chart.ClampToTimeline(chart.TimeAxisStartSeconds + x / Math.Max(1, surface.ActualWidth) * chart.TimeAxisDurationSeconds);
    }

    private static double XAt(Grid surface, MetricChartViewModel chart, double seconds)
    {
        return (seconds - chart.TimeAxisStartSeconds) / chart.TimeAxisDurationSeconds * surface.ActualWidth;
    }

    private static void DrawChart(Grid surface, MetricChartViewModel chart)
    {
        // The Grid must contain a Canvas and a Rectangle, or First throws.
        var canvas = surface.Children.OfType<Canvas>().First();
        canvas.Children.Clear();
        var height = surface.ActualHeight;
        // Epsilon keeps a flat range (max equal to min) from dividing by zero. Such points then
        // sit on the bottom edge.
        var valueRange = Math.Max(double.Epsilon, chart.MaximumY - chart.MinimumY);
        foreach (var series in chart.Series.Where(series => series.IsVisible))
        {
            var line = new Polyline { Stroke = series.Brush, StrokeThickness = 1.5 };
            foreach (var point in series.Points)
            {
                // Canvas y grows downwards, so the value is flipped. Example: min 0, max 100,
                // height 200, value 25 gives y 150.
                line.Points.Add(new Point(XAt(surface, chart, point.TimeSeconds), height - (point.Value - chart.MinimumY) / valueRange * height));
            }

            canvas.Children.Add(line);
        }

        // The band's x depends on width and axis, so every redraw re-places it.
        PlaceChartSelection(surface, chart);
    }

    private static void PlaceChartSelection(Grid surface, MetricChartViewModel chart)
    {
        var band = surface.Children.OfType<Rectangle>().First();
        if (chart.SelectionStartSeconds is not double start || chart.SelectionEndSeconds is not double end)
        {
            band.Visibility = Visibility.Collapsed;
            return;
        }

        var left = XAt(surface, chart, Math.Min(start, end));
        var right = XAt(surface, chart, Math.Max(start, end));
        band.Margin = new Thickness(left, 0, 0, 0);
        // At least one pixel wide, so a zero-length selection stays visible.
        band.Width = Math.Max(1, right - left);
        band.Visibility = Visibility.Visible;
        var (alignment, margin) = OverlayPlacement(left, right, surface.ActualWidth);
        chart.SetSelectionOverlay(alignment, margin);
    }

    // Overlay text from left rightwards on the left half of the chart, else ending at right.
    private static (HorizontalAlignment Alignment, Thickness Margin) OverlayPlacement(double left, double right, double width)
    {
        // Example: width 400, left 100 gives left-aligned at 100. Left 300, right 350 gives
        // right-aligned with a right margin of 50.
        return left <= width / 2
            ? (HorizontalAlignment.Left, new Thickness(left, 0, 0, 0))
            : (HorizontalAlignment.Right, new Thickness(0, 0, Math.Max(0, width - right), 0));
    }
}
