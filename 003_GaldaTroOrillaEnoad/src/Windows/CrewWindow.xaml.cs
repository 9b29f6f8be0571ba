/*
 * Modal dialog whose OK handler sets DialogResult to true, closing the window so that ShowDialog
 * returns true.
 */
using System.Windows;

namespace GaldaTro.Orilla.Enoad.Windows
{
    /// <summary>
    ///     Interaction logic for CrewWindow.xaml
    /// </summary>
    public partial class CrewWindow : Window
    {
        public CrewWindow()
        {
            InitializeComponent();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
