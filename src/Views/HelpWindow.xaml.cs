/*
 * Code-behind for the help window; it only loads its XAML.
 */
using System.Windows;

namespace CompareRegistry.Views
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
