/*
 * Turns stylus contacts on an ElecCanvas into live ink strokes or eraser movement, depending on
 * the canvas's InkMode. Contacts arrive from the stylus-pipeline overrides, which act only for
 * device id 0, or from the public StylusDown, StylusMove and ReleaseStylus methods, which take any
 * id. A down inside ElementBounds registers a StylusModel in Strokes. Later moves for that id
 * extend its CurveStroke or feed the eraser, and a release removes the entry. Canvas work is
 * queued to its Dispatcher, so Strokes is shared between the calling thread and the UI thread.
 */
namespace Evdevex.Controls;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Input.StylusPlugIns;

internal class ElecRenderer : DynamicRenderer
{
    private readonly ElecCanvas Ink;
    /// <summary>
    /// Active contacts keyed by device id; written on the calling thread and read inside Dispatcher
    /// callbacks.
    /// </summary>
    public readonly ConcurrentDictionary<int, StylusModel> Strokes;
    /// <summary>
    /// Id of the one contact that drives the eraser, or null. It is set and cleared only inside
    /// Dispatcher callbacks, so a second contact in Erase mode neither starts nor moves the eraser.
    /// </summary>
    int? EraseId;
    public ElecRenderer(ElecCanvas ink)
    {
        Ink = ink;
        Strokes = new ConcurrentDictionary<int, StylusModel>();
    }

    protected override void OnStylusMove(RawStylusInput input)
    {
        // Other device ids return before base.OnStylusMove, so they get neither this handling nor
        // the base dynamic rendering; the other overrides filter the same way.
        if (input.StylusDeviceId != 0)
            return;
        _ = Ink.Dispatcher.InvokeAsync(() =>
        {
            // Only contacts accepted by a down inside ElementBounds are handled; moves for unknown
            // ids are dropped.
            if (!Strokes.ContainsKey(input.StylusDeviceId))
            {
                return;
            }

            var stylusPoints = input.GetStylusPoints();
            if (stylusPoints == null)
            {
                return;
            }

            switch (Ink.InkMode)
            {
                case ElecInkMode.Ink:
                    if(Strokes.TryGetValue(input.StylusDeviceId, out var stroke))
                    {
                        // A queued move older than the last applied one is discarded, so callbacks
                        // that run out of order cannot draw backwards.
                        if(stroke.Timestamp>input.Timestamp){return;}
                        DrawLine(stroke,stylusPoints);
                        stroke.StylusPointCollection = input.GetStylusPoints();
                        stroke.Timestamp = input.Timestamp;
                        stroke.StylusDeviceId = input.StylusDeviceId;
                    }
                    break;
                case ElecInkMode.Erase:
                    {
                        if (!Strokes.TryGetValue(input.StylusDeviceId, out var eraseStroke))
                        {
                            return;
                        }

                        if (eraseStroke.Timestamp > input.Timestamp)
                        {
                            return;
                        }

                        // Only the contact recorded in EraseId moves the eraser, using the newest
                        // point of this batch.
                        if (EraseId != null)
                        {
                            if (input.StylusDeviceId == EraseId.Value)
                            {
                                Ink.Erasing(stylusPoints.Last().ToPoint());
                                eraseStroke.StylusPointCollection = input.GetStylusPoints();
                                eraseStroke.Timestamp = input.Timestamp;
                                eraseStroke.StylusDeviceId = input.StylusDeviceId;
                            }
                        }
                        break;
                    }
            }
        });

        base.OnStylusMove(input);
    }

    /// <summary>
    /// Registers contact id when its first point lies within ElementBounds, edges included; e.g.
    /// with bounds (10,10,100,50) a point at (110,60) is accepted and (111,60) is not. Nothing is
    /// recorded while ElementBounds is default(Rect) or stylusPoints is null, and a repeated down
    /// for a present id keeps the old entry because TryAdd does not overwrite.
    /// </summary>
    public void StylusDown(int id, int timestamp, StylusPointCollection stylusPoints)
    {
        var p = stylusPoints?.FirstOrDefault();
        if (p != null && ElementBounds != default)
        {
            if (p.Value.X >= ElementBounds.X && p.Value.X <= ElementBounds.X + ElementBounds.Width)
            {
                if (p.Value.Y >= ElementBounds.Y && p.Value.Y <= ElementBounds.Y + ElementBounds.Height)
                {
                    _ = Ink.Dispatcher.InvokeAsync(() =>
                    {
                        // The eraser shape is rebuilt from CanvasManager.EraserSize when the
                        // widths differ, so a size change takes effect at the next accepted down.
                        if (CanvasManager.EraserSize.Width != Ink.EraserShape.Width)
                        {
                            Ink.EraserShape = new RectangleStylusShape(CanvasManager.EraserSize.Width, CanvasManager.EraserSize.Height);
                        }

                        // The first accepted contact in Erase mode claims the eraser; later
                        // contacts are still tracked in Strokes but cannot erase until EraseId is
                        // cleared.
                        if (Ink.InkMode == ElecInkMode.Erase && EraseId == null)
                        {
                            EraseId = id;
                            Ink.StartErase(stylusPoints.Last().ToPoint());
                        }
                    });
                    // Added on the calling thread before the queued callback runs, so moves queued
                    // after this down find the id.
                    Strokes.TryAdd(id, new StylusModel { StylusDeviceId = id, StylusPointCollection = stylusPoints, Timestamp = timestamp });
                }
            }
        }
    }

    /// <summary>
    /// Same move handling as OnStylusMove for callers that supply their own id, timestamp and
    /// points; being async void, it cannot be awaited.
    /// </summary>
    public async void StylusMove(int id, int timestamp, StylusPointCollection stylusPoints)
    {
        await Ink.Dispatcher.InvokeAsync(() =>
        {
            if (!Strokes.ContainsKey(id))
            {
                return;
            }

            if (stylusPoints == null)
            {
                return;
            }

            switch (Ink.InkMode)
            {
                case ElecInkMode.Ink:
                    if(Strokes.TryGetValue(id, out var stroke))
                    {
                        if(stroke.Timestamp>timestamp){return;}
                        
                        DrawLine(stroke,stylusPoints);
                        stroke.StylusPointCollection = stylusPoints;
                        stroke.Timestamp = timestamp;
                        stroke.StylusDeviceId = id;
                    }
                    break;
                case ElecInkMode.Erase:
                    {
                        if (!Strokes.TryGetValue(id, out var eraseStroke))
                        {
                            return;
                        }

                        if (eraseStroke.Timestamp > timestamp)
                        {
                            return;
                        }

                        if (EraseId != null)
                        {
                            if (id == EraseId.Value)
                            {
                                Ink.Erasing(stylusPoints.Last().ToPoint());
                                eraseStroke.StylusPointCollection = stylusPoints;
                                eraseStroke.Timestamp = timestamp;
                                eraseStroke.StylusDeviceId = id;
                            }
                        }
                        break;
                    }
            }
        });
    }
    /// <summary>
    /// Stylus-pipeline counterpart of StylusDown for device 0, taking the timestamp and points from
    /// the raw input.
    /// </summary>
    protected override void OnStylusDown(RawStylusInput rawStylusInput)
    {
        if (rawStylusInput.StylusDeviceId != 0)
            return;
        var p = rawStylusInput.GetStylusPoints()?.FirstOrDefault();
        if (p != null && ElementBounds != default)
        {
            if (p.Value.X >= ElementBounds.X && p.Value.X <= ElementBounds.X + ElementBounds.Width)
            {
                if (p.Value.Y >= ElementBounds.Y && p.Value.Y <= ElementBounds.Y + ElementBounds.Height)
                {
                    _ = Ink.Dispatcher.InvokeAsync(() =>
                    {
                        if (CanvasManager.EraserSize.Width != Ink.EraserShape.Width)
                        {
                            Ink.EraserShape = new RectangleStylusShape(CanvasManager.EraserSize.Width, CanvasManager.EraserSize.Height);
                        }

                        if (Ink.InkMode == ElecInkMode.Erase && EraseId == null)
                        {
                            EraseId = rawStylusInput.StylusDeviceId;
                            Ink.StartErase(rawStylusInput.GetStylusPoints().Last().ToPoint());
                        }
                    });
                    Strokes.TryAdd(rawStylusInput.StylusDeviceId, new StylusModel { StylusDeviceId = rawStylusInput.StylusDeviceId, Timestamp = rawStylusInput.Timestamp, StylusPointCollection = rawStylusInput.GetStylusPoints() });
                }
            }
        }

        base.OnStylusDown(rawStylusInput);
    }

    protected override void OnStylusLeave(RawStylusInput rawStylusInput, bool confirmed)
    {
        if (rawStylusInput.StylusDeviceId != 0)
            return;
        ReleaseStylus(rawStylusInput.StylusDeviceId);
        base.OnStylusLeave(rawStylusInput, confirmed);
    }

    protected override void OnStylusUp(RawStylusInput rawStylusInput)
    {
        if (rawStylusInput.StylusDeviceId != 0)
            return;
        ReleaseStylus(rawStylusInput.StylusDeviceId);
        base.OnStylusUp(rawStylusInput);
    }

    /// <summary>
    /// Drops the contact at once, then on the UI thread ends the erase only if this id holds
    /// EraseId. The outer test also passes whenever EraseId is set, so a contact that began erasing
    /// still ends it after the mode has changed.
    /// </summary>
    public void ReleaseStylus(int id)
    {
        Strokes.TryRemove(id, out _);
        _ = Ink.Dispatcher.InvokeAsync(() =>
        {
            if (Ink.InkMode == ElecInkMode.Erase || EraseId != null)
            {
                if (EraseId != null && id == EraseId)
                {
                    EraseId = null;
                    Ink.EndErase();
                }
            }
        });
    }

    #region 繪製模式

    /// <summary>
    /// On the first move, builds a CurveStroke from the points stored at down plus the new batch,
    /// with a clone of the canvas's default attributes so later attribute changes leave it alone,
    /// and adds it to the canvas; later moves append their batch to that stroke.
    /// </summary>
    private void DrawLine(StylusModel stylusModel,StylusPointCollection newPoints)
    {
        //初始化筆跡
        if (stylusModel.CurveStroke == null)
        {
            var points = stylusModel.StylusPointCollection;//筆跡點位
            points.Add(newPoints);
            stylusModel.CurveStroke = new CurveStroke(points, Ink.DefaultDrawingAttributes.Clone());
            Ink.Strokes.Add(stylusModel.CurveStroke);
        }
        else
        {
            stylusModel.CurveStroke.StylusPoints.Add(newPoints);
        }
    }
    #endregion
}
