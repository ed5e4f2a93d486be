/*
 * Layouts page that lists every workflow instance in a grid and adds ribbon buttons to export the
 * grid or to stop or restart the selected workflows. The grid's data comes from
 * WorkflowDataAccess.GetAll, and ExtendDataTable then adds readable state and duration columns and
 * trims failure messages. The ribbon's JavaScript posts request values back to the page. Page_Load
 * reads them: ExportTo=Export exports in the format named by Datafile, and OperateTo=Operate
 * applies the Datafile operation to the selected rows and rebinds the grid. Chart items are named
 * from the same state-flag text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web.UI;
using DataAccess;
using FluentRibbon;
using FluentRibbon.Definitions;
using FluentRibbon.Definitions.Controls;
using FluentRibbon.Libraries;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using JalviTor.WFDashboard;
using JalviTor.WFDashboard.Properties;
using Telerik.Charting;
using Telerik.Web.UI;

namespace JalviTor.WFMonitor
{
    public class WFStats : RibbonLayoutsPage
    {
        /// <summary>
        /// These strings serve both as request keys read in Page_Load and as the export group's id
        /// and title.
        /// </summary>
        private const string ExportTo = "ExportTo";
        private const string OperateTo = "OperateTo";

        protected RadCodeBlock RadCodeBlock1;
        protected RadAjaxManager RadAjaxManager1;
        protected RadGrid RadGrid1;

        protected internal void Page_Load(object sender, EventArgs e)
        {
            // Application state is shared by every request to the application, not only this page.
            Application["RadScriptManager"] = "ScriptManager1";
            // Datafile carries either an export format or an operation name, depending on which
            // key is set.
            if (Page.Request[ExportTo] == "Export")
            {
                string exportFormat = Page.Request["Datafile"];
                ExportGrid(exportFormat);
            }

            if (Page.Request[OperateTo] == "Operate")
            {
                string operation = Page.Request["Datafile"];
                OperateGrid(operation);
                // Rebinding raises NeedDataSource again, so the grid re-queries and shows the
                // states after the operation.
                RadGrid1.Rebind();
            }

        }

        /// <summary>
        /// Every data request queries the database afresh; there is no caching at page level.
        /// </summary>
        protected void RadGrid1_NeedDataSource(object source, GridNeedDataSourceEventArgs e)
        {
            WorkflowDataAccess helper = WorkflowDataAccess.Instance;
            DataTable dataTable = helper.GetAll();
            // The table is extended in place before it is bound, so the added columns are
            // available to the grid.
            ExtendDataTable(ref dataTable);

            RadGrid1.DataSource = dataTable;
        }

        private static void ExtendDataTable(ref DataTable dataTable)
        {
            // Runs only when the query supplied the numeric state but no text column; the guard
            // also prevents adding a column with a duplicate name, which would throw.
            if (!dataTable.Columns.Contains(WFCommon.Column_State) && dataTable.Columns.Contains(WFCommon.Column_State_Value))
            {
                dataTable.Columns.Add(new DataColumn(WFCommon.Column_State, typeof(string)));
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    // The cell value is unboxed straight to the enum, so it must hold the enum's
                    // underlying integer type.
                    SPWorkflowState state = (SPWorkflowState)dataTable.Rows[i][WFCommon.Column_State_Value];
                    dataTable.Rows[i][WFCommon.Column_State] = EnumConvertor(state);
                }
            }

            // The duration column is derived only when both timestamps are present and no duration
            // column exists yet.
            if (!dataTable.Columns.Contains(WFCommon.Column_Duration)
                && dataTable.Columns.Contains(WFCommon.Column_Started)
                && dataTable.Columns.Contains(WFCommon.Column_Finished))
            {
                dataTable.Columns.Add(new DataColumn(WFCommon.Column_Duration, typeof(string)));
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    // Every row must hold real DateTime values in both columns for these casts to
                    // succeed.
                    DateTime start = (DateTime)dataTable.Rows[i][WFCommon.Column_Started];
                    DateTime end = (DateTime)dataTable.Rows[i][WFCommon.Column_Finished];
                    dataTable.Rows[i][WFCommon.Column_Duration] = StateDuration(start, end);
                }
            }

            if (dataTable.Columns.Contains(WFCommon.Column_FailureMessage))
            {
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    string failureMessage = dataTable.Rows[i][WFCommon.Column_FailureMessage] as string;
                    // Everything from the first '<' onward is cut; e.g. "Error: timeout <b>x</b>"
                    // becomes "Error: timeout ". Messages without '<' and non-string cells are
                    // left unchanged.
                    if (failureMessage != null && failureMessage.Contains("<"))
                    {
                        dataTable.Rows[i][WFCommon.Column_FailureMessage] = failureMessage.Remove(failureMessage.IndexOf('<'));
                    }
                }
            }
        }

        private static string EnumConvertor(SPWorkflowState value)
        {
            // Selects each enum member whose bits are all set in value and joins their names with
            // ", ", in the order GetValues returns them. A composite member appears only when all
            // of its bits are present, and a value of None yields an empty string.
            var values = Enum.GetValues(typeof(SPWorkflowState))
                .Cast<SPWorkflowState>()
                .Where(state => (value & state) == state && state != SPWorkflowState.None)
                .Select(state => Enum.GetName(typeof(SPWorkflowState), state))
                .ToArray();

            return string.Join(", ", values);
        }

        /// <summary>
        /// Builds a compact duration from the nonzero day, hour, minute and second parts only. For
        /// example, 1 day, 0 hours, 5 minutes and 30 seconds gives "1d5m30s". Spans under one
        /// second give an empty string, and so does an end before start, because every part is then
        /// negative.
        /// </summary>
        private static string StateDuration(DateTime start, DateTime end)
        {
            TimeSpan timeDifference = end - start;
            StringBuilder builder = new StringBuilder();
            if (timeDifference.Days > 0)
            {
                builder.AppendFormat("{0}d", timeDifference.Days);
            }
            if (timeDifference.Hours > 0)
            {
                builder.AppendFormat("{0}h", timeDifference.Hours);
            }
            if (timeDifference.Minutes > 0)
            {
                builder.AppendFormat("{0}m", timeDifference.Minutes);
            }
            if (timeDifference.Seconds > 0)
            {
                builder.AppendFormat("{0}s", timeDifference.Seconds);
            }
            return builder.ToString();
        }

        #region Fluent Ribbon

        public override TabDefinition GetTabDefinition()
        {
            // Export format names passed here must match the case labels in ExportGrid, and
            // operation names must match those in OperateGrid, or the click does nothing
            // server-side.
            return new TabDefinition
            {
                Id = "WMTab",
                Title = WFCommon.Column_Export,
                Groups = new[]
                {
                    new GroupDefinition
                    {
                        Id = ExportTo,
                        Title = ExportTo,
                        Template = GroupTemplateLibrary.SimpleTemplate,
                        Controls = new ControlDefinition[]
                        {
                            this.GetExportButton("Excel"),
                            this.GetExportButton("Word"),
                            this.GetExportButton("Csv"),
                            this.GetExportButton("Pdf")
                        }
                    },
                    new GroupDefinition
                    {
                        Id = OperateTo,
                        Title = WFCommon.Column_Operations,
                        Template = GroupTemplateLibrary.SimpleTemplate,
                        Controls = new ControlDefinition[]
                        {
                            this.GetCommandButton("Stop"),
                            this.GetCommandButton("Resume")
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The operation name is reused in the button id, its title, the dialog title and the 16-
        /// and 32-pixel image file names, so an image pair must exist for each name.
        /// operationCompleted and WFStats.operationUrl are client-side names that the page script
        /// must define.
        /// </summary>
        public ButtonDefinition GetCommandButton(string operation)
        {
            ButtonDefinition commandButton = new ButtonDefinition
            {
                Id = string.Format("Operation{0}", operation),
                Title = string.Format("{0} Workflows", operation),
                CommandJavaScript = string.Format("SP.UI.ModalDialog.showModalDialog({{ title: 'Operation: {0} Workflows', dialogReturnValueCallback: operationCompleted, url: WFStats.operationUrl, width: 270, height: 120 }})", operation)
            };
            // The button is enabled only while the grid has at least one selected row on the
            // client.
            commandButton.CommandEnableJavaScript = "var rows = GetSelectedRows();return rows.length>0;";
            commandButton.ToolTip = new ToolTipDefinition
            {
                Title =
                    "Operate Current selected Workflows"
            };
            commandButton.Image = new ImageDefinition
            {
                Url16 = string.Format("/_layouts/15/images/JalviTor.WFMonitor/{0}16.png", operation),
                Url32 = string.Format("/_layouts/15/images/JalviTor.WFMonitor/{0}32.png", operation)
            };
            return commandButton;
        }

        /// <summary>
        /// The click calls the client ExportData with this page's URL, built from the current web's
        /// server-relative path, together with the format name. The page then handles the export on
        /// the resulting request.
        /// </summary>
        public ButtonDefinition GetExportButton(string format)
        {
            ButtonDefinition commandButton = new ButtonDefinition
            {
                Id = string.Format("Export{0}", format),
                Title = string.Format("Export Data To {0}", format),
                CommandJavaScript = string.Format("ExportData(WFStats.exportDataUrl + escape(_spPageContextInfo.webServerRelativeUrl) + '/_layouts/15/JalviTor.WFMonitor/WFStats.aspx', '{0}', WFStats.exportDataCookie)", format)
            };
            commandButton.Image = new ImageDefinition
            {
                Url16 = string.Format("/_layouts/15/images/JalviTor.WFMonitor/{0}16.png", format),
                Url32 = string.Format("/_layouts/15/images/JalviTor.WFMonitor/{0}32.png", format)
            };
            return commandButton;
        }

        private void ExportGrid(string format)
        {
            // A format not listed here falls through, so no export happens.
            switch (format)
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

        /// <summary>
        /// Only selected rows are acted on. Each row must expose the list item and web IDs as Guid
        /// data keys, or the casts below throw.
        /// </summary>
        private void OperateGrid(string operation)
        {
            foreach (GridDataItem dataItem in RadGrid1.MasterTableView.Items)
            {
                if (dataItem.Selected)
                {
                    Guid itemId = (Guid)dataItem.GetDataKeyValue(WFCommon.Column_ListItemID);
                    Guid webId = (Guid)dataItem.GetDataKeyValue(WFCommon.Column_ListWebID);
                    // Operation names other than Stop and Resume are ignored for that row.
                    switch (operation)
                    {
                        case "Stop":
                            SPProxy.CancelWf(webId, itemId);
                            break;
                        case "Resume":
                            SPProxy.RestartWf(webId, itemId);
                            break;
                    }
                }
            }
        }

        #endregion Fluent Ribbon

        protected void RadChart1_ItemDataBound(object sender, ChartItemDataBoundEventArgs e)
        {
            // Each chart item's data must have a State field holding the enum's underlying integer
            // value; the series item is named with the same flag text that the grid shows.
            SPWorkflowState value = (SPWorkflowState)DataBinder.Eval(e.DataItem, "State");
            e.SeriesItem.Name = EnumConvertor(value);
        }
    }
}
