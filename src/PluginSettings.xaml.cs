/*
 * Standard settings control that binds to the shared account properties, so edits made here reach
 * the object the plugin and the advanced control also read.
 */
using System.Windows.Controls;
using System.Windows;

namespace WABSPublisherForExpressionEncoder
{
    /// <summary>
    /// UI to set the simple settings.
    /// </summary>
    public partial class PluginSettings : UserControl
    {
        private WindowsAzureBlobStorageAccountProperties WASBAccountSettings;

        /// <summary>
        /// Constructor. 
        /// </summary>
        public PluginSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="mySettings">Account Configuration shared vith plugin.</param>
        public PluginSettings(ref WindowsAzureBlobStorageAccountProperties mySettings )
        {
            WASBAccountSettings = mySettings;
            InitializeComponent();
            // Set after InitializeComponent, so the bindings attach to the shared instance.
            DataContext = WASBAccountSettings;
        }

        /// <summary>
        /// Fills the text boxes with local storage values. The settings object changes only as far
        /// as those boxes are bound to it.
        /// </summary>
        private void btUseLocal_Click(object sender, RoutedEventArgs e)
        {
            tbAccountName.Text="devstoreaccount1";
            tbSharedKey.Text="Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
            tbEndPoint.Text="http://127.0.0.1:10000/devstoreaccount1";
            tbContainer.Text = "encoded-videos";
        }


        private void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            // Copies the embed code that the advanced control's preview writes into codeDisplay.
            Clipboard.SetText(codeDisplay.Text);
        }
    }
}
