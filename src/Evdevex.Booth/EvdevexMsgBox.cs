using System.Windows;
using System.Windows.Controls;

namespace Evdevex.Booth
{
    /// <summary>
    /// 程序自己的消息框（确定、取消），用 ErrorTipDialog 显示；确定返回 true
    /// </summary>
    public static class EvdevexMsgBox
    {
        /// <summary>
        /// Reuses ErrorTipDialog's button row. Its Content must be a StackPanel whose first child
        /// is the cancel button and whose second is OK, or the casts throw.
        /// </summary>
        public static bool Show(string message, string title = null, string okText = null, string cancelText = null)
        {
            var dialog = new ErrorTipDialog();
            var buttons = (StackPanel)dialog.Content;
            ((Button)buttons.Children[0]).Content = cancelText ?? "取消";
            ((Button)buttons.Children[1]).Content = okText ?? "确定";
            // Content is cleared first because WPF throws when an element that still has a parent
            // is added to another panel.
            dialog.Content = null;
            var panel = new StackPanel { Margin = new Thickness(24), MinWidth = 320, Background = System.Windows.Media.Brushes.White };
            if (!string.IsNullOrEmpty(title))
            {
                panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
            }
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Margin = new Thickness(0, 0, 0, 24) });
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // Owner is set only to a loaded main window, since WPF throws when Owner is a window
            // that was never shown.
            if (Application.Current.MainWindow is Window owner && owner != dialog && owner.IsLoaded)
            {
                dialog.Owner = owner;
            }
            // ShowDialog returns null or false on a plain close; only a true DialogResult counts
            // as OK.
            return dialog.ShowDialog() == true;
        }
    }
}
