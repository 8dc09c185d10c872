namespace Evdevex.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// 批注颜色选择：选中的颜色用于所有批注画布
/// </summary>
public class ColorRadio : StackPanel
{
    private static readonly Color[] InkColors = { Colors.Red, Colors.Yellow, Colors.Lime, Colors.DodgerBlue, Colors.Black, Colors.White };

    public ColorRadio()
    {
        Orientation = Orientation.Horizontal;
        foreach (var color in InkColors)
        {
            var radio = new RadioButton
            {
                GroupName = "InkColor",
                Margin = new Thickness(4),
                Content = new Border { Width = 24, Height = 24, Background = new SolidColorBrush(color) },
                IsChecked = color == Colors.Red
            };
            radio.Checked += (s, e) =>
            {
                foreach (var ink in CanvasManager.Elecs)
                {
                    ink.DefaultDrawingAttributes.Color = color;
                }
            };
            Children.Add(radio);
        }
    }
}
