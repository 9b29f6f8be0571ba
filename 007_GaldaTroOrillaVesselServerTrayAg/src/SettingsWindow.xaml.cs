/*
 * Lets the user edit a Settings object and push it to the running service. The constructor stores
 * a JSON snapshot of the settings and then fills the controls. SaveSettingsFromGui copies the
 * username, password and terminal profile back, writing the credentials into the shared tenant
 * configuration and rebuilding _settings around it. Unsaved changes are found by comparing fresh
 * JSON with the snapshot, and closing, F5 and the backup-mode button all check this first.
 * SaveSettings stores the tray notification level locally, then sends _settings through
 * TrayAgentServiceClient and moves the snapshot only when that call succeeds.
 */
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GaldaTro.Orilla.Common.Enums;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    using Settings = GaldaTro.Orilla.Vessel.Server.Handlers.Settings;
    public partial class SettingsWindow
    {
        /// <summary>
        /// These strings are both the button captions and the case labels that
        /// ButtonSetAsBackupPc_Click switches on, so editing one text changes both uses.
        /// </summary>
        private const string ButtonSetAsBackupPcActivate = "Activate as backup PC";
        private const string ButtonSetAsBackupPcDeactivate = "Deactivate as backup PC";

        /// <summary>
        /// JSON of the settings as last loaded or successfully saved. It is the baseline for
        /// HasUnsavedChanges and the source that F5 restores from.
        /// </summary>
        private string _originalJsonizedSettings;
        private Settings _settings;
        /// <summary>
        /// Set only by the backup-mode button when the user declines to save, so the Close it
        /// triggers skips the unsaved-changes prompt. That button resets it to false whenever it
        /// aborts.
        /// </summary>
        private bool _discardChanges;

        public SettingsWindow(Settings settings)
        {
            _settings = settings;
            // The snapshot is taken before any control is filled, so it reflects the settings
            // exactly as they were passed in.
            _originalJsonizedSettings = settings.ToJson(false);

            InitializeComponent();
            LoadSettingsToGui();

            TextBoxUserName.Focus();
        }

        private OrillaVesselServerConfigurationTenant Tenant
        {
            get
            {
                // A missing tenant is replaced by a new empty one that is stored in the
                // configuration, so the getter never returns null and later reads get the same
                // instance.
                return _settings.Configuration.Tenant ?? (_settings.Configuration.Tenant = new OrillaVesselServerConfigurationTenant());
            }
        }

        private void LoadSettingsToGui()
        {
            UpdateButtonSetAsBackupPc();

            if (Tenant == null)
            {
                return;
            }

            TextBoxUserName.Text = Tenant.ServerSettings.Settings.Username;
            PasswordBoxPassword.Password = Tenant.ServerSettings.Settings.Password;
            LoadComboBox(Tenant, _settings.TerminalProfileId);
            LoadTrayAgentSettings();

            // The server ports and enabled flags are only displayed here. SaveSettingsFromGui
            // reads back the username, password and terminal profile.
            TextBoxPop3ServerPort.Text = Tenant.ServerSettings.VesselServer.Pop3Server.Port.ToString();
            CheckBoxPop3ServerEnabled.IsChecked = Tenant.ServerSettings.VesselServer.Pop3Server.Enabled;

            TextBoxSmtpServerPort.Text = Tenant.ServerSettings.VesselServer.SmtpServer.Port.ToString();
            CheckBoxSmtpServerEnabled.IsChecked = Tenant.ServerSettings.VesselServer.SmtpServer.Enabled;

            TextBoxImapServerPort.Text = Tenant.ServerSettings.VesselServer.ImapServer.Port.ToString();
            CheckBoxImapServerEnabled.IsChecked = Tenant.ServerSettings.VesselServer.ImapServer.Enabled;

            // The lists are bound directly to the tenant collections, so the views show the
            // configuration objects themselves.
            ListViewFileImports.ItemsSource = Tenant.FileImports;
            ListViewFileExports.ItemsSource = Tenant.FileExports;
        }

        private void UpdateButtonSetAsBackupPc()
        {
            // The caption follows BackupModeActive: an active backup mode shows the deactivate
            // text, an inactive one shows the activate text.
            ButtonSetAsBackupPc.Content = _settings.BackupModeActive ? ButtonSetAsBackupPcDeactivate : ButtonSetAsBackupPcActivate;
        }

        private void LoadTrayAgentSettings()
        {
            // Every value of the enum becomes an option. The current value comes from the shared
            // TrayAgentSettings instance, not from _settings.
            ComboBoxTrayNotificationLevel.ItemsSource =
                Enum.GetValues(typeof(TrayAgentSettings.TrayNotificationLevel));
            ComboBoxTrayNotificationLevel.SelectedValue = TrayAgentSettings.Instance.NotificationLevel;
        }

        private void LoadComboBox(OrillaVesselServerConfigurationTenant tenant, uint terminalProfileId)
        {
            // Clearing first lets this run again after F5 or after profile editing without adding
            // duplicate entries.
            ComboBoxTerminalProfile.Items.Clear();
            // Id 0 is the TCP/IP entry, which always comes first, ahead of the tenant's profiles.
            ComboBoxTerminalProfile.Items.Add(new Tuple<uint, string>(0, "TCP/IP"));

            foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile in tenant.ServerSettings.VesselServer.TerminalProfiles)
            {
                ComboBoxTerminalProfile.Items.Add(new Tuple<uint, string>(terminalProfile.Id, terminalProfile.Name));
            }

            ComboBoxTerminalProfile.SelectedValue = terminalProfileId;

            // If the stored id matches no entry, nothing is selected. For example, with profiles 3
            // and 5 and a stored id of 7 the index stays -1, and this falls back to TCP/IP.
            if (ComboBoxTerminalProfile.SelectedIndex == -1)
            {
                ComboBoxTerminalProfile.SelectedIndex = 0; //First item is TCP/IP
            }
        }

        private void SaveSettingsFromGui()
        {
            // The trimmed values go straight into the tenant object held by
            // _settings.Configuration, so the configuration is changed in place.
            Tenant.ServerSettings.Settings.Username = TextBoxUserName.Text.Trim();
            Tenant.ServerSettings.Settings.Password = PasswordBoxPassword.Password.Trim();
            // A new Settings is built around the same Configuration. It takes the selected profile
            // id and carries every other value over unchanged.
            _settings = new Settings(_settings.Configuration,
                (uint)ComboBoxTerminalProfile.SelectedValue,
                _settings.CategoryFilter,
                _settings.ShowDebugMessages,
                _settings.AutoScroll,
                _settings.BackupModeActive);
        }

        private bool ValidateSettings()
        {
            // This checks the tenant values, so SaveSettingsFromGui must run first for the check
            // to see what the user typed. Whitespace-only input counts as missing.
            if (string.IsNullOrWhiteSpace(Tenant.ServerSettings.Settings.Username))
            {
                MessageBox.Show(this, @"Please specify a username.", @"Username missing", MessageBoxButton.OK, MessageBoxImage.Hand);
                TextBoxUserName.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(Tenant.ServerSettings.Settings.Password))
            {
                MessageBox.Show(this, @"Please specify a password.", @"Password missing", MessageBoxButton.OK, MessageBoxImage.Hand);
                PasswordBoxPassword.Focus();
                return false;
            }
            return true;
        }

        private bool HasUnsavedChanges
        {
            get
            {
                // Reading this property copies the GUI into _settings, so even a caller that only
                // checks for changes replaces _settings.
                SaveSettingsFromGui();
                var currentJsonizedSettings = _settings.ToJson(false);
                // This is a plain string comparison: any difference in the JSON, including fields
                // this window does not show, counts as a change.
                return (_originalJsonizedSettings != currentJsonizedSettings);
            }
        }

        private bool SaveSettings()
        {
            // The notification level is saved locally before the service call, so it persists even
            // when the service update fails.
            var saveSelectedTrayNotificationLevel = ComboBoxTrayNotificationLevel.SelectedValue;

            if (saveSelectedTrayNotificationLevel is TrayAgentSettings.TrayNotificationLevel)
            {
                var selectedTrayNotificationLevel =
                    (TrayAgentSettings.TrayNotificationLevel)saveSelectedTrayNotificationLevel;
                TrayAgentSettings.Instance.NotificationLevel = selectedTrayNotificationLevel;
                TrayAgentSettings.Instance.Save();
            }
            else
            {
                MessageBox.Show($"Error occured: TrayNotificationLevel");
            }

            using (var client = new TrayAgentServiceClient())
            {
                try
                {
                    client.UpdateSettings(_settings);
                    // The snapshot moves only on success. After a failure the settings still
                    // compare as changed, and closing prompts again.
                    _originalJsonizedSettings = _settings.ToJson(false);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"An error occurred while trying to save the Orilla Mail Vessel Server settings:\r\n{ex.Message}", @"Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The backup-mode button has already dealt with the edits, so closing goes ahead
            // without asking.
            if (_discardChanges)
            {
                return;
            }

            if (HasUnsavedChanges)
            {
                // Cancel is the default result. No closes and drops the edits. Yes closes only if
                // validation and saving both succeed; otherwise the window stays open.
                switch (MessageBox.Show(this, @"There are unsaved changes. Would you like to save those changes?", @"Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel))
                {
                    case MessageBoxResult.No:
                        break;
                    case MessageBoxResult.Yes:
                        if (!ValidateSettings())
                        {
                            e.Cancel = true;
                            return;
                        }
                        if (!SaveSettings())
                        {
                            e.Cancel = true;
                        }
                        break;
                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        break;
                }
            }

            base.OnClosing(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                // HasUnsavedChanges has just overwritten _settings with the GUI input, so after
                // confirmation _settings is restored from the snapshot before reloading.
                if (HasUnsavedChanges)
                {
                    if (MessageBox.Show(this, "There are unsaved changes. If you continue with the refresh the unsaved changes will be discarded.\r\n\r\nAre you sure you want to continue?", "Unsaved changes", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                    {
                        return;
                    }
                    _settings = _originalJsonizedSettings.FromJson<Settings>();
                }

                // Every control is refilled from _settings, including the rebuilt terminal profile
                // list.
                LoadSettingsToGui();
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // The GUI must be copied into _settings before ValidateSettings, which reads the
            // tenant values.
            SaveSettingsFromGui();

            if (ValidateSettings())
            {
                SaveSettings();
                // Setting DialogResult closes the window. After a successful save the snapshot
                // matches, so OnClosing does not prompt; if the save failed, OnClosing still sees
                // changes and asks.
                DialogResult = true;
            }
        }

        private void ButtonManage_Click(object sender, RoutedEventArgs e)
        {
            // A JSON round trip gives an independent copy, so edits in the dialog reach the tenant
            // only when it is confirmed. Cancelling leaves the tenant's list untouched.
            var terminalProfilesCopy = new ObservableCollection<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile>((Tenant.ServerSettings.VesselServer.TerminalProfiles.ToJson(false)).FromJson<FrameworkClasses.Containers.ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile>>());
            var selectedProfileId = (uint)ComboBoxTerminalProfile.SelectedValue;
            var window = new TerminalProfilesWindow(terminalProfilesCopy, selectedProfileId)
            {
                Owner = this
            };

            if (window.ShowDialog().GetValueOrDefault())
            {
                // The list is cleared first and keepExistingItems is false, so the result holds exactly the
                // profiles from the edited copy, matched by Id.
                Tenant.ServerSettings.VesselServer.TerminalProfiles.Clear();
                Tenant.ServerSettings.VesselServer.TerminalProfiles.Update(new FrameworkClasses.Containers.ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile>(terminalProfilesCopy),
                                                                            matchCallback: (item1, item2) => { return item1.Id == item2.Id; },
                                                                            updateCallback: (item1, item2) => { item1.Update(item2); },
                                                                            keepExistingItems: false);
                // The previous selection is restored by id. If that profile was removed,
                // LoadComboBox falls back to TCP/IP.
                LoadComboBox(Tenant, selectedProfileId);
            }
        }

        private void ButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutInfoHelper.ShowAboutWindow(_settings, this);
        }

        private void ViewRunsImportInformation_Click(object sender, RoutedEventArgs e)
        {
            // An index of -1 means nothing is selected, so the click does nothing.
            if (ListViewFileImports.SelectedIndex <= -1)
            {
                return;
            }

            if (ListViewFileImports.SelectedItem is OrillaVesselServerConfigurationTenantFileImport fileImport)
            {
                var window = new TaskRunsWindow(_settings.Configuration.Tenant.TenantUid, TaskType.FileImport, fileImport.Id.ToString(), fileImport.Name);
                window.Show(this);
                return;
            }

            MessageBox.Show($"Error: Could not convert item to valid type", @"ERROR", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ViewRunsExportInformation_Click(object sender, RoutedEventArgs e)
        {
            if (ListViewFileExports.SelectedIndex <= -1)
            {
                return;
            }

            if (ListViewFileExports.SelectedItem is OrillaVesselServerConfigurationTenantFileExport fileExport)
            {
                var window = new TaskRunsWindow(_settings.Configuration.Tenant.TenantUid, TaskType.FileExport, fileExport.Id, fileExport.Name);
                window.Show(this);
                return;
            }

            MessageBox.Show($"Error: Could not convert item to valid type", @"ERROR", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ButtonSetAsBackupPc_Click(object sender, RoutedEventArgs e)
        {
            if (HasUnsavedChanges)
            {
                // Yes saves first and aborts if validation or saving fails. No marks the edits to
                // be discarded so the later Close will not prompt. Cancel aborts without changing
                // anything.
                switch (MessageBox.Show(this, @"There are unsaved changes. Would you like to save those changes before changing to/from backup mode?", @"Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel))
                {
                    case MessageBoxResult.Yes:
                        if (!ValidateSettings())
                        {
                            return;
                        }
                        if (!SaveSettings())
                        {
                            return;
                        }
                        break;
                    case MessageBoxResult.No:
                        _discardChanges = true;
                        break;
                    case MessageBoxResult.Cancel:
                        return;
                }
            }

            // The current caption picks the direction, so the choice follows BackupModeActive as
            // of the last LoadSettingsToGui.
            switch (ButtonSetAsBackupPc.Content as string)
            {
                case ButtonSetAsBackupPcActivate:
                    if (MessageBox.Show(this, "Are you sure you want to activate backup mode for this Orilla Mail Vessel Server?\r\n\r\nThis will disable all of the Vessel Server's features until you deactivate backup mode from the settings window.", @"Orilla Mail", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        // Resetting the flag makes a later ordinary close ask about unsaved
                        // changes again.
                        _discardChanges = false;
                        return;
                    }

                    if (!SetBackupMode(true))
                    {
                        _discardChanges = false;
                        return;
                    }
                    break;
                case ButtonSetAsBackupPcDeactivate:
                    if (MessageBox.Show(this, "Are you sure you want to deactivate backup mode for this Orilla Mail Vessel Server?\r\n\r\nThis will enable default Vessel Server behaviour and cause a connection for getting new configuration.", @"Orilla Mail", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        _discardChanges = false;
                        return;
                    }

                    if (!SetBackupMode(false))
                    {
                        _discardChanges = false;
                        return;
                    }
                    break;
                default:
                    MessageBox.Show(@"Something went wrong with filling the contents of this button");
                    break;
            }

            // Reached after a successful mode change or through the default case. If
            // _discardChanges is set, OnClosing skips its prompt.
            Close();
        }

        /// <summary>
        /// Shows the error and returns false when the service cannot be reached or refuses.
        /// </summary>
        private bool SetBackupMode(bool activate)
        {
            try
            {
                using (var client = new TrayAgentServiceClient())
                {
                    // The client is disposed before true is returned, and any exception from
                    // creating, calling or disposing it ends in the catch block.
                    client.SetBackupMode(activate);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"An error occurred while trying to change the backup mode:\r\n{ex.Message}", @"Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
    }
}
