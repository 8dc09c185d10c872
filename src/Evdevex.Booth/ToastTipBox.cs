/*
 * Shows short-lived toast messages over an element through an adorner. The adorner owns a
 * ToastTipBox that is only arranged to the adorner's size and never added to the visual tree.
 * Messages become labels in its panel content, and OnRender paints that panel through a
 * VisualBrush.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;

namespace Evdevex.Booth
{
    /// <summary>
    /// ToastTipBox.xaml 的交互逻辑
    /// </summary>
    public partial class ToastTipBox
    {
        public ToastTipBox()
        {
            this.InitializeComponent();
        }
    }

    public class ToastTipAdorner : Adorner
    {
        private readonly ToastTipBox box = new ToastTipBox { IsEnabled = false, IsHitTestVisible = false };
        public ToastTipAdorner(UIElement adornedElement) : base(adornedElement)
        {
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            box.Arrange(new Rect(finalSize));
            return finalSize;
        }
        /// <summary>
        /// The Uid carries the level name. Nothing happens unless the box content is a Panel. After
        /// the 3-second delay, the removal resumes on the caller's context, which keeps it on the
        /// UI thread when called from there.
        /// </summary>
        public async void AddMessage(string message, TipLevel level = TipLevel.None)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            var items = box.Content;
            if (items is Panel panel)
            {
                var item = new Label { Content = message };
                item.Uid = level.ToString();
                panel.Children.Add(item);
                InvalidateVisual();
                await Task.Delay(3000);
                panel.Children.Remove(item);
                InvalidateVisual();
            }
        }
        protected override void OnRender(DrawingContext draw)
        {
            var item = box.Content as FrameworkElement;
            // With a 600-high box and a 100-high panel, the panel is drawn at y 257 and 86 high. A
            // panel 14 or less high draws nothing.
            if (item != null && item.ActualHeight > 14)
            {
                var brush = new VisualBrush(item);
                draw.DrawRectangle(Brushes.Transparent, null, new Rect(box.RenderSize));
                draw.DrawRectangle(brush, null,
                    new Rect((box.ActualWidth - item.ActualWidth) / 2, (box.ActualHeight - item.ActualHeight + 14) / 2,
                        item.ActualWidth, item.ActualHeight - 14));
            }
        }
    }
}
