/*
 * Code-behind of the exporting dialog; the constructor loads its XAML layout.
 */
using System.Windows;

namespace GoogleParser.Views
{
    public partial class ExportingDialog : Window
    {
        public ExportingDialog()
        {
            InitializeComponent();
        }
    }
}
