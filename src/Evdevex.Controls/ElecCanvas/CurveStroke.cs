/*
 * Stroke subclass whose DrawCore passes straight to the base Stroke drawing; ElecRenderer builds
 * one per contact for live ink.
 */
namespace Evdevex.Controls;

using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;


public class CurveStroke:Stroke
{
    public CurveStroke(StylusPointCollection stylusPoints, DrawingAttributes drawingAttributes) : base(stylusPoints, drawingAttributes)
    {

    }
    protected override void DrawCore(DrawingContext drawingContext, DrawingAttributes drawingAttributes)
    {
        base.DrawCore(drawingContext, drawingAttributes);
    }
}
