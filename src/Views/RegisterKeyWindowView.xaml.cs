/*
 * Code-behind of the key registration window; the constructor loads its XAML layout.
 */
using System.Windows;

namespace GoogleParser.Views
{
    public partial class RegisterKeyWindowView : Window
    {
        public RegisterKeyWindowView()
        {
            InitializeComponent();
        }
    }
}
