/*
 * The application; its resources create the bootstrapper that starts the program.
 */
using System.Windows;

namespace GoogleParser
{
    public partial class App : Application
    {
    }
}
