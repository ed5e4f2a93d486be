// The example host. SharePoint and IIS can't be had here, so it does their part for the sample farm: it copies
// the farm (sample/) to RUN_DIR, lays out the web application's folder as SharePoint deploys the solution
// (bin/, the layouts pages and icons), starts the SQL Server stand-in, activates both features and serves the
// site on http://127.0.0.1:PORT/ through ASP.NET's ApplicationHost and an HttpListener.
// Commands: start (the default), fba URL ZONE SETTINGS_FILE, activate, deactivate.
using System;
using System.IO;
using System.Linq;
using System.Net;
using FBA;
using JalviTor.WFDashboard.Features.WFDashboardActivation;
using JalviTor.WFMonitor.Features.WFMonitorActivation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// The folder above the one the executable runs from; sample/ and src/ are looked up under
        /// it.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

        public static string RunDir
        {
            // Read on each use, so it follows RUN_DIR; when RUN_DIR is unset, it is a jalvitor
            // folder under the temp path.
            get { return Environment.GetEnvironmentVariable("RUN_DIR") ?? Path.Combine(Path.GetTempPath(), "jalvitor"); }
        }

        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "start";
            // start always begins from a fresh copy of sample/. The other commands work on the
            // copy already in RUN_DIR and make one only if it is missing; their changes are lost
            // at the next start.
            CopyFarm(command == "start" || !Directory.Exists(RunDir));
            switch (command)
            {
                case "start":
                    // PORT defaults to 8080; a value that is not a number makes int.Parse throw.
                    int port = int.Parse(Environment.GetEnvironmentVariable("PORT") ?? "8080");
                    Start(port);
                    Console.WriteLine("Serving the sample farm's web application on http://127.0.0.1:{0}/", port);
                    Console.WriteLine("  http://127.0.0.1:{0}/_layouts/JalviTor/WFDashboard/Stats.aspx", port);
                    Console.WriteLine("  http://127.0.0.1:{0}/_layouts/15/JalviTor.WFMonitor/WFStats.aspx", port);
                    // The listener loop runs on a background thread, so the main thread must stay
                    // alive or the process would end.
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    return 0;
                case "fba":
                    // Needs three more arguments; with fewer, indexing args throws.
                    ConfigureMembershipProvider.Configure(args[1], args[2], File.ReadAllText(args[3]));
                    Console.WriteLine("Configured {0} zone {1}: the web.config files under {2} are changed.", args[1], args[2], RunDir);
                    return 0;
                case "activate":
                case "deactivate":
                    Features(command == "activate");
                    Console.WriteLine("Features {0}d: {1}", command, Path.Combine(SiteDir, "web.config"));
                    return 0;
            }
            Console.Error.WriteLine("Commands: start | fba URL ZONE SETTINGS_FILE | activate | deactivate");
            return 2;
        }

        private static string SiteDir
        {
            // The Default zone folder of the first content web application in the farm file, so
            // CopyFarm must already have set SP_FARM.
            get { return ContentApp.IisSettings[SPUrlZone.Default].Path.FullName; }
        }

        private static SPWebApplication ContentApp
        {
            // First throws when the farm file has no web application outside central
            // administration.
            get { return SPWebService.ContentService.WebApplications.First(); }
        }

        /// <summary>
        /// Points the SharePoint and IIS stand-ins at RUN_DIR, copying the sample farm there when asked.
        /// </summary>
        public static void CopyFarm(bool fresh)
        {
            if (fresh)
            {
                // Deleting first keeps files from an earlier run out of the new copy.
                if (Directory.Exists(RunDir))
                    Directory.Delete(RunDir, true);
                Copy(Path.Combine(Root, "sample"), RunDir, "*");
            }
            // Set in the process environment even when nothing is copied, so every command reads
            // the files in RUN_DIR.
            Environment.SetEnvironmentVariable("SP_FARM", Path.Combine(RunDir, "farm.xml"));
            Environment.SetEnvironmentVariable("IIS_CONFIG", Path.Combine(RunDir, "applicationHost.config"));
        }

        /// <summary>
        /// Lays out the site, starts the content database and the features, and serves the site.
        /// </summary>
        public static void Start(int port)
        {
            string site = SiteDir;
            // ASP.NET's application domain loads assemblies from the site's bin folder, so the
            // host itself (which holds AspNetHost) and the project's assemblies are copied there.
            Copy(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(site, "bin"), "*.dll");
            Copy(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(site, "bin"), "Host.exe");
            Copy(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(site, "_layouts/15"), "sp.js");
            Copy(Path.Combine(Root, "src/JalviTor/WFDashboard"), Path.Combine(site, "_layouts/JalviTor/WFDashboard"), "*.aspx");
            Copy(Path.Combine(Root, "src/JalviTor/WFDashboard/Icons"), Path.Combine(site, "_layouts/JalviTor/WFDashboard/Icons"), "*.png");
            Copy(Path.Combine(Root, "src/JalviTor/WFMonitor"), Path.Combine(site, "_layouts/15/JalviTor.WFMonitor"), "*.aspx");
            Copy(Path.Combine(Root, "src/JalviTor/WFMonitor/Images"), Path.Combine(site, "_layouts/15/images/JalviTor.WFMonitor"), "*.png");
            // The content database is started before the features are activated and before any
            // request is served.
            SqlServer.SqlServerStandIn.Start(Microsoft.SharePoint.Utilities.StandInSettings.SqlPort, Path.Combine(RunDir, "content.db"));
            Features(true);

            // Returns a proxy to an AspNetHost created in a new ASP.NET application domain whose
            // root "/" is the site folder.
            var aspNet = (AspNetHost)System.Web.Hosting.ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", site);
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new System.Threading.Thread(() =>
            {
                // GetContext blocks until a request arrives; each request is served on the thread
                // pool, so several can run in AspNetHost at once.
                while (true)
                {
                    var context = listener.GetContext();
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(aspNet, context));
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(AspNetHost aspNet, HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                // Flattened to name, value pairs, the layout that WorkerRequest's constructor
                // reads; a header sent more than once comes through as one comma-joined value.
                var headers = request.Headers.AllKeys.SelectMany(k => new[] { k, request.Headers[k] }).ToArray();
                // The query is passed without its question mark: "?a=1&b=2" becomes "a=1&b=2".
                var result = aspNet.Process(request.HttpMethod, request.Url.AbsolutePath, request.Url.Query.TrimStart('?'), headers, body.ToArray());
                response.StatusCode = (int)result[0];
                var responseHeaders = (string[])result[1];
                for (int i = 0; i < responseHeaders.Length; i += 2)
                {
                    // These two are left out because ContentLength64, set below from the buffered
                    // body, gives the listener the length itself.
                    if (responseHeaders[i] != "Content-Length" && responseHeaders[i] != "Transfer-Encoding")
                        response.Headers.Add(responseHeaders[i], responseHeaders[i + 1]);
                }
                var bytes = (byte[])result[2];
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                // Any failure, whether in ASP.NET or while copying the result, is logged and
                // answered with 500.
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            response.Close();
        }

        /// <summary>
        /// Activates or deactivates both features on the sample web application, as a farm administrator would.
        /// </summary>
        public static void Features(bool activate)
        {
            // Both receivers get the same properties, whose feature's parent is the first content
            // web application.
            var properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = ContentApp } };
            foreach (SPFeatureReceiver receiver in new SPFeatureReceiver[] { new WFDashboardActivationEventReceiver(), new WFMonitorActivationEventReceiver() })
            {
                if (activate)
                    receiver.FeatureActivated(properties);
                else
                    receiver.FeatureDeactivating(properties);
            }
        }

        private static void Copy(string from, string to, string pattern)
        {
            foreach (string file in Directory.GetFiles(from, pattern, SearchOption.AllDirectories))
            {
                // Keeps each file's path below the source folder: with from "/r/src",
                // "/r/src/Icons/a.png" goes to to/Icons/a.png, and existing files are overwritten.
                string target = Path.Combine(to, file.Substring(from.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
