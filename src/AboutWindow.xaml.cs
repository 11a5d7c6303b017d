/*
 * Shows the about window in the current language and opens its two links with the system's default
 * handler. If launching fails, a message box shows the address instead.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            LocalizationService.Current.Apply(this);
        }

        private void OfficialWebsiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The website address comes from branding settings, not from the hyperlink, so
                // this link's target in the markup is ignored. UseShellExecute lets the operating
                // system choose the program that opens it.
                Process.Start(new ProcessStartInfo(BrandingService.Current.WebsiteUrl) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(
                    this,
                    BrandingService.Current.WebsiteUrl,
                    BrandingService.Current.AboutTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Marking the event handled stops any further navigation handling for the hyperlink.
            e.Handled = true;
        }

        private void OfficialFfmpegLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Unlike the website link, this one opens whatever address the hyperlink carries,
                // while the fallback message always shows a fixed address.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(
                    this,
                    "https://ffmpeg.org/",
                    BrandingService.Current.AboutTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            e.Handled = true;
        }
    }
}
