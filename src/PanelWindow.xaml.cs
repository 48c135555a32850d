using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using TalmeNex.Raya.Core;

namespace TalmeNex.Raya.Max
{
    /// <summary>
    /// The Raya panel: the product's web page in a WebView2 control, joined to 3ds Max by <see cref="RayaBridge"/>.
    /// </summary>
    public partial class PanelWindow : Window
    {
        private RayaBridge _bridge;

        public PanelWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += (_, _) => _bridge?.Dispose();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // 3ds Max's program folder is not writable: WebView2 keeps its data beside max-diag.log.
                var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await WebView.EnsureCoreWebView2Async(environment);
                _bridge = new RayaBridge(WebView.CoreWebView2, PanelLanguage(), RayaVersion.Value)
                {
                    OnLogoutRequested = Close,
                    OnReloadRequested = Navigate,
                    OnPreviewRequested = ShowPreview,
                    OnPanelReady = () => RayaLog.Write("panel ready")
                };
                // The bridge's script must be in place before the page runs.
                await _bridge.AttachAsync();
                Navigate();
            }
            catch (Exception ex)
            {
                RayaLog.Write("PanelWindow load failed", ex);
            }
        }

        /// <summary>Applies the language to the live panel.</summary>
        public void SetLanguage(string lang)
        {
            _bridge?.SetLanguage(lang);
        }

        private static string PanelLanguage()
        {
            return LanguageStore.Load() ?? RayaEntry.HostLanguage;
        }

        private void Navigate()
        {
            try { WebView.CoreWebView2.Navigate(RayaConfig.PanelUrl(PanelLanguage())); }
            catch (Exception ex) { RayaLog.Write("panel navigation failed", ex); }
        }

        /// <summary>Shows the last generated image in a plain window.</summary>
        private void ShowPreview(string base64, string mime)
        {
            try
            {
                var image = new BitmapImage();
                using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                new Window
                {
                    Title = "Raya Design",
                    Owner = this,
                    Width = 1024,
                    Height = 768,
                    Content = new Image { Source = image }
                }.Show();
            }
            catch (Exception ex)
            {
                RayaLog.Write("preview (" + mime + ") failed", ex);
            }
        }
    }
}
