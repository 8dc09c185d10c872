/*
 * FrameworkElement that re-records its DrawingGroup as one transparent rectangle covering the new
 * size on every size change.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System;

namespace Evdevex.Controls;


public class SimpleInk : FrameworkElement
{
    DrawingGroup Draw = new DrawingGroup();
    DrawingVisual InkDraw = new DrawingVisual();
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        SizeChanged += SimpleInk_SizeChanged;
    }

    private void SimpleInk_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        using DrawingContext dc = Draw.Open();
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, e.NewSize.Width, e.NewSize.Height));
        dc.Close();
    }
}
