/*
 * Keeps app-wide ink settings in static properties: the registered canvases, the active one, the
 * current ElecInkMode and the eraser size. Activating a canvas makes it the only hit-testable one
 * in Elecs and reapplies the stored mode to it. Mode changes switch off InkCanvas's own
 * EditingMode and set the InkMode that ElecRenderer reads instead.
 */
namespace Evdevex.Controls;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public class CanvasManager
{
    public static ElecCanvas CurrentCanvas { get; set; }
    /// <summary>
    /// Read by ElecRenderer at each accepted down and passed to LoadedEraseAdorner when Erase mode
    /// is applied.
    /// </summary>
    public static Size EraserSize { get; set; } = new Size(76.8, 115.2);
    public static List<ElecCanvas> Elecs { get; set; } = new List<ElecCanvas>();

    public static ElecInkMode ElecInkMode { get; set; } = ElecInkMode.None;
    public static void ActivateElecCanvas(ElecCanvas currentCanvas)
    {
        CurrentCanvas = currentCanvas;
        foreach (var eleCanvas in Elecs)
        {
            eleCanvas.IsHitTestVisible = eleCanvas.Equals(currentCanvas);
        }
        // Reapplies the stored mode so the newly active canvas matches it.
        SetElecCanvasType(ElecInkMode);
    }

    public static void SetElecCanvasType(ElecInkMode mode)
    {
        // With no active canvas the mode is not stored either, so a later ActivateElecCanvas
        // reapplies the previous mode.
        if (CurrentCanvas == null)
        {
            return;
        }

        ElecInkMode = mode;

        CurrentCanvas.EditingMode = InkCanvasEditingMode.None;
        switch (mode)
        {
            case ElecInkMode.None:
                CurrentCanvas.InkMode = ElecInkMode.None;
                // None also turns off hit testing, so the canvas stops receiving input.
                CurrentCanvas.IsHitTestVisible = false;
                break;
            case ElecInkMode.Ink:
                CurrentCanvas.InkMode = ElecInkMode.Ink;
                CurrentCanvas.IsHitTestVisible = true;
                CurrentCanvas.Cursor = Cursors.Arrow;
                break;
            case ElecInkMode.Erase:
                {
                    CurrentCanvas.InkMode = ElecInkMode.Erase;
                    CurrentCanvas.IsHitTestVisible = true;

                    CurrentCanvas.LoadedEraseAdorner(EraserSize.Width, EraserSize.Height);
                }
                break;
        }
    }

    public static void UpdateEraserSize(Size size)
    {
        EraserSize = size;
        // Outside Erase mode only the size is stored; it is used the next time Erase mode loads
        // the adorner.
        if (ElecInkMode == ElecInkMode.Erase)
        {
            foreach (var ink in Elecs)
            {
                ink.LoadedEraseAdorner(EraserSize.Width, EraserSize.Height);
            }
        }
    }

    /// <summary>
    /// Sets InkMode on every registered canvas but changes hit testing, cursor and eraser adorner
    /// only on CurrentCanvas; the others keep their hit-test state.
    /// </summary>
    public static void SetAllElecCanvasType(ElecInkMode mode)
    {
        ElecInkMode = mode;
        foreach (var ink in Elecs)
        {
            ink.EditingMode = InkCanvasEditingMode.None;
            switch (mode)
            {
                case ElecInkMode.None:
                    ink.InkMode = ElecInkMode.None;
                    if (ink.Equals(CurrentCanvas))
                    {
                        ink.IsHitTestVisible = false;
                    }
                    break;
                case ElecInkMode.Ink:
                    ink.InkMode = ElecInkMode.Ink;
                    if (ink.Equals(CurrentCanvas))
                    {
                        ink.IsHitTestVisible = true;
                        ink.Cursor = Cursors.Arrow;

                    }
                    break;
                case ElecInkMode.Erase:
                    ink.InkMode = ElecInkMode.Erase;
                    if (ink.Equals(CurrentCanvas))
                    {
                        ink.IsHitTestVisible = true;
                        ink.LoadedEraseAdorner(EraserSize.Width, EraserSize.Height);
                    }

                    break;
            }
        }
    }
}
