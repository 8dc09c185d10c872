/*
 * Draggable error prompt window whose buttons close it, with Check setting DialogResult to true
 * and Close2 setting it to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evdevex.Booth
{
    /// <summary>
    /// ErrorTipDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorTipDialog : Window
    {
        public ErrorTipDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 移动窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DockPanel_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check guards it.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 关闭窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close(object sender, RoutedEventArgs e)
        {
            // Calls the parameterless Window.Close, not this handler; with DialogResult unset,
            // ShowDialog returns false.
            this.Close();
        }

        private void Close2(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult works only when the window was opened with ShowDialog;
            // otherwise it throws.
            this.DialogResult = false;
            this.Close();
        }

        private void Check(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
