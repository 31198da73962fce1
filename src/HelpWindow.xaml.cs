/*
 * Code-behind of a WPF window built from its XAML; the click handler closes the window.
 */
using System.Windows;

namespace ixmevel
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
