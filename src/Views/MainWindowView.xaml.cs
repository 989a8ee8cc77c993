/*
 * Code-behind of the main window; the constructor loads its XAML layout.
 */
using System.Windows;

namespace GoogleParser.Views
{
    public partial class MainWindowView : Window
    {
        public MainWindowView()
        {
            InitializeComponent();
        }
    }
}
