/*
 * Edits a list of terminal profiles in a dialog. The caller's observable collection is both the
 * data context and the list being changed, and a JSON snapshot taken at construction is compared
 * with the current collection to detect unsaved edits. Selecting a profile sets the current
 * profile, loads the password box by hand and enables the editing fields. The device model choice
 * switches between serial and network fields. OK, or Yes at the close prompt, validates every
 * profile, selects the first one that fails and shows its message; only a full pass sets
 * DialogResult to true.
 */
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Terminals;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    public partial class TerminalProfilesWindow : Window
    {
        /// <summary>
        /// JSON form of the profiles as they were passed in; HasUnsavedChanges compares the current
        /// state against it.
        /// </summary>
        private readonly string _originalJsonizedTerminalProfiles;
        /// <summary>
        /// Profile to preselect when the list loads; 0 selects the first row instead.
        /// </summary>
        private readonly uint _terminalProfileId;
        private readonly System.Collections.ObjectModel.ObservableCollection<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> _terminalProfiles;

        /// <summary>
        /// Profile whose password the password box holds; replaced on every list selection change,
        /// and null when nothing is selected.
        /// </summary>
        private OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile currentTerminalProfile;

        public TerminalProfilesWindow(System.Collections.ObjectModel.ObservableCollection<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> terminalProfiles, uint terminalProfileId)
        {
            // Serialized before any editing, so it reflects the profiles exactly as received.
            _originalJsonizedTerminalProfiles = SerializationHelpers.ToJson(terminalProfiles, false);
            _terminalProfiles = terminalProfiles;
            _terminalProfileId = terminalProfileId;

            InitializeComponent();

            // Bindings edit the same profile objects the caller passed in, so changes land in the
            // caller's collection whatever the dialog result.
            DataContext = terminalProfiles;

            ComboBoxDeviceModels.ItemsSource = DeviceModels.GetDeviceModels();
            // Port names are read once here, so ports attached while the window is open do not
            // appear.
            ComboBoxSerialPorts.ItemsSource = GetAllSerialPortsAvailable();
        }

        /// <summary>Gets whether there are unsaved changes.</summary>
        private bool HasUnsavedChanges
        {
            get
            {
                // Any edit that changes the serialized output counts as a change, and setting a
                // field back to its original value clears the flag again.
                string jsonTerminalProfiles = SerializationHelpers.ToJson(_terminalProfiles, false);
                return _originalJsonizedTerminalProfiles != jsonTerminalProfiles;
            }
        }
        #region Events
        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            uint? terminalProfileId = GetNewTerminalProfileId();
            if (!terminalProfileId.HasValue)
            {
                MessageBox.Show(this,
                    "Unable to create a new terminal profile, because there are no more slots available.",
                    "Terminal profile", MessageBoxButton.OK, MessageBoxImage.Hand);

                return;
            }

            // The new profile has only its Id set, so it fails validation until a name and a
            // device model are entered.
            OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile = new OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile { Id = terminalProfileId.Value };
            _terminalProfiles.Add(terminalProfile);
            ListViewTerminalProfiles.SelectedItem = terminalProfile;
            TextBoxName.Focus();
        }

        private uint? GetNewTerminalProfileId()
        {
            #region Validate against an empty collection
            // An empty list always starts at Id 1.
            if (!_terminalProfiles.Any())
            {
                return 1;
            }
            #endregion

            #region Find the next available (unused) number
            // The search runs only up to one past the largest Id, capped at 999. For Ids {1,2,4}
            // the limit is 5 and 3 is returned; for {1,2,3} the limit is 4 and 4 is returned; once
            // 1 to 999 are all taken the loop finds nothing and null is returned.
            uint maxIdentifierLimit = Math.Min(999, _terminalProfiles.Max(tp => tp.Id) + 1);

            for (uint id = 1; id <= maxIdentifierLimit; id++)
            {
                if (!_terminalProfiles.Any(tp => tp.Id == id))
                {
                    return id;
                }
            }
            #endregion

            return null;
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile = (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile)ListViewTerminalProfiles.SelectedItem;

            if (terminalProfile != null)
            {
                // The index is read before removal so the selection can stay at the same position:
                // removing index 2 of 3 rows leaves 2 rows and selects index 1.
                int index = ListViewTerminalProfiles.SelectedIndex;

                _terminalProfiles.Remove(terminalProfile);

                if (ListViewTerminalProfiles.Items.Count > 0)
                {
                    ListViewTerminalProfiles.SelectedIndex = Math.Min(index, ListViewTerminalProfiles.Items.Count - 1);
                }
            }
        }

        private string ValidateTerminalProfile(OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile)
        {
            // Checks run in order and stop at the first failure, moving focus to the matching
            // control and returning its message; null means the profile is valid.
            if (string.IsNullOrWhiteSpace(terminalProfile.Name))
            {
                TextBoxName.Focus();
                return "Please specify a name for the terminal profile.";
            }

            if (string.IsNullOrWhiteSpace(terminalProfile.DeviceModel))
            {
                ComboBoxDeviceModels.Focus();
                return "Please specify a device model for the terminal profile.";
            }

            // Serial models need a serial port and a port configuration; every other model needs
            // an address and a port from 1 to 65535.
            if (IsSerialTerminal(terminalProfile.DeviceModel))
            {
                if (string.IsNullOrWhiteSpace(terminalProfile.SerialPort))
                {
                    ComboBoxSerialPorts.Focus();
                    return "Please select a serial port for the terminal profile.";
                }
                if (string.IsNullOrWhiteSpace(terminalProfile.PortConfiguration))
                {
                    TextBoxPort.Focus();
                    return "Please select a port configuration for the terminal profile.";
                }
            }
            else 
            {
                if (string.IsNullOrWhiteSpace(terminalProfile.Address))
                {
                    TextBoxAddress.Focus();
                    return "Please specify an address for the terminal profile.";
                }
                if (terminalProfile.Port <= 0 || terminalProfile.Port > ushort.MaxValue)
                {
                    TextBoxPort.Focus();
                    return "Please specify a valid port for the terminal profile.";
                }
            }

            return null;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any run of non-digits in the typed text marks the input as handled, so only digits
            // reach the text box.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateTerminalProfiles()) DialogResult = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The typed password is copied into the profile first, so the unsaved-changes check
            // sees it.
            SetPasswordIfChanged();

            // A close after a successful OK skips the prompt. Yes validates and cancels the close
            // on failure, No closes without setting DialogResult, and Cancel keeps the window
            // open.
            if (DialogResult != true && HasUnsavedChanges)
            {
                MessageBoxResult msgBoxResult = MessageBox.Show(this,
                    "There are unsaved changes. Would you like to save those changes?",
                    "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel);

                switch (msgBoxResult)
                {
                    case MessageBoxResult.Yes:
                        if (!ValidateTerminalProfiles())
                        {
                            e.Cancel = true;
                            return;
                        }

                        DialogResult = true;
                        break;
                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        return;
                }
            }
        }

        #region Helpers
        private bool ValidateTerminalProfiles()
        {
            foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile in _terminalProfiles)
            {
                string validationMessage = ValidateTerminalProfile(terminalProfile);
                if (validationMessage != null)
                {
                    // Selecting the failing profile brings its fields into view before the message
                    // is shown.
                    ListViewTerminalProfiles.SelectedItem = terminalProfile;

                    MessageBox.Show(this, validationMessage,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                    return false;
                }
            }

            return true;
        }

        private void ListViewTerminalProfiles_Loaded(object sender, RoutedEventArgs e)
        {
            if (_terminalProfileId != 0)
            {
                // SingleOrDefault leaves nothing selected if no profile has this Id, and throws if
                // two profiles share it.
                ListViewTerminalProfiles.SelectedItem = _terminalProfiles.SingleOrDefault(tp => tp.Id == _terminalProfileId);
            }
            else
            {
                if (ListViewTerminalProfiles.Items.Count > 0)
                {
                    ListViewTerminalProfiles.SelectedIndex = 0;
                }
            }
        }
        #endregion

        private void ListViewTerminalProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This must run before currentTerminalProfile is replaced, so a password typed in the
            // box is saved to the previously selected profile and not to the new one.
            SetPasswordIfChanged();
            
            //Load new TerminalProfile
            currentTerminalProfile = 
                (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile)ListViewTerminalProfiles.SelectedItem;
            // PasswordBox.Password is not a dependency property and cannot be bound, so the box is
            // loaded from the profile by hand.
            UpdatePasswordBoxFromProfile();

            // With no selection, the editing controls are disabled so nothing is typed without a
            // target profile.
            bool hasSelectedItem = (ListViewTerminalProfiles.SelectedItem != null);

            //Adjust fields to allow/disallow changes
            ButtonRemove.IsEnabled = hasSelectedItem;
            TextBoxName.IsEnabled = hasSelectedItem;
            ComboBoxDeviceModels.IsEnabled = hasSelectedItem;
            TextBoxAddress.IsEnabled = hasSelectedItem;
            TextBoxPort.IsEnabled = hasSelectedItem;
            TextBoxApn.IsEnabled = hasSelectedItem;
            TextBoxProfile.IsEnabled = hasSelectedItem;
            TextBoxUsername.IsEnabled = hasSelectedItem;
            PasswordBoxPassword.IsEnabled = hasSelectedItem;
            ComboBoxSerialPorts.IsEnabled = hasSelectedItem;
            ComboBoxSerialConfiguration.IsEnabled = hasSelectedItem;
        }

        private void ShowConfigFields(bool serialConfig)
        {
            ShowSerialConfigFields(serialConfig ? Visibility.Visible : Visibility.Hidden);
            ShowTelnetConfigFields(serialConfig ? Visibility.Hidden : Visibility.Visible);
        }

        private void HideAllConfigFields()
        {
            ShowSerialConfigFields(Visibility.Hidden);
            ShowTelnetConfigFields(Visibility.Hidden);
        }

        private void ShowSerialConfigFields(Visibility visible)
        {
            LabelSerialPort.Visibility = visible;
            LabelSerialPortConfig.Visibility = visible;
            ComboBoxSerialPorts.Visibility = visible;
            ComboBoxSerialConfiguration.Visibility = visible;
        }

        private void ShowTelnetConfigFields(Visibility visible)
        {
            LabelAddress.Visibility = visible;
            LabelPort.Visibility = visible;
            LabelApn.Visibility = visible;
            LabelProfileId.Visibility = visible;
            LabelUsername.Visibility = visible;
            LabelPassword.Visibility = visible;

            TextBoxAddress.Visibility = visible;
            TextBoxPort.Visibility = visible;
            TextBoxApn.Visibility = visible;
            TextBoxProfile.Visibility = visible;
            TextBoxUsername.Visibility = visible;
            PasswordBoxPassword.Visibility = visible;
        }

        private void UpdatePasswordBoxFromProfile()
        {
            if (currentTerminalProfile != null)
            {
                // A null or empty stored password clears the box, so the previous profile's
                // password does not carry over.
                if (string.IsNullOrEmpty(currentTerminalProfile.Password))
                {
                    PasswordBoxPassword.Clear();
                }
                else 
                {
                    PasswordBoxPassword.Password = currentTerminalProfile.Password;
                }
            }
        }

        private void SetPasswordIfChanged()
        {
            if (currentTerminalProfile != null)
            {
                // An empty box leaves the stored password as it was, so clearing the box never
                // erases a saved password.
                if (!String.IsNullOrEmpty(PasswordBoxPassword.Password))
                {
                    currentTerminalProfile.Password = PasswordBoxPassword.Password;
                }
            }
        }

        private void TextBoxUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (currentTerminalProfile != null)
            {
                // Typing a username that differs from the stored one empties the password box.
                // Empty boxes are not saved, so the stored password stays unless a new one is
                // typed.
                if (TextBoxUsername.Text != currentTerminalProfile.Username)
                {
                    PasswordBoxPassword.Clear();
                }
            }
        }

        private void ComboBoxDeviceModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Load configuration field textbox containers according to terminal type
            if (ComboBoxDeviceModels.SelectedItem != null)
            {
                // Switching to one kind of model clears the input of the other kind.
                if (SerialTeminalSelected())
                {
                    ShowConfigFields(true);
                    ClearTelnetFields();
                }
                else { 
                    ShowConfigFields(false);
                    ClearSerialFields();
                }
            }else
            {
                // Without a model, neither set of fields is shown.
                HideAllConfigFields();
            }
        }

        private void ClearTelnetFields()
        {
            // Clears only when the current profile's model is serial, so the network fields of a
            // non-serial profile are left untouched.
            if ((currentTerminalProfile != null) && IsSerialTerminal(currentTerminalProfile.DeviceModel))
            {
                TextBoxAddress.Text = "";
                TextBoxPort.Text = "";
                TextBoxApn.Text = "";
                TextBoxProfile.Text = "";
                TextBoxUsername.Text = "";
                PasswordBoxPassword.Clear();
            }
        }

        private void ClearSerialFields()
        {
            ComboBoxSerialPorts.SelectedItem = null;
            ComboBoxSerialConfiguration.SelectedItem = null;
        }


        private bool SerialTeminalSelected()
        {
            if ((ComboBoxDeviceModels.SelectedItem != null) &&
                IsSerialTerminal(ComboBoxDeviceModels.SelectedItem.ToString()))
            {
                return true;
            }
            return false;
        }

        //Add here any future Terminal Model's names that require serial configuration
        private bool IsSerialTerminal(string TerminalModel)
        {
            // Exact, case-sensitive match against a single model name; every other model is
            // treated as a network terminal.
            if (TerminalModel == "Lars Thrane LT-3100S")
            {
                return true;
            }
            return false;
        }

        private IEnumerable<string> GetAllSerialPortsAvailable()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }
        #endregion
    }
}
