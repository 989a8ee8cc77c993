/*
 * Backs the key-activation dialog: it holds the machine id and the key the user types, and
 * Activate sends both for registration. On success it sets Activated and closes the dialog. The
 * main window reads Activated after ShowDialog returns and shuts the application down if it is
 * still false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;

namespace GoogleParser.ViewModels
{
    class RegisterKeyWindowViewModel : BaseDialogViewModel
    {
        #region props

        public string MacAddress { get; set; }
        public string Key { get; set; }
        public bool Activated { get; set; }
        public bool IsActivate
        {
            get { return _isActivateVisible; }
            set { _isActivateVisible = value; NotifyOfPropertyChange(nameof(IsActivate)); }
        }
        private bool _isActivateVisible = true;

        #endregion
        #region inits
        public RegisterKeyWindowViewModel()
        {

        }

        public RegisterKeyWindowViewModel(string macAddress)
        {
            MacAddress = macAddress;
        }

        #endregion

        #region Activate

        /// <summary>
        /// Disables the activate button while the request runs and re-enables it in finally, so the
        /// user can retry after an invalid key or an error.
        /// </summary>
        public async Task Activate()
        {
            IsActivate = false;

            try
            {
                if (await WELNEVIOApi.RegisterKey(MacAddress, Key))
                {
                    Activated = true;
                    ExecuteCancelCommand();
                }
                else
                {
                    MessageBox.Show("Activation code is invalid");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in checking code.\n" + ex.Message, "Error");
            }
            finally
            {
                IsActivate = true;
            }
        }
        #endregion
    }
}
