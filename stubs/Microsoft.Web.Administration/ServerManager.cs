// Stand-in for IIS's management API (Microsoft.Web.Administration): no registry serves the package
// and IIS cannot run here. It holds only the members that WebAppManager calls. Sites and
// application pools are kept in applicationHost.xml in the working folder: each new ServerManager
// reads it and CommitChanges writes it. A site's state is read from the file whenever it is asked
// for, so it can be set to Stopped there by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public enum StartMode { OnDemand, AlwaysRunning }

    public sealed class ServerManager : IDisposable
    {
        internal const string ConfigFile = "applicationHost.xml";

        public SiteCollection Sites { get; } = new SiteCollection();
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public ServerManager()
        {
            var root = Load();
            if (root == null)
            {
                return;
            }
            foreach (var element in root.Elements("site"))
            {
                var site = Sites.Add((string)element.Attribute("name"), (string)element.Attribute("physicalPath"), (int)element.Attribute("port"));
                site.ServerAutoStart = (bool)element.Attribute("serverAutoStart");
                site.ApplicationDefaults.ApplicationPoolName = (string)element.Attribute("applicationPool");
            }
            foreach (var element in root.Elements("applicationPool"))
            {
                var pool = ApplicationPools.Add((string)element.Attribute("name"));
                pool.ManagedRuntimeVersion = (string)element.Attribute("managedRuntimeVersion");
                pool.AutoStart = (bool)element.Attribute("autoStart");
                pool.ProcessModel.IdentityType = (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), (string)element.Attribute("identityType"));
                pool.StartMode = (StartMode)Enum.Parse(typeof(StartMode), (string)element.Attribute("startMode"));
            }
        }

        public void CommitChanges()
        {
            var storedStates = StoredStates();
            var root = new XElement("applicationHost",
                Sites.Select(site => new XElement("site",
                    new XAttribute("name", site.Name),
                    new XAttribute("physicalPath", site.PhysicalPath),
                    new XAttribute("port", site.Bindings[0].EndPoint.Port),
                    new XAttribute("serverAutoStart", site.ServerAutoStart),
                    new XAttribute("applicationPool", site.ApplicationDefaults.ApplicationPoolName ?? ""),
                    // A site keeps the state the file gives it; a new one starts when it starts
                    // automatically.
                    new XAttribute("state", storedStates.TryGetValue(site.Name, out var state) ? state : (site.ServerAutoStart ? ObjectState.Started : ObjectState.Stopped)))),
                ApplicationPools.Select(pool => new XElement("applicationPool",
                    new XAttribute("name", pool.Name),
                    new XAttribute("managedRuntimeVersion", pool.ManagedRuntimeVersion ?? ""),
                    new XAttribute("autoStart", pool.AutoStart),
                    new XAttribute("identityType", pool.ProcessModel.IdentityType),
                    new XAttribute("startMode", pool.StartMode))));

            // Written beside the file and moved over it, so a reader never sees half a file.
            var temporaryFile = ConfigFile + "." + Guid.NewGuid() + ".tmp";
            root.Save(temporaryFile);
            if (File.Exists(ConfigFile))
            {
                File.Replace(temporaryFile, ConfigFile, null);
            }
            else
            {
                File.Move(temporaryFile, ConfigFile);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The state of each site that the file gives one, as the file stands now.
        /// </summary>
        internal static Dictionary<string, ObjectState> StoredStates() =>
            (Load()?.Elements("site") ?? Enumerable.Empty<XElement>())
                .Where(site => site.Attribute("state") != null)
                .ToDictionary(site => (string)site.Attribute("name"), site => (ObjectState)Enum.Parse(typeof(ObjectState), (string)site.Attribute("state")));

        private static XElement Load() => File.Exists(ConfigFile) ? XDocument.Load(ConfigFile).Root : null;
    }

    /// <summary>
    /// Sites or pools by name: the indexer gives null for a name that is not there.
    /// </summary>
    public abstract class NamedCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly Func<T, string> _name;

        protected NamedCollection(Func<T, string> name)
        {
            _name = name;
        }

        public T this[string name] => _items.FirstOrDefault(item => _name(item) == name);

        public void Remove(T item) => _items.Remove(item);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected T AddItem(T item)
        {
            _items.Add(item);
            return item;
        }
    }

    public class SiteCollection : NamedCollection<Site>
    {
        public SiteCollection() : base(site => site.Name)
        {
        }

        public Site Add(string name, string physicalPath, int port) => AddItem(new Site(name, physicalPath, port));
    }

    public class ApplicationPoolCollection : NamedCollection<ApplicationPool>
    {
        public ApplicationPoolCollection() : base(pool => pool.Name)
        {
        }

        public ApplicationPool Add(string name) => AddItem(new ApplicationPool { Name = name });
    }

    public class Site
    {
        internal Site(string name, string physicalPath, int port)
        {
            Name = name;
            PhysicalPath = physicalPath;
            Bindings.Add(new Binding { EndPoint = new IPEndPoint(IPAddress.Any, port) });
        }

        public string Name { get; }
        internal string PhysicalPath { get; }
        public List<Binding> Bindings { get; } = new List<Binding>();
        public bool ServerAutoStart { get; set; }
        public Application ApplicationDefaults { get; } = new Application();

        /// <summary>
        /// The root application "/" takes the site's default pool.
        /// </summary>
        public Dictionary<string, Application> Applications => new Dictionary<string, Application> { ["/"] = ApplicationDefaults };

        public ObjectState State => ServerManager.StoredStates().TryGetValue(Name, out var state) ? state : ObjectState.Stopped;
    }

    public class Binding
    {
        public IPEndPoint EndPoint { get; set; }
    }

    public class Application
    {
        public string ApplicationPoolName { get; set; }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public string ManagedRuntimeVersion { get; set; }
        public bool AutoStart { get; set; }
        public ProcessModel ProcessModel { get; } = new ProcessModel();
        public StartMode StartMode { get; set; }
    }

    public class ProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; }
    }
}
