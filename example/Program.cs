// The host's part, and no more: creates the plug-in, loads a job's settings and publishes files.
// Usage: dotnet run --project example -- JOB.xml FILE...
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Expression.Encoder.Plugins.Publishing;

Type[] types;
try
{
    types = Assembly.Load("WindowsAzureBlobPublisherPlugin").GetTypes();
}
catch (ReflectionTypeLoadException e)
{
    // The settings editors' WPF types do not load here; the plug-in's class does.
    types = e.Types;
}
Type pluginType = types.First(type => type != null && typeof(PublishPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<EncoderPluginAttribute>() != null);
Console.WriteLine("Plug-in: " + pluginType.GetCustomAttribute<EncoderPluginAttribute>().Name);

PublishPlugin plugin = (PublishPlugin)Activator.CreateInstance(pluginType);
using (XmlReader reader = XmlReader.Create(args[0]))
{
    plugin.LoadJobSettings(reader);
}
plugin.Progress += (message, percent) => Console.WriteLine(message);
plugin.PerformPublish(Environment.CurrentDirectory, args.Skip(1).ToArray());
