/*
 * Animates a GridLength by blending the numeric Values of From and To with the clock's progress
 * and giving the result the unit in UnitType, which defaults to Star. The unit types of From and
 * To themselves are ignored, as are the default origin and destination values passed in by the
 * animation system.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Evdevex.Controls;
public class GridLengthAnimation : AnimationTimeline
{
    public static readonly DependencyProperty FromProperty = DependencyProperty.Register("From",
        typeof(GridLength),
        typeof(GridLengthAnimation),
        new PropertyMetadata(default(GridLength)));

    public static readonly DependencyProperty ToProperty = DependencyProperty.Register("To",
        typeof(GridLength),
        typeof(GridLengthAnimation),
        new PropertyMetadata(default(GridLength)));

    public static readonly DependencyProperty UnitTypeProperty = DependencyProperty.Register("UnitType",
        typeof(GridUnitType),
        typeof(GridLengthAnimation),
        new PropertyMetadata(GridUnitType.Star));

    public GridLength From
    {
        get => (GridLength)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }
    public GridLength To
    {
        get => (GridLength)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }
    public GridUnitType UnitType
    {
        get => (GridUnitType)GetValue(UnitTypeProperty);
        set => SetValue(UnitTypeProperty, value);
    }

    public override Type TargetPropertyType => typeof(GridLength);

    /// <summary>
    /// Lets the Freezable machinery create new instances of this type when cloning or freezing.
    /// </summary>
    protected override System.Windows.Freezable CreateInstanceCore()
    {
        return new GridLengthAnimation();
    }

    public override object GetCurrentValue(
    object defaultOriginValue, object defaultDestinationValue,
    AnimationClock animationClock)
    {
        var fromVal = ((GridLength)GetValue(FromProperty)).Value;
        var toVal = ((GridLength)GetValue(ToProperty)).Value;

        // Both branches give the same linear blend from From to To; e.g. From 300 and To 100 at
        // progress 0.25 give 0.75 × 200 + 100 = 250, and From 100 and To 300 give 0.25 × 200 + 100
        // = 150.
        if (fromVal > toVal)
        {
            return new GridLength((1 - animationClock.CurrentProgress.Value) * (fromVal - toVal) + toVal, UnitType);
        }
        else
        {
            return new GridLength((animationClock.CurrentProgress.Value) * (toVal - fromVal) + fromVal, UnitType);
        }
    }
}
