// Stand-in for the encoder host's plug-in SDK. The host program is not rebuilt: this holds only
// the members that the plug-in uses, so that it builds and can be driven by a small host.
using System;
using System.Windows;
using System.Xml;

namespace Microsoft.Expression.Encoder.Plugins
{
    /// <summary>
    /// Services that the host offers a plug-in.
    /// </summary>
    public interface IPluginHost
    {
        MessageBoxResult ShowMessageBox(string message, MessageBoxButton button, MessageBoxImage image);
    }
}

namespace Microsoft.Expression.Encoder.Plugins.Publishing
{
    /// <summary>
    /// Marks the class that the host creates as a publishing plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EncoderPluginAttribute : Attribute
    {
        public EncoderPluginAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }

    /// <summary>
    /// Base of a publishing plug-in, as the host calls it.
    /// </summary>
    public abstract class PublishPlugin
    {
        /// <summary>
        /// Set by the host before it shows the editors.
        /// </summary>
        public IPluginHost PublishingHost { get; set; }

        /// <summary>
        /// Raised for each progress report, with its message and percent.
        /// </summary>
        public event Action<string, double> Progress;

        public abstract object CreateAdvancedSettingsEditor();

        public abstract object CreateStandardSettingsEditor();

        public abstract void LoadJobSettings(XmlReader reader);

        public abstract void LoadUISettings(XmlReader reader);

        public abstract void SaveJobSettings(XmlWriter writer);

        public abstract void SaveUISettings(XmlWriter writer);

        public abstract void PerformPublish(string rootPath, string[] filesToPublish);

        /// <summary>
        /// The host's cancel of a running publish.
        /// </summary>
        public void Cancel()
        {
            CancelPublish();
        }

        protected abstract void CancelPublish();

        protected void OnProgress(string message, double percent)
        {
            Progress?.Invoke(message, percent);
        }
    }
}
