/*
 * Draws speed history as filled line charts directly in OnRender. When Data has at least two
 * points it draws that one series in LineColor; otherwise it draws DownloadData and UploadData on
 * one shared scale in fixed green and blue. All four properties use AffectsRender, so assigning a
 * new array redraws the chart.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace EvvoBex.App;

public class SpeedChart : FrameworkElement
{
    public static readonly DependencyProperty DownloadDataProperty =
        DependencyProperty.Register(nameof(DownloadData), typeof(long[]), typeof(SpeedChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UploadDataProperty =
        DependencyProperty.Register(nameof(UploadData), typeof(long[]), typeof(SpeedChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(long[]), typeof(SpeedChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(Color), typeof(SpeedChart),
            new FrameworkPropertyMetadata(Color.FromRgb(0x23, 0x6D, 0xDF),
                FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Color DownloadColor = Color.FromRgb(0x14, 0xAE, 0x5C);
    private static readonly Color UploadColor = Color.FromRgb(0x23, 0x6D, 0xDF);

    public long[]? Data
    {
        get => (long[]?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public Color LineColor
    {
        get => (Color)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    public long[]? DownloadData
    {
        get => (long[]?)GetValue(DownloadDataProperty);
        set => SetValue(DownloadDataProperty, value);
    }

    public long[]? UploadData
    {
        get => (long[]?)GetValue(UploadDataProperty);
        set => SetValue(UploadDataProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Data takes precedence, so download and upload are ignored while Data holds two or more
        // points.
        if (Data is { Length: >= 2 } single)
        {
            // The scale has a floor of 1024, so small values stay low. For example, with data {0,
            // 512} the max is 1024 and 512 rises to half of the drawn range.
            var max = Math.Max(single.Max(), 1024);
            // The points span the full width; for example, a width of 300 with 4 points gives x =
            // 0, 100, 200, 300.
            double step = ActualWidth / (single.Length - 1);
            DrawSeries(dc, single, max, ActualHeight, step, LineColor);
            return;
        }
        var download = DownloadData;
        var upload = UploadData;
        if (download == null || download.Length < 2)
            return;
        if (upload == null)
            upload = new long[download.Length];
        // The Length check is needed because Max throws on an empty array.
        var maxVal = Math.Max(download.Max(), upload.Length > 0 ? upload.Max() : 0);
        maxVal = Math.Max(maxVal, 1024);
        var w = ActualWidth;
        var h = ActualHeight;
        // Upload points reuse the download spacing, so both series share x positions.
        var stepD = w / (download.Length - 1);
        DrawSeries(dc, download, maxVal, h, stepD, DownloadColor);
        DrawSeries(dc, upload, maxVal, h, stepD, UploadColor);
    }

    private static void DrawSeries(DrawingContext dc, long[] data, long maxVal, double h, double step, Color color)
    {
        // Keeps the top 15% empty. With h = 100, 0 maps to y = 100 and maxVal maps to y = 15.
        double YFor(long val) => h - ((double)val / maxVal) * h * 0.85;
        if (data.Length < 2) return;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The fill figure starts at bottom left, runs through each point, drops to the bottom
            // at the last x, and is closed.
            ctx.BeginFigure(new Point(0, h), true, true);
            for (int i = 0; i < data.Length; i++)
                ctx.LineTo(new Point(i * step, YFor(data[i])), true, false);
            ctx.LineTo(new Point((data.Length - 1) * step, h), true, false);
        }
        geometry.Freeze();
        // An alpha of 64 out of 255 gives a translucent fill, so the later series does not hide
        // the earlier one.
        var fillBrush = new SolidColorBrush(Color.FromArgb(64, color.R, color.G, color.B));
        fillBrush.Freeze();
        dc.DrawGeometry(fillBrush, null, geometry);
        var lineGeometry = new StreamGeometry();
        using (var ctx = lineGeometry.Open())
        {
            // A separate, open outline drawn after the fill, so it sits on top with a 1.5 px pen.
            ctx.BeginFigure(new Point(0, YFor(data[0])), isFilled: false, isClosed: false);
            for (int i = 1; i < data.Length; i++)
                ctx.LineTo(new Point(i * step, YFor(data[i])), true, false);
        }
        lineGeometry.Freeze();
        var lineBrush = new SolidColorBrush(color);
        lineBrush.Freeze();
        dc.DrawGeometry(null, new Pen(lineBrush, 1.5), lineGeometry);
    }
}
