using System.Windows;
using System.Windows.Media;

namespace EvvoBex.App;

/// <summary>
/// Векторный логотип V — два наклонных четырёхугольника с диагональными краями.
/// Рисуется программно через StreamGeometry.
/// </summary>
public class VLogoControl : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double w = ActualWidth;
        double h = ActualHeight;
        // Before the first layout, or when collapsed, ActualWidth or ActualHeight is 0, so there
        // is nothing to scale the figure against.
        if (w <= 0 || h <= 0) return;

        // Тень — полупрозрачный indigo
        var shadowBrush = new LinearGradientBrush(
            Color.FromArgb(0x99, 0x3B, 0x5B, 0xDB),
            Color.FromArgb(0x66, 0x4A, 0x6C, 0xF7), 90);
        shadowBrush.Freeze();

        // Основная фигура — яркий indigo
        var mainBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        mainBrush.GradientStops = new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(0x63, 0x80, 0xFF), 0),
            new GradientStop(Color.FromRgb(0x4A, 0x6C, 0xF7), 0.5),
            new GradientStop(Color.FromRgb(0x7B, 0x9B, 0xFF), 1)
        };
        mainBrush.Freeze();

        // Тень со смещением, затем основная фигура
        var shadow = BuildVGeometry(w, h);
        // The shadow shifts left and down in proportion to size: at 100×100 it moves by (-4, 3.5).
        dc.PushTransform(new TranslateTransform(-w * 0.04, h * 0.035));
        dc.DrawGeometry(shadowBrush, null, shadow);
        // Pop must pair with the PushTransform above, or the main figure would inherit the shadow
        // offset.
        dc.Pop();

        var main = BuildVGeometry(w, h);
        // The main figure is drawn after the shadow so it lies on top of it.
        dc.DrawGeometry(mainBrush, null, main);
    }

    private static StreamGeometry BuildVGeometry(double w, double h)
    {
        var geo = new StreamGeometry();
        using (StreamGeometryContext ctx = geo.Open())
        {
            // Левый параллелограмм
            ctx.BeginFigure(new Point(w * 0.08, 0), true, true);
            ctx.LineTo(new Point(w * 0.38, 0), true, false);
            ctx.LineTo(new Point(w * 0.55, h), true, false);
            ctx.LineTo(new Point(w * 0.25, h), true, false);

            // Правая фигура (с наклоном в обратную сторону)
            ctx.BeginFigure(new Point(w * 0.42, 0), true, true);
            ctx.LineTo(new Point(w * 0.92, 0), true, false);
            ctx.LineTo(new Point(w * 0.62, h), true, false);
            // This fourth point at 70% of the height gives the right figure its slanted lower edge
            // instead of a point at the base.
            ctx.LineTo(new Point(w * 0.50, h * 0.70), true, false);
        }
        // Frozen only once the context is closed, since closing it writes into the geometry.
        geo.Freeze();
        return geo;
    }
}
