/*
 * Shows one news item's HTML content in a dialog sized to the item but no larger than the
 * maximized primary screen. The item is recorded as shown as soon as the window is built. Links
 * clicked inside the content open outside the window in the system's default handler, and the
 * don't-show-again box suppresses the item when OK is pressed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    /// <summary>
    /// Interaction logic for NewsItemWindow.xaml
    /// </summary>
    public partial class NewsItemWindow : Window
    {
        private readonly OrillaVesselServerConfigurationNewsItem _newsItem;

        /// <summary>
        /// False until the first navigation, which is the NavigateToString load of the item's own
        /// content.
        /// </summary>
        private bool _initial;

        public NewsItemWindow(OrillaVesselServerConfigurationNewsItem newsItem)
        {
            InitializeComponent();

            _newsItem = newsItem;
            Title = $"Orilla Mail - {_newsItem.Title}";

            WebBrowser.NavigateToString(_newsItem.Content);

            // Example: a requested width of 2500 on a primary screen with a maximized width of
            // 1920 gives 1920; a null size keeps the XAML default.
            if (_newsItem.Width != null)
                Width = SystemParameters.MaximizedPrimaryScreenWidth < _newsItem.Width ? SystemParameters.MaximizedPrimaryScreenWidth : _newsItem.Width.Value;

            if (_newsItem.Height != null)
                Height = SystemParameters.MaximizedPrimaryScreenHeight < _newsItem.Height ? SystemParameters.MaximizedPrimaryScreenHeight : _newsItem.Height.Value;

            // Marked during construction, so the item counts as shown even if the window is closed
            // without OK.
            NewsItemInfos.Instance.SetShown(_newsItem.Id);
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Suppression happens only through OK; closing the window any other way leaves the
            // item unsuppressed.
            if (CheckBoxDontShowAgain.IsChecked == true)
                NewsItemInfos.Instance.SetSuppressed(_newsItem.Id);

            DialogResult = true;
        }

        private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (_initial == false)
            {
                _initial = true;
            }
            else
            {
                // Every later navigation is cancelled, so the content never leaves this window;
                // only absolute http, https and mailto links are handed to the shell, and all
                // others are dropped.
                e.Cancel = true;

                var uri = e.Uri;

                if (uri != null &&
                    uri.IsAbsoluteUri &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                {
                    Process.Start(uri.AbsoluteUri);
                }
            }
        }
    }
}
