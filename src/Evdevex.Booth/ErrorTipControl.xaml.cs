/*
 * Hosts an error prompt that reports the user's choice through the constructor's callback: true
 * from Check, false from either close handler, and nothing when the callback is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Evdevex.Booth
{
    /// <summary>
    /// ErrorTipControl.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorTipControl : UserControl
    {
        Action<bool> CallBack;
        public ErrorTipControl(Action<bool> callBack)
        {
            InitializeComponent();

            this.CallBack = callBack;
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            CallBack?.Invoke(false);
        }

        private void Close2(object sender, RoutedEventArgs e)
        {
            CallBack?.Invoke(false);
        }

        private void Check(object sender, RoutedEventArgs e)
        {
            CallBack?.Invoke(true);
        }
    }
}
