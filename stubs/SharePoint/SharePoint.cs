// Stand-in for SharePoint's object model (sites, webs, features, workflows and layouts pages), so that the
// project's code runs without a SharePoint farm. Only the members the project calls. Site collections come
// from the farm file (see Administration.cs); workflows live in the site's content database and are read and
// changed through SqlClient with parameters.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public delegate void CodeToRunElevated();

    public static class SPSecurity
    {
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Runs the delegate under the caller's own identity, whereas SharePoint runs it as the
            // application pool account.
            secureCode();
        }
    }

    public class SPContext
    {
        public SPSite Site { get; private set; }

        /// <summary>
        /// The site collection of the current request: the farm's site whose URL is the longest prefix of the
        /// request's path. Null outside a request.
        /// </summary>
        public static SPContext Current
        {
            get
            {
                var http = HttpContext.Current;
                if (http == null)
                    return null;
                string path = http.Request.Url.AbsolutePath;
                var site = SPFarm.Local.WebApplications.Where(a => !a.IsAdministrationWebApplication)
                    .SelectMany(a => a.Element.SelectNodes("Site").Cast<XmlElement>())
                    .Where(s => path.StartsWith(s.GetAttribute("Url"), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.GetAttribute("Url").Length).FirstOrDefault();
                return site == null ? null : new SPContext { Site = new SPSite(site) };
            }
        }
    }

    public class SPSite
    {
        internal SPSite(XmlElement element)
        {
            ID = new Guid(element.GetAttribute("Id"));
            ContentDatabase = new SPContentDatabase
            {
                DatabaseConnectionString = string.Format(element.GetAttribute("ConnectionString"), StandInSettings.SqlPort)
            };
        }

        public Guid ID { get; private set; }

        public SPContentDatabase ContentDatabase { get; private set; }

        public SPWorkflowManager WorkflowManager
        {
            get { return new SPWorkflowManager(this); }
        }

        public SPWeb OpenWeb(Guid webId)
        {
            return new SPWeb(this, webId);
        }

        internal DataTable Query(string sql, params object[] namesAndValues)
        {
            var table = new DataTable();
            using (var connection = new SqlConnection(ContentDatabase.DatabaseConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    command.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1] ?? DBNull.Value);
                connection.Open();
                new SqlDataAdapter(command).Fill(table);
            }
            return table;
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site, Guid id)
        {
            Site = site;
            ID = id;
        }

        public SPSite Site { get; private set; }

        public Guid ID { get; private set; }

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return new SPWorkflowAssociationCollection(this, null); }
        }

        /// <summary>
        /// Releases nothing, unlike SharePoint's SPWeb, which frees its unmanaged resources on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPList
    {
        internal SPList(SPWeb web, Guid id)
        {
            ParentWeb = web;
            ID = id;
        }

        public SPWeb ParentWeb { get; private set; }

        public Guid ID { get; private set; }

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return new SPWorkflowAssociationCollection(ParentWeb, this); }
        }
    }

    public class SPListItem
    {
        internal SPListItem(SPList list, int id)
        {
            ParentList = list;
            ID = id;
        }

        public SPList ParentList { get; private set; }

        public int ID { get; private set; }
    }

    public class SPFeature
    {
        public object Parent { get; set; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// The stand-in's settings, from the environment: SP_FARM (the farm file), SQL_PORT (the content database's
    /// port on 127.0.0.1) and SP_LOG (the trace log; standard error when unset).
    /// </summary>
    public static class StandInSettings
    {
        public static string FarmFile
        {
            get { return Environment.GetEnvironmentVariable("SP_FARM") ?? "farm.xml"; }
        }

        public static int SqlPort
        {
            get { return int.Parse(Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330"); }
        }

        public static string LogFile
        {
            get { return Environment.GetEnvironmentVariable("SP_LOG"); }
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Empty, so layouts pages here make none of the permission checks that SharePoint's
    /// LayoutsPageBase makes before the page runs.
    /// </summary>
    public class LayoutsPageBase : System.Web.UI.Page
    {
    }
}

namespace Microsoft.SharePoint.Workflow
{
    [Flags]
    public enum SPWorkflowState
    {
        None = 0,
        Locked = 1,
        Running = 2,
        Completed = 4,
        Cancelled = 8,
        Expiring = 16,
        Expired = 32,
        Faulting = 64,
        Terminated = 128,
        Suspended = 256,
        Orphaned = 512,
        HasNewEvents = 1024,
        NotStarted = 2048,
        All = 4095
    }

    public enum SPWorkflowRunOptions
    {
        Synchronous = 0,
        Asynchronous = 1,
        SynchronousAllowPostpone = 2
    }

    public class SPWorkflowAssociation
    {
        internal Guid Id { get; set; }
        internal SPWeb Web { get; set; }
        public Guid BaseId { get; internal set; }
        public string AssociationData { get; internal set; }
    }

    public class SPWorkflowAssociationCollection
    {
        private readonly SPWeb _web;
        private readonly SPList _list;

        internal SPWorkflowAssociationCollection(SPWeb web, SPList list)
        {
            _web = web;
            _list = list;
        }

        public SPWorkflowAssociation GetAssociationByBaseID(Guid baseId)
        {
            var rows = _web.Site.Query(
                "SELECT Id, AssociationData FROM WorkflowAssociation WHERE BaseId = @baseId AND WebId = @webId AND " +
                (_list == null ? "ListId IS NULL" : "ListId = @listId"),
                "@baseId", baseId, "@webId", _web.ID, "@listId", _list == null ? (object)null : _list.ID).Rows;
            return rows.Count == 0 ? null : new SPWorkflowAssociation
            {
                Id = (Guid)rows[0]["Id"],
                Web = _web,
                BaseId = baseId,
                AssociationData = rows[0]["AssociationData"] as string
            };
        }
    }

    public class SPWorkflow
    {
        /// <summary>
        /// Reads the workflow's row from the content database; an unknown id throws.
        /// </summary>
        public SPWorkflow(SPWeb web, Guid workflowId)
        {
            var rows = web.Site.Query(
                "SELECT w.ListId, w.ItemId, a.Id, a.BaseId, a.AssociationData FROM Workflow w " +
                "JOIN WorkflowAssociation a ON a.Id = w.AssociationId WHERE w.Id = @id", "@id", workflowId).Rows;
            if (rows.Count == 0)
                throw new ArgumentException("Workflow " + workflowId + " not found.");
            var row = rows[0];
            ID = workflowId;
            ParentWeb = web;
            ParentAssociation = new SPWorkflowAssociation
            {
                Id = (Guid)row["Id"],
                Web = web,
                BaseId = (Guid)row["BaseId"],
                AssociationData = row["AssociationData"] as string
            };
            if (row["ListId"] is Guid)
            {
                ParentList = new SPList(web, (Guid)row["ListId"]);
                ParentItem = new SPListItem(ParentList, (int)row["ItemId"]);
            }
        }

        public Guid ID { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPList ParentList { get; private set; }
        public SPListItem ParentItem { get; private set; }
        public SPWorkflowAssociation ParentAssociation { get; private set; }
    }

    public class SPWorkflowManager
    {
        private readonly SPSite _site;

        internal SPWorkflowManager(SPSite site)
        {
            _site = site;
        }

        public static void CancelWorkflow(SPWorkflow workflow)
        {
            // Only the row's state and modified time change; no workflow instance is stopped,
            // since none runs in this stub.
            workflow.ParentWeb.Site.Query("UPDATE Workflow SET InternalState = @state, Modified = @modified WHERE Id = @id",
                "@state", (int)SPWorkflowState.Cancelled, "@modified", DateTime.Now, "@id", workflow.ID);
        }

        public void StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData, bool isAutoStart)
        {
            // eventData and isAutoStart are ignored. The workflow is only recorded as running and
            // no workflow code runs, whereas SharePoint starts an instance and returns it.
            Start(association, item.ParentList.ID, item.ID);
        }

        public void StartWorkflow(object context, SPWorkflowAssociation association, string eventData, SPWorkflowRunOptions runOptions)
        {
            // A site workflow starts on its web (or no context), with one of the three run modes.
            if ((context != null && !(context is SPWeb)) || !Enum.IsDefined(typeof(SPWorkflowRunOptions), runOptions))
                throw new ArgumentException("A site workflow starts on an SPWeb with one run option.");
            // Neither eventData nor the context web is stored: the row takes its web from the
            // association, and no workflow code runs.
            Start(association, null, null);
        }

        private void Start(SPWorkflowAssociation association, Guid? listId, int? itemId)
        {
            DateTime now = DateTime.Now;
            _site.Query("INSERT INTO Workflow (Id, SiteId, WebId, ListId, ItemId, AssociationId, InternalState, Created, Modified) " +
                "VALUES (@id, @siteId, @webId, @listId, @itemId, @associationId, @state, @created, @modified)",
                "@id", Guid.NewGuid(), "@siteId", _site.ID, "@webId", association.Web.ID, "@listId", listId, "@itemId", itemId,
                "@associationId", association.Id, "@state", (int)SPWorkflowState.Running, "@created", now, "@modified", now);
        }
    }
}
