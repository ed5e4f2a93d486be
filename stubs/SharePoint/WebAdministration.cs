// Stand-in for IIS administration (Microsoft.Web.Administration), so that the project's code runs without IIS.
// Only the members the project calls. ServerManager reads sites, applications and virtual directories from the
// applicationHost.config-shaped file that the IIS_CONFIG setting names; physical paths are relative to that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public ServerManager()
        {
            Sites = new SiteCollection();
            string file = Environment.GetEnvironmentVariable("IIS_CONFIG");
            if (file == null || !File.Exists(file))
                return;
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            foreach (var site in XDocument.Load(file).Descendants("site"))
            {
                Sites.Add(new Site
                {
                    Name = (string)site.Attribute("name"),
                    Applications = site.Elements("application").Select(a => new Application
                    {
                        Path = (string)a.Attribute("path"),
                        VirtualDirectories = a.Elements("virtualDirectory").Select(v => new VirtualDirectory
                        {
                            PhysicalPath = Path.Combine(folder, (string)v.Attribute("physicalPath"))
                        }).ToList()
                    }).ToList()
                });
            }
        }

        // The file is read whole in the constructor, so nothing stays open.
        public void Dispose()
        {
        }

        public SiteCollection Sites { get; private set; }
    }

    public class SiteCollection : List<Site>
    {
        public Site this[string name]
        {
            get { return Find(s => s.Name == name); }
        }
    }

    public class Site
    {
        public string Name { get; internal set; }
        public List<Application> Applications { get; internal set; }
    }

    public class Application
    {
        public string Path { get; internal set; }
        public List<VirtualDirectory> VirtualDirectories { get; internal set; }
    }

    public class VirtualDirectory
    {
        public string PhysicalPath { get; internal set; }
    }
}
