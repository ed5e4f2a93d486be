using System;
using System.Linq;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Web.Administration;


namespace FBA
{
    public enum ConfigType
    {
        CentralAdmin,
        Sts,
        WebApp
    }

    public class ConfigureMembershipProvider
    {
        /// <summary>
        /// Updates the site configuration with the correct settings
        /// </summary>
        /// <param name="webApplicationUrl">Web application URL</param>
        /// <param name="zone">SPUrlZone type as string (Default, Internet, Intranet, Extranet, Custom)</param>
        /// <param name="settingsXml">FBAUserManager created XML ((External|Default)SiteSettings.XML)</param>
        public static void Configure(string webApplicationUrl, string zone, string settingsXml)
        {
            Configure(SPWebApplication.Lookup(new Uri(webApplicationUrl)), zone, settingsXml);
        }

        /// <summary>
        /// Updates the site configuration with the correct settings
        /// </summary>
        /// <param name="webApplication">Web application</param>
        /// <param name="zone">SPUrlZone type as string (Default, Internet, Intranet, Extranet, Custom)</param>
        /// <param name="settingsXml">FBAUserManager created XML ((External|Default)SiteSettings.XML)</param>
        public static void Configure(SPWebApplication webApplication, string zone, string settingsXml)
        {
            // Parsing is case-sensitive, and a name that is not an SPUrlZone member throws before
            // any file is touched.
            SPUrlZone urlZone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), zone);
            var settings = webApplication.IisSettings[urlZone];
            string iisPath = settings.Path + "\\web.config";

            string configCentralAdmin = GetConfigCentralAdmin();

            string configSts = GetConfigSts();

            // Update config files
            UpdateConfig(configCentralAdmin, settingsXml, ConfigType.CentralAdmin);
            UpdateConfig(configSts, settingsXml, ConfigType.Sts);
            UpdateConfig(iisPath, settingsXml, ConfigType.WebApp);
        }

        private static void UpdateConfig(string configFilePath, string settingsXml, ConfigType configType)
        {
            // Parsing the settings document before the empty-path check means malformed settings
            // fail even for a config file that cannot be found.
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(settingsXml);

                // A missing admin or token service path comes back as null and that file is
                // skipped without any error, so only the located files are changed.
                if (string.IsNullOrEmpty(configFilePath))
                    return;

                // Get the xml data from the (Default|Extranet|External)SiteSettings.XML file
                XmlNode sourcePeopleNode = xml.SelectSingleNode("/Config/PeoplePicker/add");
                XmlNode targetConnectionNode = xml.SelectSingleNode("/Config/SqlConnection/add");
                XmlNode targetMembershipNode = xml.SelectSingleNode("/Config/Membership/add");
                XmlNode targetRoleNode = xml.SelectSingleNode("/Config/Role/add");

                // Get access to the (_app_|sts_)web.config file that we're going to update
                XmlDocument targetWebConfig = GetWebConfig(configFilePath);
                XmlNode targetWebConfigRootNode = targetWebConfig.SelectSingleNode("/configuration");

                
                // Checked before any nodes are ensured, since every section is created beneath
                // this root.
                if (targetWebConfigRootNode == null)
                    throw new Exception("Invalid web.config. <configuration> node not found.");

                // Make sure the peoplepicker and connectionstring nodes exist first
                // Why? Because #1 it should, since we add it, and #2 this fixes
                // web.configs that were messed up previously by this tool (in which
                // case it might have taken, say, the root provider's old connectionstring 
                // and place it in its own vacuum because it didn't exist before). These
                // web.configs will be fixed to correct the tool's mess

                // Exclude sts, since it doesn't have people picker config
                if (configType != ConfigType.Sts)
                    EnsureFbaNodesExist(targetWebConfig, targetWebConfigRootNode, "SharePoint/PeoplePickerWildcards");

                EnsureFbaNodesExist(targetWebConfig, targetWebConfigRootNode, "system.web/membership/providers");
                EnsureFbaNodesExist(targetWebConfig, targetWebConfigRootNode, "system.web/roleManager/providers");

                // connectionStrings is created only when the settings supply a connection entry,
                // so files are not given an empty section otherwise.
                if(targetConnectionNode != null)
                    EnsureFbaNodesExist(targetWebConfig, targetWebConfigRootNode, "connectionStrings");

                // Update the <add> elements
                // Exclude sts, since it doesn't have people picker config
                if (configType != ConfigType.Sts)
                    UpdateNode(targetWebConfig, sourcePeopleNode, "/configuration/SharePoint/PeoplePickerWildcards", "key");

                UpdateNode(targetWebConfig, targetMembershipNode, "/configuration/system.web/membership/providers", "name");
                UpdateNode(targetWebConfig, targetRoleNode,       "/configuration/system.web/roleManager/providers", "name");
                UpdateNode(targetWebConfig, targetConnectionNode, "/configuration/connectionStrings", "name");
                
                // Save our changes to disk
                targetWebConfig.Save(configFilePath);
            }
            catch (Exception ex)
            {
                // The inner exception is kept so the original stack is not lost; the message names
                // which of the three files failed.
                throw new Exception(String.Format("Error updating {0} configuration file: {1} \r\n {2}", 
                    configType, configFilePath, ex.Message), ex);
            }
        }

        private static void EnsureFbaNodesExist(XmlDocument doc, XmlNode rootNode, string xPath)
        {
            XmlNode lastTargetNode = rootNode;
            string[] sectionNames = xPath.Split('/');
            
            foreach (string sectionName in sectionNames)
                lastTargetNode = EnsureNodeExists(doc, lastTargetNode, sectionName);
        }

        private static XmlNode EnsureNodeExists(XmlDocument doc, XmlNode parentNode, string nodeName)
        {
            // nodeName is used as an XPath, so it must be a plain element name; names containing
            // dots such as system.web still match as element names.
            XmlNode targetChildNode = parentNode.SelectSingleNode(nodeName);

            if (targetChildNode == null)
            {
                targetChildNode = doc.CreateElement(nodeName);
                parentNode.AppendChild(targetChildNode);
            }

            return targetChildNode;
        }

        private static XmlDocument GetWebConfig(string configFilePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);
            // Backup of the original config
            doc.Save(configFilePath.ToLower().Replace("web.config",
                "web_" + DateTime.Now.ToString("yyyy-MM-dd-hh-mm") +
                "_ConfigManager.config"));

            return doc;
        }

        private static void UpdateNode(XmlDocument webConfig, XmlNode targetValue, string parentXPath, string attributeName)
        {
            if (targetValue == null || targetValue.Attributes == null)
                return;

            // Get the <xml> .. name="AspNetSqlRoleProvider" ... /> 
            // node so that we know which one to replace/update
            string attributeValue = targetValue.Attributes[attributeName].Value;

            // Get the parent node of all FBA settings. I.e.:
            // /configuration/system.web/membership/providers
            XmlNode configurationNode = webConfig.SelectSingleNode(parentXPath);

            // If not found
            if(configurationNode == null)
                throw new Exception(string.Format("Node {0} not found in config file", parentXPath));

            // Find the specific FBA setting
            // i.e., /configuration/system.web/membership/providers/add, name=[specified]
            XmlNode existingTargetValue = configurationNode.SelectSingleNode(
                                          "add[@" + attributeName + " = \"" + attributeValue + "\"]");
            
            // If not found, add it
            if (existingTargetValue == null)
            {
                // ImportNode copies the element into the config document's ownership; a node from
                // the settings document cannot be appended directly.
                configurationNode.AppendChild(webConfig.ImportNode(targetValue, true));
            }
            else // Replace it
            {
                configurationNode.ReplaceChild(webConfig.ImportNode(targetValue, true),
                    existingTargetValue);
            }
        }

        /// <summary>
        /// Retrieves the STS web config path
        /// </summary>
        /// <returns>str path</returns>
        private static string GetConfigSts()
        {
            string configToModifyPath = null;
            using (ServerManager manager = new ServerManager())
            {
                Site site = manager.Sites["SharePoint Web Services"];
                if (site != null)
                {
                    // First throws when no application has this path, so the null check below never
                    // sees a missing application; it surfaces as an exception instead.
                    var application = (from Application app in site.Applications where app.Path == "/SecurityTokenServiceApplication" select app).First();
                    if (application != null)
                    {
                        // Only the first virtual directory's physical path is used.
                        configToModifyPath = application.VirtualDirectories[0].PhysicalPath + "\\web.config";
                    }
                }
            }

            return configToModifyPath;
        }

        /// <summary>
        /// Retrieves the Central Administration web config path
        /// </summary>
        /// <returns>str path</returns>
        private static string GetConfigCentralAdmin()
        {
            // The first web application of the administration service is taken as the admin site,
            // and its Default zone settings (with fallback) give the folder.
            var settings = SPWebService.AdministrationService.WebApplications.First().GetIisSettingsWithFallback(SPUrlZone.Default);
            string configToModifyPath = null;
            if (settings.Path.Exists)
            {
                configToModifyPath = settings.Path + "\\web.config";
            }

            return configToModifyPath;
        }
    }
}
