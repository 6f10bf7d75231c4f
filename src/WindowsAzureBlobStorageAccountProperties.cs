/*
 * Account settings shared by the plugin and its settings controls, raising PropertyChanged for
 * bound UI. The endpoint, CDN, account name and key setters each write the value to the user
 * settings store and save it right away. ContainerName is kept only in memory. The constructor
 * reloads the four stored values through those same setters.
 */
using System.ComponentModel;

namespace WABSPublisherForExpressionEncoder
{
    public class WindowsAzureBlobStorageAccountProperties : INotifyPropertyChanged
    {
        public WindowsAzureBlobStorageAccountProperties()
        {
            // Each assignment goes through its setter, so construction saves the settings four
            // times and raises four change events.
            BlobStorageEndpoint = Properties.Settings.Default.BlobStorageEndpoint;
            CDNEndpoint = Properties.Settings.Default.CDNEndpoint;
            AccountSharedKey = Properties.Settings.Default.AccountSharedKey;
            AccountName = Properties.Settings.Default.Account;
        }

        public event PropertyChangedEventHandler PropertyChanged; 
        /// <summary>
        /// Raises the event only when a handler is attached.
        /// </summary>
        protected void onpropertychanged(string property)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this,new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Stays empty until the constructor copies in the stored value.
        /// </summary>
        protected string _BlobStorageEndpoint = "";
        public string BlobStorageEndpoint
        {
            get
            {
                return _BlobStorageEndpoint;
            }
            set
            {
                _BlobStorageEndpoint = value;
                Properties.Settings.Default.BlobStorageEndpoint = value;
                // Saving on every set means each keystroke reaching a bound setter writes the
                // settings store.
                Properties.Settings.Default.Save();
                onpropertychanged("BlobStorageEndpoint");
            }
        }

        protected string _CDNEndpoint = "";
        public string CDNEndpoint
        {
            get
            {
                return _CDNEndpoint;
            }
            set
            {
                _CDNEndpoint = value;
                Properties.Settings.Default.CDNEndpoint = value;
                Properties.Settings.Default.Save();
                onpropertychanged("CDNEndpoint");
            }
        }

        protected string _AccountName = "";
        public string AccountName
        {
            get
            {
                return _AccountName;
            }
            set
            {
                _AccountName = value;
                // This value is stored under the setting named Account, not AccountName.
                Properties.Settings.Default.Account = value;
                Properties.Settings.Default.Save();
                onpropertychanged("AccountName");
            }
        }

        protected string _AccountSharedKey = "";
        public string AccountSharedKey
        {
            get
            {
                return _AccountSharedKey;
            }
            set
            {
                _AccountSharedKey = value;
                Properties.Settings.Default.AccountSharedKey = value;
                Properties.Settings.Default.Save();
                onpropertychanged("AccountSharedKey");
            }
        }

        /// <summary>
        /// Not written to the settings store; the plugin persists it only through its job and UI
        /// XML.
        /// </summary>
        protected string _ContainerName = "";
        public string ContainerName
        {
            get
            {
                return _ContainerName;
            }
            set
            {
                _ContainerName = value;
                onpropertychanged("ContainerName");
            }
        }

    }
}
