// Stand-in for SharePoint's farm administration (Microsoft.SharePoint.Administration), so that the project's
// code runs without a SharePoint farm. Only the members the project calls. The farm (web applications, their
// zone folders, site collections and stored web.config modifications) is one XML file that the SP_FARM
// setting names; folders in it are relative to that file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public class SPFarm
    {
        private static SPFarm _local;
        internal readonly string FilePath;
        internal readonly XmlDocument Document = new XmlDocument();
        internal readonly List<SPWebApplication> WebApplications;

        private SPFarm(string filePath)
        {
            FilePath = filePath;
            Document.Load(filePath);
            WebApplications = Document.SelectNodes("/Farm/WebApplication").Cast<XmlElement>()
                .Select(e => new SPWebApplication(this, e)).ToList();
        }

        public static SPFarm Local
        {
            get
            {
                string path = Path.GetFullPath(StandInSettings.FarmFile);
                return _local != null && _local.FilePath == path ? _local : (_local = new SPFarm(path));
            }
        }

        internal string MapPath(string path)
        {
            return Path.Combine(Path.GetDirectoryName(FilePath), path);
        }
    }

    public class SPIisSettings
    {
        public DirectoryInfo Path { get; internal set; }
    }

    public class SPContentDatabase
    {
        public string DatabaseConnectionString { get; internal set; }
    }

    public class SPWebApplication
    {
        private readonly SPFarm _farm;
        private readonly XmlElement _element;
        private readonly ModificationCollection _modifications = new ModificationCollection();

        internal SPWebApplication(SPFarm farm, XmlElement element)
        {
            _farm = farm;
            _element = element;
            Url = new Uri(element.GetAttribute("Url"));
            IsAdministrationWebApplication = element.GetAttribute("CentralAdministration") == "true";
            IisSettings = element.SelectNodes("Zone").Cast<XmlElement>().ToDictionary(
                z => (SPUrlZone)Enum.Parse(typeof(SPUrlZone), z.GetAttribute("Name")),
                z => new SPIisSettings { Path = new DirectoryInfo(farm.MapPath(z.GetAttribute("Path"))) });
            foreach (XmlElement m in element.SelectNodes("Modification"))
            {
                _modifications.Add(new SPWebConfigModification
                {
                    Owner = m.GetAttribute("Owner"),
                    Name = m.GetAttribute("Name"),
                    Path = m.GetAttribute("Path"),
                    Value = m.GetAttribute("Value"),
                    Sequence = uint.Parse(m.GetAttribute("Sequence"))
                });
            }
        }

        public Uri Url { get; private set; }

        internal bool IsAdministrationWebApplication { get; private set; }

        internal XmlElement Element
        {
            get { return _element; }
        }

        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; private set; }

        public Collection<SPWebConfigModification> WebConfigModifications
        {
            get { return _modifications; }
        }

        public SPWebService WebService
        {
            get { return IsAdministrationWebApplication ? SPWebService.AdministrationService : SPWebService.ContentService; }
        }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            var app = SPFarm.Local.WebApplications.FirstOrDefault(a => a.Url.Authority == requestUri.Authority);
            if (app == null)
                throw new FileNotFoundException("No web application at " + requestUri);
            return app;
        }

        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            return IisSettings.ContainsKey(zone) ? IisSettings[zone] : IisSettings[SPUrlZone.Default];
        }

        /// <summary>
        /// Stores the web.config modifications in the farm file.
        /// </summary>
        public void Update()
        {
            foreach (XmlNode m in _element.SelectNodes("Modification"))
                _element.RemoveChild(m);
            foreach (var m in _modifications)
            {
                var e = _farm.Document.CreateElement("Modification");
                e.SetAttribute("Owner", m.Owner);
                e.SetAttribute("Name", m.Name);
                e.SetAttribute("Path", m.Path);
                e.SetAttribute("Value", m.Value);
                e.SetAttribute("Sequence", m.Sequence.ToString());
                _element.AppendChild(e);
            }
            _farm.Document.Save(_farm.FilePath);
        }

        /// <summary>
        /// Writes the stored modifications into the web.config of each zone folder and takes out removed ones.
        /// </summary>
        internal void ApplyWebConfigModifications()
        {
            foreach (var settings in IisSettings.Values)
            {
                string file = Path.Combine(settings.Path.FullName, "web.config");
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (var m in _modifications.Removed)
                {
                    var node = doc.SelectSingleNode(m.Path)?.SelectSingleNode(m.Name);
                    node?.ParentNode.RemoveChild(node);
                }
                // The Type of a modification is never read here: each one is added as a child
                // fragment unless a node already matches Name, so EnsureAttribute does not set an
                // attribute as it does in SharePoint.
                foreach (var m in _modifications.OrderBy(m => m.Sequence))
                {
                    var parent = doc.SelectSingleNode(m.Path);
                    if (parent == null)
                        throw new InvalidOperationException("Web.config node not found: " + m.Path);
                    if (parent.SelectSingleNode(m.Name) != null)
                        continue;
                    var fragment = doc.CreateDocumentFragment();
                    fragment.InnerXml = m.Value;
                    parent.AppendChild(fragment);
                }
                doc.Save(file);
            }
            _modifications.Removed.Clear();
        }

        private class ModificationCollection : Collection<SPWebConfigModification>
        {
            public readonly List<SPWebConfigModification> Removed = new List<SPWebConfigModification>();

            protected override void RemoveItem(int index)
            {
                Removed.Add(this[index]);
                base.RemoveItem(index);
            }
        }
    }

    public class SPWebService
    {
        private readonly bool _administration;

        private SPWebService(bool administration)
        {
            _administration = administration;
        }

        public static SPWebService AdministrationService
        {
            get { return new SPWebService(true); }
        }

        public static SPWebService ContentService
        {
            get { return new SPWebService(false); }
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return SPFarm.Local.WebApplications.Where(a => a.IsAdministrationWebApplication == _administration); }
        }

        public void ApplyWebConfigModifications()
        {
            foreach (var app in WebApplications)
                app.ApplyWebConfigModifications();
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public string Owner { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Value { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
    }

    /// <summary>
    /// The numbers differ from SharePoint's, where Unexpected, Monitorable, High, Medium and
    /// Verbose are 10, 15, 20, 50 and 100, so casts to or from int give other values here.
    /// </summary>
    public enum TraceSeverity
    {
        None,
        Unexpected,
        Monitorable,
        High,
        Medium,
        Verbose
    }

    public enum EventSeverity
    {
        None,
        ErrorCritical,
        Error,
        Warning,
        Information,
        Verbose
    }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// Both severities are dropped here, while SharePoint's category keeps them as its default
        /// trace and event severity.
        /// </summary>
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = categories.ToDictionary(c => c.Name);
        }

        public string Name { get; private set; }
        public Dictionary<string, SPDiagnosticsCategory> Categories { get; private set; }
    }

    /// <summary>
    /// Traces go to the file that the SP_LOG setting names, else to standard error.
    /// </summary>
    public abstract class SPDiagnosticsServiceBase
    {
        /// <summary>
        /// The name and the farm are ignored in this stub.
        /// </summary>
        protected SPDiagnosticsServiceBase(string name, SPFarm farm)
        {
        }

        protected virtual IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            return Enumerable.Empty<SPDiagnosticsArea>();
        }

        public Dictionary<string, SPDiagnosticsArea> Areas
        {
            get { return ProvideAreas().ToDictionary(a => a.Name); }
        }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            // The data values are appended after output, separated by spaces, whereas SharePoint's
            // WriteTrace fills them into the placeholders of output as a format string.
            string line = string.Format("{0:s} {1} {2}: {3} {4}", DateTime.Now, severity, category.Name, output, string.Join(" ", data));
            if (StandInSettings.LogFile == null)
                Console.Error.WriteLine(line);
            else
                lock (typeof(SPDiagnosticsServiceBase))
                    File.AppendAllText(StandInSettings.LogFile, line + Environment.NewLine);
        }
    }

    public sealed class SPDiagnosticsService : SPDiagnosticsServiceBase
    {
        private SPDiagnosticsService() : base("SharePoint", null)
        {
        }

        public static SPDiagnosticsService Local
        {
            get { return new SPDiagnosticsService(); }
        }
    }
}
