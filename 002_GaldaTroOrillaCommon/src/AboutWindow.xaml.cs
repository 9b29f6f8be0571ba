/*
 * Fills a WPF about dialog from the configured about info and the entry assembly's version data,
 * and turns text containing [label](uri) markers into plain runs and clickable hyperlinks. The
 * constructor sets the static Instance, fills the labels, and passes the support and postal text
 * to SetTextBlockContent, which rebuilds a TextBlock's inlines from GetInlineItemsFromString. Each
 * hyperlink built there is wired to Hyperlink_RequestNavigate, which hands the URI to
 * Process.Start. OK and Escape both close the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common
{
    public partial class AboutWindow
    {
        public static AboutWindow Instance { get; set; }

        public AboutWindow(OrillaVesselServerConfigurationAboutInfo aboutInfo)
        {
            InitializeComponent();
            Instance = this;

            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

            LabelCompanyName.Content = aboutInfo.CompanyName;
            LabelProductName.Content = aboutInfo.ProductName;
            LabelVersion.Content = $"Version {fvi.FileVersion}";

            SetTextBlockContent(TextBlockSupport, aboutInfo.Support);
            SetTextBlockContent(TextBlockPostAddress, aboutInfo.PostAddress);

            LabelCopyright.Content = fvi.LegalCopyright;

            ButtonOK.Focus();
        }

        private static void SetTextBlockContent(System.Windows.Controls.TextBlock textBlock, string str)
        {
            // Clearing first keeps repeated calls from appending to earlier content.
            textBlock.Inlines.Clear();
            textBlock.Inlines.AddRange(GetInlineItemsFromString(str, true));
        }

        public static IEnumerable<Inline> GetInlineItemsFromString(string str, bool showPopupInsteadOfNull = false)
        {
            var last = 0;
            var regex = new Regex(@"\[(.+?)\]\((.+?)\)");
            var enumerator = regex.Matches(str).GetEnumerator();
            while (enumerator.MoveNext())
            {
                var match = (Match) enumerator.Current;

                yield return new Run(str.Substring(last, match.Index - last)) {};
                last = match.Index + match.Length;

                Hyperlink link = null;
                try
                {
                    // new Uri throws for a relative or malformed target such as [a](b), leaving
                    // link null.
                    link = new Hyperlink(new Run(match.Groups[1].Value)) { NavigateUri = new Uri(match.Groups[2].Value) };
                    link.RequestNavigate += Hyperlink_RequestNavigate;
                }
                catch (Exception ex)
                {
                    if (showPopupInsteadOfNull)
                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            MessageBox.Show("Ran into an exception while parsing:\n'" + match.Value + "'\n\nException message: " + ex.Message);
                        }));
                }

                // Because last already points past the match, skipping here drops the whole marker
                // text from the output.
                if(link == null && showPopupInsteadOfNull) //prevents partial parsing
                    continue;

                yield return link;
            }

            // Trailing text after the last match, or the whole string when nothing matched.
            yield return new Run(str.Substring(last));
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private static void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
