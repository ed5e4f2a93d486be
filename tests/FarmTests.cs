/*
 * Tests that run ConfigureMembershipProvider.Configure and the two feature receivers against a
 * farm copied into a temp folder, then check the resulting web.config files with XPath. The
 * constructor sets RUN_DIR to that folder and copies the farm. Settings, WebConfig and Count then
 * read back from the same folder that the code under test writes to. All tests share this folder
 * and the process environment, so the assembly attribute below makes them run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using FBA;
using JalviTor.WFDashboard.Features.WFDashboardActivation;
using JalviTor.WFMonitor.Features.WFMonitorActivation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FarmTests
    {
        /// <summary>
        /// Fixed folder under the system temp path, shared by every test. RUN_DIR and all file
        /// checks point here.
        /// </summary>
        private static readonly string Farm = Path.Combine(Path.GetTempPath(), "jalvitor-farm");
        private static string Settings
        {
            // Read again on every access, so each call gets the settings.xml of the current copy.
            get { return File.ReadAllText(Path.Combine(Farm, "settings.xml")); }
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so every test sets RUN_DIR and calls
        /// CopyFarm again before its body runs.
        /// </summary>
        public FarmTests()
        {
            Environment.SetEnvironmentVariable("RUN_DIR", Farm);
            Host.Program.CopyFarm(true);
        }

        private static XmlDocument WebConfig(string folder)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(Farm, folder, "web.config"));
            return doc;
        }

        private static int Count(string folder, string xpath)
        {
            // Reloads the file on each call, so it sees the latest write. Returns 0 when nothing
            // matches.
            return WebConfig(folder).SelectNodes(xpath).Count;
        }

        [Fact]
        public void Configure_WritesTheSettingsIntoTheThreeFilesAndBacksThemUp()
        {
            // The zone is "Default" with this casing. The test below expects "default" to throw
            // ArgumentException.
            ConfigureMembershipProvider.Configure("http://intranet/", "Default", Settings);

            foreach (var folder in new[] { "centraladmin", "sts", "intranet" })
            {
                Assert.Equal(1, Count(folder, "/configuration/system.web/membership/providers/add[@name='FBAMembershipProvider']"));
                Assert.Equal(1, Count(folder, "/configuration/system.web/roleManager/providers/add[@name='FBARoleProvider']"));
                Assert.Equal(1, Count(folder, "/configuration/connectionStrings/add[@name='FBAConnection']"));
                // After one Configure call, each folder holds exactly one file matching the backup
                // name pattern.
                Assert.Single(Directory.GetFiles(Path.Combine(Farm, folder), "web_*_ConfigManager.config"));
            }
            // People picker wildcards are expected only in Central Administration: two entries
            // there and none in the token service file.
            Assert.Equal(2, Count("centraladmin", "/configuration/SharePoint/PeoplePickerWildcards/add"));
            Assert.Equal(0, Count("sts", "//PeoplePickerWildcards"));

            // A second run must still leave a single provider entry, so configuring again does not
            // duplicate it.
            ConfigureMembershipProvider.Configure("http://intranet/", "Default", Settings);
            Assert.Equal(1, Count("intranet", "//membership/providers/add"));
        }

        [Fact]
        public void Configure_WithoutTheTokenServiceSite_SkipsItsFile()
        {
            // Points IIS_CONFIG at a file that does not exist. The sts file must then stay
            // untouched while the intranet file is still configured.
            Environment.SetEnvironmentVariable("IIS_CONFIG", Path.Combine(Farm, "missing.config"));
            ConfigureMembershipProvider.Configure("http://intranet/", "Default", Settings);

            Assert.Equal(0, Count("sts", "//membership"));
            Assert.Equal(1, Count("intranet", "//membership/providers/add"));
        }

        [Fact]
        public void Configure_WithAnUnknownZone_ThrowsBeforeAnyFileChanges()
        {
            // Snapshot taken so the file can be compared character for character after the throw.
            string before = File.ReadAllText(Path.Combine(Farm, "centraladmin", "web.config"));

            Assert.Throws<ArgumentException>(() => ConfigureMembershipProvider.Configure("http://intranet/", "default", Settings));
            Assert.Equal(before, File.ReadAllText(Path.Combine(Farm, "centraladmin", "web.config")));
        }

        [Fact]
        public void Configure_ReportsTheFileThatFails()
        {
            // Replaces the intranet file with a document whose root is not <configuration>. The
            // error message must name that folder and the missing node.
            File.WriteAllText(Path.Combine(Farm, "intranet", "web.config"), "<settings />");
            var ex = Assert.Throws<Exception>(() => ConfigureMembershipProvider.Configure("http://intranet/", "Default", Settings));
            Assert.StartsWith("Error updating WebApp configuration file: " + Path.Combine(Farm, "intranet"), ex.Message);
            Assert.Contains("<configuration> node not found", ex.Message);

            // Unclosed XML as settings. The reported failure must name the CentralAdmin file.
            ex = Assert.Throws<Exception>(() => ConfigureMembershipProvider.Configure("http://intranet/", "Default", "<Config>"));
            Assert.StartsWith("Error updating CentralAdmin configuration file", ex.Message);
        }

        /// <summary>
        /// Builds the smallest properties object a receiver needs: a feature whose Parent is the
        /// given object. Then calls the activated or deactivating hook.
        /// </summary>
        private static void Run(SPFeatureReceiver receiver, bool activate, object parent)
        {
            var properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = parent } };
            if (activate)
                receiver.FeatureActivated(properties);
            else
                receiver.FeatureDeactivating(properties);
        }

        [Theory]
        [InlineData(typeof(WFDashboardActivationEventReceiver), "//handlers/add | //httpHandlers/add")]
        [InlineData(typeof(WFMonitorActivationEventReceiver), "//authorizedAssemblies/add")]
        public void Feature_AddsItsEntriesOnceAndRemovesThem(Type receiverType, string entries)
        {
            var receiver = (SPFeatureReceiver)Activator.CreateInstance(receiverType);
            var webApp = SPWebApplication.Lookup(new Uri("http://intranet/"));

            // Activating twice must still leave exactly three matching entries, so a second
            // activation adds no duplicates.
            Run(receiver, true, webApp);
            Run(receiver, true, webApp);
            Assert.Equal(3, Count("intranet", entries));

            // One deactivation must remove every entry the XPath matches.
            Run(receiver, false, webApp);
            Assert.Equal(0, Count("intranet", entries));
        }

        [Fact]
        public void Feature_OnAnotherParent_ChangesNothing()
        {
            string before = File.ReadAllText(Path.Combine(Farm, "intranet", "web.config"));
            // The parent is a plain object rather than a web application, so the receivers must
            // leave web.config exactly as it was.
            Run(new WFDashboardActivationEventReceiver(), true, new object());
            Run(new WFMonitorActivationEventReceiver(), true, new object());
            Assert.Equal(before, File.ReadAllText(Path.Combine(Farm, "intranet", "web.config")));
        }
    }
}
