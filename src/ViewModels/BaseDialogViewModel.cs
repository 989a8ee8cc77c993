/*
 * The base of the program's dialogs: the cancel button closes the dialog.
 */
using Caliburn.Micro;

namespace GoogleParser.ViewModels
{
    class BaseDialogViewModel : Screen
    {
        public void ExecuteCancelCommand() => TryClose(false);
    }
}
