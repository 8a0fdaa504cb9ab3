/*
 * Shows a modal window with an optional QR code image and an optional message, and collapses each
 * section whose input is null or blank. Show builds the dialog, attaches the owner and blocks in
 * ShowDialog. The constructor starts the image load, and either a load exception or a later
 * ImageFailed event swaps the image for its fallback text.
 */
namespace ZalvaRel.Desktop
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;

    internal partial class FeedbackDialog : System.Windows.Window
    {
        private FeedbackDialog(Uri? qrCodeImageUri, string? fallbackText)
        {
            this.InitializeComponent();
            // A null URI hides the details panel and skips loading entirely.
            this.detailsPanel.Visibility = qrCodeImageUri == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (qrCodeImageUri != null)
            {
                this.LoadQrCodeImage(qrCodeImageUri);
            }

            this.messageBorder.Visibility = string.IsNullOrWhiteSpace(fallbackText) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!string.IsNullOrWhiteSpace(fallbackText))
            {
                this.messageText.Text = JsonContexts.Localizer.Service.Format(372435812, fallbackText);
            }
        }

        public static void Show(System.Windows.Window? owner, Uri? qrCodeImageUri, string? fallbackText)
        {
            FeedbackDialog dialog = new FeedbackDialog(qrCodeImageUri, fallbackText);
            dialog.Owner = owner;
            dialog.ShowDialog();
        }

        private void LoadQrCodeImage(Uri qrCodeImageUri)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = qrCodeImageUri;
                // Only the width is set, so WPF decodes the image 480 pixels wide and scales the
                // height to keep the aspect ratio.
                image.DecodePixelWidth = 480;
                image.EndInit();
                this.qrCodeImage.Source = image;
            }
            catch (Exception)
            {
                this.ShowQrFallback();
            }
        }

        private void QrCodeImage_ImageFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            this.ShowQrFallback();
        }

        private void ShowQrFallback()
        {
            this.qrCodeImage.Visibility = System.Windows.Visibility.Collapsed;
            this.qrFallbackText.Visibility = System.Windows.Visibility.Visible;
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which returns control
            // to Show.
            this.DialogResult = false;
        }
    }
}
