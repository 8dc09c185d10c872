namespace Evdevex.Controls;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// 批注画布：鼠标经 ElecRenderer 绘制，触摸转交给 ElecRenderer，擦除时显示橡皮擦
/// </summary>
public class ElecCanvas : InkCanvas
{
    private readonly ElecRenderer renderer;
    private EraseAdorner eraseAdorner;
    private Point lastErasePoint;
    private ElecInkMode inkMode;

    public ElecInkMode InkMode
    {
        get { return inkMode; }
        set
        {
            inkMode = value;
            renderer.Enabled = value != ElecInkMode.None;
            if (value != ElecInkMode.Erase)
            {
                EndErase();
            }
        }
    }

    public ElecCanvas()
    {
        EditingMode = InkCanvasEditingMode.None;
        DefaultDrawingAttributes.Color = Colors.Red; // ColorRadio 默认选中的颜色
        renderer = new ElecRenderer(this);
        DynamicRenderer = renderer;
        CanvasManager.Elecs.Add(this);
    }

    public void LoadedEraseAdorner(double width, double height)
    {
        EraserShape = new RectangleStylusShape(width, height);
        if (eraseAdorner == null)
        {
            var layer = AdornerLayer.GetAdornerLayer(this);
            if (layer == null)
            {
                return;
            }
            eraseAdorner = new EraseAdorner(this) { IsHitTestVisible = false };
            layer.Add(eraseAdorner);
        }
        eraseAdorner.EraseSize = new Size(width, height);
        eraseAdorner.EraseImage = new DrawingImage(new GeometryDrawing(Brushes.White, new Pen(Brushes.Gray, 1), new RectangleGeometry(new Rect(0, 0, width, height))));
    }

    public void StartErase(Point p)
    {
        lastErasePoint = p;
        if (eraseAdorner != null)
        {
            eraseAdorner.ShowErase = true;
        }
        Erasing(p);
    }

    public void Erasing(Point p)
    {
        Strokes.Erase(new[] { lastErasePoint, p }, EraserShape);
        lastErasePoint = p;
        eraseAdorner?.SetPoint(p);
    }

    public void EndErase()
    {
        if (eraseAdorner != null && eraseAdorner.ShowErase)
        {
            eraseAdorner.ShowErase = false;
            eraseAdorner.InvalidateVisual();
        }
    }

    protected override void OnTouchDown(TouchEventArgs e)
    {
        base.OnTouchDown(e);
        if (InkMode == ElecInkMode.None)
        {
            return;
        }
        CaptureTouch(e.TouchDevice);
        renderer.StylusDown(e.TouchDevice.Id, e.Timestamp, GetTouchPoints(e));
        e.Handled = true;
    }

    protected override void OnTouchMove(TouchEventArgs e)
    {
        base.OnTouchMove(e);
        renderer.StylusMove(e.TouchDevice.Id, e.Timestamp, GetTouchPoints(e));
    }

    protected override void OnTouchUp(TouchEventArgs e)
    {
        base.OnTouchUp(e);
        ReleaseTouchCapture(e.TouchDevice);
        renderer.ReleaseStylus(e.TouchDevice.Id);
    }

    private StylusPointCollection GetTouchPoints(TouchEventArgs e)
    {
        return new StylusPointCollection(e.GetIntermediateTouchPoints(this).Select(x => new StylusPoint(x.Position.X, x.Position.Y)));
    }
}
