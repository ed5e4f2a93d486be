/*
 * Code-behind for a Telerik grid page that lists workflow instances, with a ribbon whose buttons
 * post commands back to the page. GetRibbonCommand renders each button as a GroupOperation script
 * call. Page_Load reads the prefixed command from __EVENTTARGET and its detail from
 * __EVENTARGUMENT, then exports the grid, cancels or restarts the selected rows, or resets the
 * view. Grid data comes from WFDashboard.Instance and gains derived State and Duration columns in
 * PrepareData. Sort, filter and grouping settings are saved to a compressed cookie on every
 * PreRender and restored from it on the first load.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Workflow;
using Telerik.Web.UI;
using FluentRibbon.Definitions;
using JalviTor.WFDashboard.Helpers;
using TabDefinition = FluentRibbon.Definitions.TabDefinition;

namespace JalviTor.WFDashboard
{
    public partial class Stats : FluentRibbon.RibbonLayoutsPage
	{
		private const string RibbonKey = "JalvitorCommand-";
		private const string AppKey = "http://vendor.example/sharepoint-products/";
		
		protected void Page_Load(object sender, System.EventArgs e)
		{
			Application["Telerik.Web.UI.Key"] = AppKey;
			var eventTarget = Page.Request["__EVENTTARGET"];
            // Only postbacks whose target starts with the ribbon prefix are handled as commands;
            // other targets and unknown commands fall through to the normal page cycle.
            if (eventTarget != null && eventTarget.StartsWith(RibbonKey))
			{
				var eventArg = Page.Request["__EVENTARGUMENT"];
				switch(eventTarget)
				{
                case RibbonKey + "Export":
					Export(eventArg);
					break;
                case RibbonKey + "Operate":
					GroupEdit(eventArg);
					// Rebinding fetches the data again, so cancelled or restarted workflows show
					// their new state.
					RadGrid1.Rebind();
					break;
                case RibbonKey + "View":
					ClearGridSetting();
					break;
				}
			}
			// Cookie settings are applied only on a non-postback request; ClearGridSetting reloads
			// them itself.
			if (!Page.IsPostBack)
			{
				LoadGridSettings();
			}
		}
		
		/// <summary>
		/// Runs on every request, so the cookie always holds the grid's latest sort, filter and
		/// grouping.
		/// </summary>
		protected void RadGrid1_PreRender(object sender, EventArgs e)
		{
			SaveGridSettings();
		}

        protected void RadGrid1_NeedDataSource(object source, GridNeedDataSourceEventArgs e)
        {
            var provider = WFDashboard.Instance;
            var dt = provider.GetAllData();
            PrepareData(ref dt);
            RadGrid1.DataSource = dt; 
        }

        private static void PrepareData(ref DataTable dt)
        {
            // Each derived column is added only if it is missing and its source columns exist, so
            // a table that already has State or Duration keeps it unchanged.
            if (!dt.Columns.Contains("State") &&
                dt.Columns.Contains("InternalState"))
            {
                dt.Columns.Add(new DataColumn("State", typeof (string)));
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    // The stored value can be a combination of flags, which GetStateString turns
                    // into member names.
                    var stateValue = (SPWorkflowState) dt.Rows[i]["InternalState"];
                    dt.Rows[i]["State"] = GetStateString(stateValue);
                }
            }
            if (!dt.Columns.Contains("Duration") &&
                dt.Columns.Contains("Created") &&
                dt.Columns.Contains("Modified"))
            {
                dt.Columns.Add(new DataColumn("Duration", typeof(string)));
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    var start = (DateTime)dt.Rows[i]["Created"];
                    var end = (DateTime)dt.Rows[i]["Modified"];
                    dt.Rows[i]["Duration"] = GetDurationString(start, end);
                }
            }
            if (dt.Columns.Contains("WorkflowName"))
            {
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    var name = dt.Rows[i]["WorkflowName"] as string;
                    if (name != null && name.Contains("<"))
                    {
                        // Keeps only the text before the first '<', so "Approval<x>" becomes
                        // "Approval".
                        dt.Rows[i]["WorkflowName"] = name.Remove(name.IndexOf('<'));
                    }
                }
            }
        }

        private static string GetStateString(SPWorkflowState value)
        {
            // Keeps every defined member whose bits are all set in value, excluding None. A value
            // combining Running and Completed yields both names joined by ", ", and None alone
            // yields an empty string.
            var stateString = Enum.GetValues(typeof(SPWorkflowState))
                .Cast<SPWorkflowState>()
                .Where(state => (value | state) == value && state != SPWorkflowState.None)
                .Select(state => Enum.GetName(typeof(SPWorkflowState), state));
            return string.Join(", ", stateString.ToArray());
        }

        private static string GetDurationString(DateTime start, DateTime end)
        {
            // Writes only the nonzero day, hour, minute and second parts, each followed by a
            // space, so 1 day and 5 minutes gives "1d 5m ". Equal or reversed timestamps give an
            // empty string, because their parts are zero or negative.
            var duration = end - start;
            var builder = new StringBuilder();
            if (duration.Days > 0)
            {
                builder.AppendFormat("{0}d ", duration.Days);
            }
            if (duration.Hours > 0)
            {
                builder.AppendFormat("{0}h ", duration.Hours);
            }
            if (duration.Minutes > 0)
            {
                builder.AppendFormat("{0}m ", duration.Minutes);
            }
            if (duration.Seconds > 0)
            {
                builder.AppendFormat("{0}s ", duration.Seconds);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The command names and details here must match the case labels in Page_Load, Export and
        /// GroupEdit, or a click does nothing.
        /// </summary>
        public override TabDefinition GetTabDefinition()
        {
            return new TabDefinition
            {
                Id = "OperationsRibbon",
                Title = "Operations",
                Groups = new[]
                {
                    new GroupDefinition
                    {
                        Id = "ExportGroup",
                        Title = "Export",
                        Template = FluentRibbon.Libraries.GroupTemplateLibrary.SimpleTemplate,
                        Controls = new[]
                        {
                            RibbonHelper.GetRibbonButton("Excel", GetRibbonCommand("Export", "Excel")),
                            RibbonHelper.GetRibbonButton("Word", GetRibbonCommand("Export", "Word")),
                            RibbonHelper.GetRibbonButton("Pdf", GetRibbonCommand("Export", "Pdf")),
                            RibbonHelper.GetRibbonButton("Csv", GetRibbonCommand("Export", "Csv")),
                        }
                    },
                    new GroupDefinition
                    {
                        Id = "WFOperationGroup",
                        Title = "Commands",
                        Template = FluentRibbon.Libraries.GroupTemplateLibrary.SimpleTemplate,
                        Controls = new[]
                        {
                            RibbonHelper.GetRibbonButton("Cancel", GetRibbonCommand("Operate", "Cancel")),
                            RibbonHelper.GetRibbonButton("Restart", GetRibbonCommand("Operate", "Restart")),
                        }
                    },
                    new GroupDefinition
                    {
                        Id = "ChangeColumnGroup",
                        Title = "View",
                        Template = FluentRibbon.Libraries.GroupTemplateLibrary.SimpleTemplate,
                        Controls = new[]
                        {
                            RibbonHelper.GetRibbonButton("Clear", GetRibbonCommand("View", "Clear")),
                        }
                    },
                }
            };
		}
		
		private void Export(string exportFormat)
		{
			// An unrecognized format is ignored.
			switch (exportFormat)
			{
            case "Excel":
				RadGrid1.MasterTableView.ExportToExcel();
				break;
            case "Word":
				RadGrid1.MasterTableView.ExportToWord();
				break;
            case "Pdf":
				RadGrid1.MasterTableView.ExportToPdf();
				break;
            case "Csv":
				RadGrid1.MasterTableView.ExportToCSV();
				break;
			}
		}
		
		private void GroupEdit(string operation)
		{
			// Acts only on selected rows among the items bound in the master table, and the grid's
			// data keys must include ID and WebId as Guids.
			foreach (GridDataItem item in RadGrid1.MasterTableView.Items)
            {
                if (item.Selected)
                {
					var wfId = (Guid)item.GetDataKeyValue("ID");
					var webId = (Guid)item.GetDataKeyValue("WebId");

					switch (operation)
					{
                        case "Restart":
							SPProxy.RestartWf(webId, wfId);
							break;
					    case "Cancel":
							SPProxy.CancelWf(webId, wfId);
                            break;
					}
                }
            }
		}
		
		private void LoadGridSettings()
		{
			// Get the grid settings from the cookie (if any) and load them
			var persister = new GridSettingsPersister(RadGrid1);
			var gridSettingsCookie = Request.Cookies.Get("GridSettings");
			if (gridSettingsCookie != null)
			{
                try
                {
                    // A malformed or truncated cookie is logged by its message only, and the grid
                    // keeps its default settings.
                    persister.LoadSettings(StringTools.DecompressString(gridSettingsCookie.Value));
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Workflow Dashboard", ex.Message);
                }
			}
		}
		
		private void SaveGridSettings()
		{
			// Save the grid settings in a cookie
			var persister = new GridSettingsPersister(RadGrid1);
			var compressedData = StringTools.CompressString(persister.SaveSettings());
			// The cookie expires one month after it is written and is written again on each save.
			var gridSettingsCookie = new HttpCookie("GridSettings", compressedData) {Expires = DateTime.Now.AddMonths(1)};
			Response.Cookies.Add(gridSettingsCookie);
		}
		
		/// <summary>
		/// Clear all sorting, filtering and grouping settings.
		/// </summary>
		private void ClearGridSetting()
		{
			// Removes the cookie from this request only, so the LoadGridSettings call below finds
			// none; the browser's copy is overwritten when PreRender saves the cleared settings.
			Request.Cookies.Remove("GridSettings");
			RadGrid1.MasterTableView.SortExpressions.Clear();
			RadGrid1.MasterTableView.GroupByExpressions.Clear();
			RadGrid1.MasterTableView.FilterExpression = string.Empty;
			foreach (GridColumn column in RadGrid1.Columns)
			{
				column.ResetCurrentFilterValue();
			}
			LoadGridSettings();
			RadGrid1.Rebind();
		}

        public static string GetRibbonCommand(string command, string details)
		{
            // For ("Export", "Excel") this yields
            // GroupOperation('JalvitorCommand-Export','Excel');, holding the target and argument
            // that Page_Load switches on.
            return string.Format("GroupOperation('{0}{1}','{2}');", RibbonKey, command, details);
        }

        protected void RadChart1_ItemDataBound(object sender, Telerik.Charting.ChartItemDataBoundEventArgs e)
        {
            // Labels each chart item with the state names of its InternalState value.
            var state = (SPWorkflowState)DataBinder.Eval(e.DataItem, "InternalState");
            e.SeriesItem.Name = GetStateString(state);
        }
	}
}
