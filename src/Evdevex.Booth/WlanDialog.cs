/*
 * User control backed by a WlanVM that holds a reference back to it. The view model's load command
 * runs on each Loaded event.
 */
using Evdevex.Booth.ViewModels;
using Evdevex.Camera.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Evdevex.Booth
{
    /// <summary>
    /// WlanDialog.xaml 的交互逻辑
    /// </summary>
    public partial class WlanDialog : UserControl
    {
        public Action<WlanItem> BindSuccess;
        public WlanDialog()
        {
            this.InitializeComponent();
            this.DataContext = new WlanVM { Dialog = this };
            Loaded += (s, e) => ((WlanVM)DataContext).ExecuteLoaded.Execute(null);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing only removes the control from a Panel parent; under any other parent it does
        /// nothing.
        /// </summary>
        public void Close()
        {
            if (Parent is Panel panel)
            {
                panel.Children.Remove(this);
            }
        }
    }
}
