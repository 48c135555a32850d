/*
 * Modal dialog that shows caller-supplied texts and button labels and records in Choice which of
 * its three buttons closed it. Choice starts at Later, the enum's first value, so a window closed
 * any other way reports Later.
 */
using System.Windows;

namespace TalmeNex.Raya.Max
{
    public partial class UpdateWindow : Window
    {
        public enum UpdateChoice { Later, Download, Skip }
        public UpdateChoice Choice { get; private set; }

        public UpdateWindow(string main, string content, string btnDownload, string btnLater, string btnSkip)
        {
            // InitializeComponent creates the named controls, so the texts can only be assigned
            // after it.
            InitializeComponent();
            MainText.Text = main;
            ContentText.Text = content;
            BtnDownload.Content = btnDownload;
            BtnLater.Content = btnLater;
            BtnSkip.Content = btnSkip;
        }

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            Choice = UpdateChoice.Download;
            Close();
        }

        private void OnLater(object sender, RoutedEventArgs e)
        {
            Choice = UpdateChoice.Later;
            Close();
        }

        private void OnSkip(object sender, RoutedEventArgs e)
        {
            Choice = UpdateChoice.Skip;
            Close();
        }
    }
}
