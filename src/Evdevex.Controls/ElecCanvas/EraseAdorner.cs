/*
 * Adorner that draws EraseImage in a box of EraseSize centred on the last point given to SetPoint,
 * only while ShowErase is true.
 */
namespace Evdevex.Controls;

using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;


public class EraseAdorner : Adorner
{
    public EraseAdorner(UIElement adornedElement) : base(adornedElement)
    {
    }

    Rect EraseRect { get; set; }
    public bool ShowErase { get; set; }
    public ImageSource EraseImage { get; set; }

    public Size EraseSize { get; set; }

    protected override Size ArrangeOverride(Size finalSize)
    {
        return finalSize;
    }

    public void SetPoint(Point p)
    {
        // For example, a 76.8 by 115.2 box at (100,100) starts at (61.6,42.4); InvalidateVisual
        // makes OnRender draw it there.
        EraseRect = new Rect(p.X - EraseSize.Width / 2, p.Y - EraseSize.Height / 2, EraseSize.Width, EraseSize.Height);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext draw)
    {
        if (ShowErase)
        {
            draw.DrawImage(EraseImage, EraseRect);
        }

        base.OnRender(draw);
    }
}
