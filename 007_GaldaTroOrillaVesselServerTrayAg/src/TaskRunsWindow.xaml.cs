/*
 * Shows the run history of one import or export task for a tenant, fetched from the tray agent
 * service. A detail pane shows the selected run's error and attachments. The run list is bound
 * once to the adapter's observable collection. Refresh fetches the history again into that
 * collection and resets the detail pane, and selecting a run fills the pane from that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Vessel.Server.Handlers;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    /// <summary>
    /// Interaction logic for TaskRunsWindow.xaml
    /// </summary>
    public partial class TaskRunsWindow : Window
    {
        private readonly long _tenantUid;
        private readonly TaskType _taskType;
        private readonly string _taskId;
        private readonly string _taskName;
        private readonly ImportExportTaskRunLogAdapter _itemAdapter;

        public TaskRunsWindow(long tenantUid, TaskType taskType, string taskId, string taskName)
        {
            // The adapter exists before InitializeComponent so its collection can be bound right
            // after the controls are created.
            _itemAdapter = new ImportExportTaskRunLogAdapter();

            _tenantUid = tenantUid;
            _taskType = taskType;
            _taskId = taskId;
            _taskName = taskName;

            InitializeComponent();

            // Bound once here; Refresh refills this same collection instead of swapping the
            // source.
            ListViewTaskRuns.ItemsSource = _itemAdapter.Items;

            // Fetching in the constructor means the service call, and any error box, happen before
            // the window is shown.
            Refresh();
        }

        public void ShowDialog(Window owner)
        {
            // Setting Owner first keeps this window above the given window and closes it together
            // with that window.
            Owner = owner;

            ShowDialog();
        }

        public void Show(Window owner)
        {
            Owner = owner;

            Show();
        }

        public void Refresh()
        {
            LabelTaskNameValue.Content = _taskName;

            // Task types other than import and export are shown as "Unknown".
            switch (_taskType)
            {
                case TaskType.FileImport:
                    LabelTaskTypeValue.Content = "Import";
                    break;

                case TaskType.FileExport:
                    LabelTaskTypeValue.Content = "Export";
                    break;
                default:
                    LabelTaskTypeValue.Content = "Unknown";
                    break;
            }

            // Resets the detail pane so it does not keep showing a run from before the refresh.
            LabelRunErrorValue.Content = "";

            LabelRunAttachments.Content = "Attachments";

            // A failed fetch returns null and is replaced by an empty sequence, so the run list is
            // emptied rather than left stale.
            _itemAdapter.SetItems((GetImportExportLogItems() ?? Enumerable.Empty<GaldaTro.Orilla.Common.Models.Statistics.TaskRunLogItem>()).ToList());

            ListViewRunAttachments.ItemsSource = new List<string>();
        }

        private IEnumerable<GaldaTro.Orilla.Common.Models.Statistics.TaskRunLogItem> GetImportExportLogItems()
        {
            // The client is disposed on every path, including after a caught failure.
            using (var client = new TrayAgentServiceClient())
            {
                try
                {
                    return client.GetImportExportLogItems(_tenantUid, _taskType, _taskId);
                }
                catch (Exception exception)
                {
                    // The error is reported to the user, and the method falls through to return
                    // null instead of rethrowing.
                    MessageBox.Show(this, "An error occurred while trying to fetch run log items: " + exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            return null;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Close works whether the window was opened as a modal dialog or a modeless window.
            Close();
        }

        private void ListViewTaskRuns_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refilling the list clears the selection, which raises this event with index -1; that
            // case is ignored so the pane keeps the values set by Refresh.
            if (ListViewTaskRuns.SelectedIndex <= -1)
                return;

            if (ListViewTaskRuns.SelectedItem is ImportExportTaskRunLogAdapter.Item item)
            {
                // A blank error text is shown as "-", which sets an error-free selected run apart
                // from the empty reset state.
                LabelRunErrorValue.Content = String.IsNullOrWhiteSpace(item.Error) ? "-" : item.Error;

                ListViewRunAttachments.ItemsSource = item.Attachments;

                // Only exports show counts; for example, three attachments over two messages reads
                // "Attachments [3 total spread over 2 message(s)]".
                LabelRunAttachments.Content = _taskType == TaskType.FileExport ? $"Attachments [{item.AttachmentCount} total spread over {item.MessageCount} message(s)]" : "Attachments";
            }
            else
                MessageBox.Show("Error: Could not convert item to valid type", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }
    }
}
