namespace Evdevex.Controls;

using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

/// <summary>
/// 均分网格：显示全部单元格，或最大化时只显示一个单元格
/// </summary>
public class AutoUniformGrid : UniformGrid
{
    public static readonly RoutedEvent IsMaxChangedEvent =
        EventManager.RegisterRoutedEvent("IsMaxChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AutoUniformGrid));

    public event RoutedEventHandler IsMaxChanged
    {
        add { AddHandler(IsMaxChangedEvent, value); }
        remove { RemoveHandler(IsMaxChangedEvent, value); }
    }

    public bool IsMax { get; private set; }

    private int maxIndex;

    /// <summary>
    /// 参数为单元格序号：未最大化时最大化该单元格，已最大化时还原
    /// </summary>
    public ICommand ExecuteMaxModeCommand { get; }

    public AutoUniformGrid()
    {
        ExecuteMaxModeCommand = new MaxModeCommand(this);
    }

    public void SetIsMax(int index, bool isMax = true)
    {
        isMax = isMax && index >= 0 && index < InternalChildren.Count;
        if (IsMax == isMax && maxIndex == index)
        {
            return;
        }
        IsMax = isMax;
        maxIndex = index;
        InvalidateMeasure();
        RaiseEvent(new RoutedEventArgs(IsMaxChangedEvent, this));
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (!IsMax)
        {
            return base.MeasureOverride(constraint);
        }
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(child == InternalChildren[maxIndex] ? constraint : new Size());
        }
        return InternalChildren[maxIndex].DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (!IsMax)
        {
            return base.ArrangeOverride(arrangeSize);
        }
        foreach (UIElement child in InternalChildren)
        {
            child.Arrange(child == InternalChildren[maxIndex] ? new Rect(arrangeSize) : new Rect());
        }
        return arrangeSize;
    }

    private class MaxModeCommand : ICommand
    {
        private readonly AutoUniformGrid grid;

        public MaxModeCommand(AutoUniformGrid grid)
        {
            this.grid = grid;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            if (int.TryParse(parameter?.ToString(), out int index))
            {
                grid.SetIsMax(index, !grid.IsMax);
            }
        }
    }
}
