/*
 * Lists the blob containers of the shared storage account and lets the user preview or delete one.
 * Listing runs on a thread-pool thread, then fills the containers list on the UI thread through
 * the dispatcher. Preview builds a Default.html URL under the selected container, using either the
 * CDN endpoint or the blob endpoint. It then drives the browser, the URL box and the embed-code
 * box that belong to the simple settings control. Both the account settings object and that
 * control are handed in by the plugin and read on every action.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Expression.Encoder.Plugins;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.Text;
using System.Threading;

namespace WABSPublisherForExpressionEncoder
{
    /// <summary>
    /// UI to set the advanced settings.
    /// </summary>
    public partial class AdvancedSettings : UserControl
    {
        private WindowsAzureBlobStorageAccountProperties WASBAccountSettings;
        /// <summary>
        /// Storing the ref arguments in fields keeps the references they held at construction, so a
        /// later reassignment of the caller's variable is not seen here.
        /// </summary>
        private PluginSettings simpleSettingsUi;
        private IPluginHost pluginHost;
        public AdvancedSettings(ref WindowsAzureBlobStorageAccountProperties mySettings, ref PluginSettings simpleUi, IPluginHost Host)
        {
            Loaded += new RoutedEventHandler(AdvancedSettings_Loaded);
            WASBAccountSettings = mySettings;
            simpleSettingsUi = simpleUi;
            pluginHost = Host;
            InitializeComponent();
        }

        void AdvancedSettings_Loaded(object sender, RoutedEventArgs e)
        {
            // The 1-second delay lets pending account edits land before the list is read.
            refreshContainers(1); // give any account changes a sec to save
        }

        private void refreshContainers(int delaySeconds)
        {
             // When the account name or key is empty, the work item does nothing and shows no
             // message, so the list keeps its old contents.
             ThreadPool.QueueUserWorkItem((state) =>
             {
                 if (!string.IsNullOrEmpty(WASBAccountSettings.AccountName) && !string.IsNullOrEmpty(WASBAccountSettings.AccountSharedKey))
                 {
                     // delaySeconds 1 waits 1000 ms; 0 skips the wait.
                     Thread.Sleep(delaySeconds * 1000); // give the account control a sec to save
                     try
                     {
                         
                         StorageCredentialsAccountAndKey Credentials = new StorageCredentialsAccountAndKey(WASBAccountSettings.AccountName, WASBAccountSettings.AccountSharedKey);
                         CloudBlobClient client = new CloudBlobClient(WASBAccountSettings.BlobStorageEndpoint, Credentials);
                         // The container listing is called inside this action, so it runs on the
                         // UI thread, and its errors reach the inner catch.
                         Action fill = () =>
                         {
                             try
                             {
                                 containers.DisplayMemberPath = "Name";
                                 containers.ItemsSource = client.ListContainers();
                             }
                             catch (Exception ex)
                             {
                                 pluginHost.ShowMessageBox(ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                             }
                         };

                         // Invoke blocks the worker until fill has run on the UI thread.
                         Dispatcher.Invoke(fill);

                     }
                     catch (Exception ex)
                     {
                         // Catches failures from building the credentials or the client, before
                         // fill is dispatched.
                         pluginHost.ShowMessageBox(ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                     }
                 }
             }); 
            
        }

        private void containers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both buttons are enabled only when the change adds a selection; a change that only
            // removes items disables them.
            if (e.AddedItems.Count > 0)
            {
                btndelete.IsEnabled = true;
                btnpreview.IsEnabled = true;
            }
            else
            {
                btndelete.IsEnabled = false;
                btnpreview.IsEnabled = false;
            }
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            simpleSettingsUi.tabber.Visibility = System.Windows.Visibility.Visible;
            string url = string.Empty;

            if (!string.IsNullOrEmpty(WASBAccountSettings.CDNEndpoint) && cdn.IsChecked.Value)
            {
                url = UrlConcat(WASBAccountSettings.CDNEndpoint, ((CloudBlobContainer)containers.SelectedItem).Name + "/Default.html");
            }
            else
            {
                url = UrlConcat(WASBAccountSettings.BlobStorageEndpoint, ((CloudBlobContainer)containers.SelectedItem).Name + "/Default.html");
            }

            preview(url);
        }

        private string UrlConcat(string fragment, string fragment2)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(fragment.Trim());
            if (sb[sb.Length - 1] != '/')
            {
                sb.Append("/");
            }
            sb.Append(fragment2.Trim().TrimStart(new char[] { '/' }));
            return sb.ToString();
        }

        private void preview(string url)
        {
            // The tooltip holds the same text, so the full URL can be read even when the box is
            // narrow.
            simpleSettingsUi.previewurl.Text = url;
            simpleSettingsUi.previewurl.ToolTip = url;
            simpleSettingsUi.tridentHost.Refresh(System.Windows.Forms.WebBrowserRefreshOption.Completely);
            // Loads a blank page so the placeholder text can be written while the real URL loads.
            // Before the first page has loaded there is no document, and no placeholder.
            simpleSettingsUi.tridentHost.Navigate("");
            simpleSettingsUi.tridentHost.Document?.Write("Contacting Windows Azure CDN");
            simpleSettingsUi.tridentHost.Navigate(url);
            // The embed snippet shown here is the text that the simple control's copy button
            // places on the clipboard.
            simpleSettingsUi.codeDisplay.Text = string.Format("<iframe src=\"{0}\" Width=\"500\" Height=\"283\"></iframe>", url);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless a container is selected and the user confirms with OK.
            if (containers.SelectedItem != null && pluginHost.ShowMessageBox("Are you Sure?", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
            {
                // Get references
                StorageCredentialsAccountAndKey Credentials = new StorageCredentialsAccountAndKey(WASBAccountSettings.AccountName, WASBAccountSettings.AccountSharedKey);
                CloudBlobClient client = new CloudBlobClient(WASBAccountSettings.BlobStorageEndpoint, Credentials);
                try
                {
                    ((CloudBlobContainer)containers.SelectedItem).Delete();
                }
                catch (Exception ex)
                {
                    pluginHost.ShowMessageBox(ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // The list is refreshed with no delay, whether or not the delete succeeded.
                refreshContainers(0);
            }
        }

        private void refresh_click(object sender, RoutedEventArgs e)
        {
            refreshContainers(0);
        }
    }
}
