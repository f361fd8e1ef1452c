// Stand-in for Decal's adapter (Decal.Adapter), the host that loads a plug-in into the Asheron's Call client:
// only what Squire calls, plus what a game side needs to load it and raise its events.
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace Decal.Adapter
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
        }
    }

    /// <summary>
    /// Names the embedded resource that holds the plug-in's view
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewAttribute : Attribute
    {
        public ViewAttribute(string resource)
        {
            this.Resource = resource;
        }

        public string Resource { get; private set; }
    }

    /// <summary>
    /// Binds a field to the view's control of that name
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ControlReferenceAttribute : Attribute
    {
        public ControlReferenceAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    public class ChatTextInterceptEventArgs : EventArgs
    {
        public string Text { get; set; }
    }

    public abstract class PluginBase
    {
        public CoreManager Core { get; internal set; }

        public PluginHost Host { get; internal set; }

        public ViewWrapper DefaultView { get; internal set; }

        protected internal abstract void Startup();

        protected internal abstract void Shutdown();
    }

    public class CoreManager
    {
        private readonly FileService fileService = new FileService();

        public CharacterFilter CharacterFilter { get; } = new CharacterFilter();

        public WorldFilter WorldFilter { get; } = new WorldFilter();

        public PluginHost Host { get; } = new PluginHost();

        public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;

        public T Filter<T>()
        {
            return (T)(object)this.fileService;
        }

        public void RaiseChatBoxMessage(string text)
        {
            ChatBoxMessage?.Invoke(this, new ChatTextInterceptEventArgs { Text = text });
        }

        /// <summary>
        /// Loads a plug-in as Decal does: opens its view from the resource named by [View], makes its named
        /// controls, binds each [ControlReference] field to the control of that name, then calls Startup()
        /// </summary>
        public void Load(PluginBase plugin)
        {
            Type type = plugin.GetType();
            string resource = type.GetCustomAttribute<ViewAttribute>().Resource;
            XElement view = XElement.Load(type.Assembly.GetManifestResourceStream(resource));

            plugin.Core = this;
            plugin.Host = this.Host;
            plugin.DefaultView = new ViewWrapper { Title = (string)view.Attribute("title") };
            foreach (XElement control in view.Descendants("control").Where(c => c.Attribute("name") != null))
            {
                plugin.DefaultView.Controls[(string)control.Attribute("name")] = (string)control.Attribute("progid") == "DecalControls.List"
                    ? (object)new ListWrapper(control.Elements("column").Count())
                    : new StaticWrapper { Text = (string)control.Attribute("text") };
            }
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ControlReferenceAttribute reference = field.GetCustomAttribute<ControlReferenceAttribute>();
                object control;
                if (reference == null)
                {
                    continue;
                }
                if (!plugin.DefaultView.Controls.TryGetValue(reference.Name, out control))
                {
                    throw new InvalidOperationException("The view " + resource + " has no control named " + reference.Name);
                }
                field.SetValue(plugin, control);
            }
            plugin.Startup();
        }

        public void Unload(PluginBase plugin)
        {
            plugin.Shutdown();
        }
    }
}
