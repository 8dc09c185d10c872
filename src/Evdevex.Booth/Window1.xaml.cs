/*
 * Code-behind for a window that turns on hit testing for its ink element once the window has
 * loaded.
 */
using System.Windows;

namespace Evdevex.Booth
{
    /// <summary>
    /// Window1.xaml 的交互逻辑
    /// </summary>
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();
            Loaded += Window1_Loaded;
        }

        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            ink.IsHitTestVisible = true; 
        }
    }
}
