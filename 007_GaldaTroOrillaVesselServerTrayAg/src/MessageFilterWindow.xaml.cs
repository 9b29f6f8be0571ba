/*
 * Lets the user pick which message categories to show from a fixed list of thirteen names. It
 * preselects the categories passed in or, when none are passed, every category. The choice is
 * published through SelectedCategories only when the confirming button is clicked.
 */
using System.Linq;
using System.Windows;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    /// <summary>
    /// Interaction logic for MessageFilterWindow.xaml
    /// </summary>
    public partial class MessageFilterWindow : Window
    {
        public MessageFilterWindow(string[] filteredCategories = null)
        {
            InitializeComponent();

            // Items are added before the selection step, so the preselection can match them by
            // string value.
            AddCategory("Configuration");
            AddCategory("DataConnection");
            AddCategory("FileExport");
            AddCategory("FileImport");
            AddCategory("General");
            AddCategory("IncomingFileTransfer");
            AddCategory("MailProcessor");
            AddCategory("Messaging");
            AddCategory("OutgoingFileTransfer");
            AddCategory("Pop3Server");
            AddCategory("ImapServer");
            AddCategory("ShoreServer");
            AddCategory("SmtpServer");

            // A null argument selects all categories at the start, while an empty array starts
            // with none selected.
            if (filteredCategories != null)
            {
                foreach (var item in filteredCategories)
                    ListBoxCategories.SelectedItems.Add(item);
            }
            else
            {
                ListBoxCategories.SelectAll();
            }

            ListBoxCategories.Focus();
        }

        private void AddCategory(string category)
        {
            ListBoxCategories.Items.Add(category);
        }

        /// <summary>
        /// Stays null until the button is clicked, so a caller reading it after a cancelled dialog
        /// gets null.
        /// </summary>
        public string[] SelectedCategories { get; private set; }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SelectedCategories = ListBoxCategories.SelectedItems.OfType<string>().ToArray();

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
