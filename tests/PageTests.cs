/*
 * Starts the example host once, on a free loopback port, with its own run folder, SQL port and log
 * file. It then drives the two statistics pages over HTTP as a browser would. Postbacks are
 * replayed by scraping the page's hidden fields and adding the caller's fields. Assertions look at
 * HTML fragments, export headers, the grid-settings cookie and the log file. The last two tests
 * call SPProxy directly, inside a hand-built HttpContext, and then inspect the dashboard data or
 * the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web;
using JalviTor.WFDashboard;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The pages, served by the example host as a browser reaches them.
    /// </summary>
    public class PageTests
    {
        private const string Stats = "/_layouts/JalviTor/WFDashboard/Stats.aspx";
        private const string WFStats = "/_layouts/15/JalviTor.WFMonitor/WFStats.aspx";
        /// <summary>
        /// Passed to the host through SP_LOG. Tests delete it first and read it afterwards to see
        /// only the entries their own request wrote.
        /// </summary>
        private static readonly string Log = Path.Combine(Path.GetTempPath(), "jalvitor-tests.log");
        /// <summary>
        /// UseCookies is false so the shared client keeps no cookies between tests. A cookie is
        /// sent only when a test passes one to Send.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false });
        private static readonly string Site;

        /// <summary>
        /// Runs once, before the first test uses the class. The environment variables are set
        /// before CopyFarm and Start are called.
        /// </summary>
        static PageTests()
        {
            Environment.SetEnvironmentVariable("RUN_DIR", Path.Combine(Path.GetTempPath(), "jalvitor-site"));
            Environment.SetEnvironmentVariable("SQL_PORT", FreePort().ToString());
            Environment.SetEnvironmentVariable("SP_LOG", Log);
            Host.Program.CopyFarm(true);
            int port = FreePort();
            Host.Program.Start(port);
            Site = "http://127.0.0.1:" + port;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port. The number is read, then the
            // listener is released so the host or SQL can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static HttpResponseMessage Send(string path, string cookie = null, IEnumerable<KeyValuePair<string, string>> form = null)
        {
            // GET when no form is given, POST with a url-encoded body otherwise. The call blocks
            // on .Result.
            var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, Site + path);
            if (cookie != null)
                request.Headers.Add("Cookie", cookie);
            if (form != null)
                request.Content = new FormUrlEncodedContent(form);
            return Client.SendAsync(request).Result;
        }

        private static string Get(string path, string cookie = null)
        {
            var response = Send(path, cookie);
            // Fails the test on any status other than 200 before returning the body.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Posts the page back as its form would, with its hidden fields and the given ones.
        /// </summary>
        private static HttpResponseMessage PostBack(string path, string page, string cookie, params string[] fields)
        {
            // Collects the hidden inputs whose name starts with two underscores, such as
            // __VIEWSTATE, and HTML-decodes their values so they are posted back as the page sent
            // them.
            var form = Regex.Matches(page, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
                .Cast<Match>().Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, HttpUtility.HtmlDecode(m.Groups[2].Value))).ToList();
            // Drops scraped fields that the caller supplies, so names like __EVENTTARGET are sent
            // once, with the caller's value.
            form.RemoveAll(f => fields.Contains(f.Key));
            // fields alternate name, value. An odd count throws IndexOutOfRangeException on the
            // last name.
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return Send(path, cookie, form);
        }

        private static string Html(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Row(string page, string workflowId)
        {
            // Finds the grid row by its value attribute, which starts with the workflow id and a
            // '|', up to the nearest </tr>. Returns an empty string when the id is absent.
            return Regex.Match(page, "value=\"" + workflowId + "\\|.*?</tr>").Value;
        }

        private static string Key(string workflow, string web)
        {
            // Key("1", "1") gives
            // f1000000-0000-4000-8000-000000000001|e1000000-0000-4000-8000-000000000001. Only
            // single-digit arguments produce well-formed ids.
            return "f1000000-0000-4000-8000-00000000000" + workflow + "|e1000000-0000-4000-8000-00000000000" + web;
        }

        private static int Count(string page, string text)
        {
            // The text is escaped, so it is counted as a literal.
            return Regex.Matches(page, Regex.Escape(text)).Count;
        }

        [Fact]
        public void Stats_ListsTheWorkflowsWithStateDurationAndName()
        {
            string page = Get(Stats);

            // The dashboard formats the duration as "1m 10s " with a trailing space. WFStats,
            // tested below, formats it as "1m10s".
            Assert.Contains("<td>Running, HasNewEvents</td><td>1m 10s </td>", Row(page, "f1000000-0000-4000-8000-000000000003"));
            Assert.Contains("<td>Task Review</td><td>64</td>", page);
            Assert.DoesNotContain("escalated", page);
            Assert.Contains("Nightly Cleanup", page);
        }

        [Theory]
        [InlineData("Excel", "application/vnd.ms-excel")]
        [InlineData("Word", "application/msword")]
        [InlineData("Pdf", "application/pdf")]
        [InlineData("Csv", "text/csv")]
        public void Stats_ExportsTheRows(string format, string contentType)
        {
            var response = PostBack(Stats, Get(Stats), null, "__EVENTTARGET", "JalvitorCommand-Export", "__EVENTARGUMENT", format);

            Assert.Equal(contentType, response.Content.Headers.ContentType.MediaType);
            Assert.Contains("attachment", response.Content.Headers.GetValues("Content-Disposition").First());
            Assert.Contains("Nightly Cleanup", Html(response));
        }

        [Fact]
        public void Stats_CancelsAndRestartsTheSelectedRows()
        {
            string page = Get(Stats);
            // Selects a row by sending its workflow|web key in RadGrid1$sel together with the
            // Operate command.
            page = Html(PostBack(Stats, page, null, "__EVENTTARGET", "JalvitorCommand-Operate", "__EVENTARGUMENT", "Cancel", "RadGrid1$sel", Key("1", "1")));
            Assert.Contains("<td>Cancelled</td>", Row(page, "f1000000-0000-4000-8000-000000000001"));
            int documentApprovals = Count(page, "Document Approval");

            page = Html(PostBack(Stats, page, null, "__EVENTTARGET", "JalvitorCommand-Operate", "__EVENTARGUMENT", "Restart", "RadGrid1$sel", Key("1", "1")));
            // A restart adds one more Document Approval row, so the count grows by exactly one.
            Assert.Equal(documentApprovals + 1, Count(page, "Document Approval"));
            // Looks only at the text after the last "<td>1</td>" cell.
            Assert.Contains("<td>1</td><td>Document Approval</td><td>2</td>", page.Substring(page.LastIndexOf("<td>1</td>", StringComparison.Ordinal)));
        }

        [Fact]
        public void Stats_KeepsTheSortInTheGridSettingsCookie()
        {
            // True when Document Approval appears before Task Review in the HTML.
            Func<string, bool> sortedByName = html => html.IndexOf("Document Approval", StringComparison.Ordinal) < html.IndexOf("Task Review", StringComparison.Ordinal);
            var response = PostBack(Stats, Get(Stats), null, "__EVENTTARGET", "RadGrid1", "__EVENTARGUMENT", "Sort:WorkflowName");
            Assert.True(sortedByName(Html(response)));
            // Keeps only name=value from the GridSettings Set-Cookie header and drops its
            // attributes. Single fails if there is not exactly one.
            string cookie = response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("GridSettings=")).Split(';')[0];

            // A fresh GET with only the cookie must still show the sorted order, proving the sort
            // is read back from it.
            string page = Get(Stats, cookie);
            Assert.True(sortedByName(page));

            // The View Clear command must bring back the order before sorting.
            response = PostBack(Stats, page, cookie, "__EVENTTARGET", "JalvitorCommand-View", "__EVENTARGUMENT", "Clear");
            Assert.False(sortedByName(Html(response)));
        }

        [Fact]
        public void Stats_LogsAnUnreadableCookieAndListsTheRows()
        {
            File.Delete(Log);

            // A GridSettings value the page cannot read must still render the rows and log an
            // entry mentioning Workflow Dashboard.
            Assert.Contains("Nightly Cleanup", Get(Stats, "GridSettings=bm90IGEgY29va2ll"));
            Assert.Contains("Workflow Dashboard", File.ReadAllText(Log));
        }

        [Fact]
        public void WFStats_ListsTheWorkflowsWithStateDurationAndFailureMessage()
        {
            string page = Get(WFStats);

            Assert.Contains("<td>Running, HasNewEvents</td><td>1m10s</td>", Row(page, "f1000000-0000-4000-8000-000000000003"));
            Assert.Contains("<td>Task Review</td><td>64</td>", page);
            Assert.DoesNotContain("None", page);
            Assert.DoesNotContain("escalated", page);
        }

        [Fact]
        public void WFStats_ExportsTheRowsAsCsv()
        {
            // WFStats exports through the query string rather than through a postback.
            var response = Send(WFStats + "?ExportTo=Export&Datafile=Csv");

            Assert.Equal("text/csv", response.Content.Headers.ContentType.MediaType);
            Assert.Contains(",Task Review,64,", Html(response));
        }

        [Fact]
        public void WFStats_StopsAndResumesTheSelectedRows()
        {
            string page = Get(WFStats);
            // Stop without a RadGrid1$sel field must leave the number of running rows unchanged.
            string unchanged = Html(PostBack(WFStats, page, null, "OperateTo", "Operate", "Datafile", "Stop"));
            Assert.Equal(Regex.Matches(page, "<td>Running").Count, Regex.Matches(unchanged, "<td>Running").Count);

            page = Html(PostBack(WFStats, page, null, "OperateTo", "Operate", "Datafile", "Stop", "RadGrid1$sel", Key("2", "1")));
            Assert.Contains("<td>Cancelled</td>", Row(page, "f1000000-0000-4000-8000-000000000002"));
            int running = Count(page, "<td>Running</td>");

            page = Html(PostBack(WFStats, page, null, "OperateTo", "Operate", "Datafile", "Resume", "RadGrid1$sel", Key("2", "1")));
            // Resuming the stopped workflow must add back exactly one Running row.
            Assert.Equal(running + 1, Count(page, "<td>Running</td>"));
        }

        [Fact]
        public void RestartWf_OfASiteWorkflow_StartsItOnTheWebAgain()
        {
            // SPProxy is called outside any request, so HttpContext.Current is set to a context
            // for the site URL whose response writes nowhere.
            HttpContext.Current = new HttpContext(new HttpRequest("", Site + "/", ""), new HttpResponse(TextWriter.Null));
            SPProxy.RestartWf(new Guid("e1000000-0000-4000-8000-000000000001"), new Guid("f1000000-0000-4000-8000-000000000006"));

            var rows = WFDashboard.Instance.GetAllData().Select("WorkflowName = 'Nightly Cleanup'");
            Assert.Equal(new[] { 8, 2 }, rows.Select(r => (int)r["InternalState"]));
            Assert.True(rows.All(r => r["ListId"] is DBNull));
        }

        [Fact]
        public void CancelWf_OfAnUnknownWorkflow_IsTraced()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", Site + "/", ""), new HttpResponse(TextWriter.Null));
            File.Delete(Log);
            // A fresh Guid that is not in the data. The log must then contain that Guid followed
            // by "not found".
            Guid unknown = Guid.NewGuid();

            SPProxy.CancelWf(new Guid("e1000000-0000-4000-8000-000000000001"), unknown);
            Assert.Contains(unknown + " not found", File.ReadAllText(Log));
        }
    }
}
