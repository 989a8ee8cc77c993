/*
 * Code-behind of the settings window; the constructor loads its XAML layout.
 */
using System.Windows;

namespace GoogleParser.Views
{
    public partial class SettingsWindowView : Window
    {
        public SettingsWindowView()
        {
            InitializeComponent();
        }
    }
}
