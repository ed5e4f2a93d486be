// Stand-in for Telerik's RadGrid (and charting event args) for running the project here,
// holding only the members the project calls. Exports are in Export.cs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public class RadCodeBlock : Control
    {
    }

    /// <summary>
    /// This control renders nothing and does no AJAX, so requests post back as whole pages, unlike
    /// Telerik's RadAjaxManager.
    /// </summary>
    public class RadAjaxManager : Control
    {
    }

    public delegate void GridNeedDataSourceEventHandler(object source, GridNeedDataSourceEventArgs e);

    /// <summary>
    /// There is no RebindReason property here, unlike Telerik's event args.
    /// </summary>
    public class GridNeedDataSourceEventArgs : EventArgs
    {
    }

    public class RadGrid : WebControl, IPostBackEventHandler
    {
        public RadGrid() => MasterTableView = new GridTableView(this);
        public event GridNeedDataSourceEventHandler NeedDataSource;
        public object DataSource { get; set; }
        public bool AllowPaging { get; set; }
        public GridTableView MasterTableView { get; }

        public GridColumnCollection Columns => MasterTableView.Columns;
        public void Rebind() => MasterTableView.Invalidate();
        internal void OnNeedDataSource() => NeedDataSource?.Invoke(this, new GridNeedDataSourceEventArgs());

        // "Sort:Field": ascending, or descending if it already was the ascending sort.
        public void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument?.StartsWith("Sort:", StringComparison.Ordinal) != true)
            {
                return;
            }
            string field = eventArgument.Substring(5);
            var sorts = MasterTableView.SortExpressions;
            bool ascending = sorts.Count == 1 && sorts[0].FieldName == field && sorts[0].SortOrder == GridSortOrder.Ascending;
            sorts.Clear();
            sorts.Add(new GridSortExpression { FieldName = field, SortOrder = ascending ? GridSortOrder.Descending : GridSortOrder.Ascending });
            Rebind();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page?.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override object SaveViewState()
        {
            var view = MasterTableView;
            return new object[]
            {
                base.SaveViewState(), view.SortExpressions.SaveViewState(), view.FilterExpression, view.PageSize,
                view.GroupByExpressions.Select(g => g.SaveViewState()).ToArray()
            };
        }

        protected override void LoadViewState(object savedState)
        {
            var state = (object[])savedState;
            base.LoadViewState(state[0]);
            var view = MasterTableView;
            view.SortExpressions.LoadViewState(state[1]);
            view.FilterExpression = (string)state[2];
            view.PageSize = (int)state[3];
            view.GroupByExpressions.Clear();
            view.GroupByExpressions.AddRange(((object[])state[4]).Select(g => new GridGroupByExpression((string)g)));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var columns = MasterTableView.VisibleColumns();
            writer.Write("<table id=\"{0}\" class=\"rgMasterTable\"><thead><tr><th></th>", ClientID);
            foreach (var column in columns)
            {
                var width = column.HeaderStyle.Width;
                var href = Page?.ClientScript.GetPostBackClientHyperlink(this, "Sort:" + column.UniqueName) ?? "#";
                writer.Write("<th{0}><a href=\"{1}\">{2}</a></th>",
                    width.IsEmpty ? "" : " style=\"width:" + width.ToString(CultureInfo.InvariantCulture) + "\"",
                    HttpUtility.HtmlAttributeEncode(href), HttpUtility.HtmlEncode(column.UniqueName));
            }
            writer.Write("</tr></thead><tbody>");
            foreach (GridDataItem item in MasterTableView.Items)
            {
                // Every row gets a selection checkbox, and posting the form back restores the
                // selection. RadGrid needs a client select column for this.
                writer.Write("<tr><td><input type=\"checkbox\" name=\"{0}$sel\" value=\"{1}\"{2} /></td>", UniqueID,
                    HttpUtility.HtmlAttributeEncode(item.KeyString), item.Selected ? " checked=\"checked\"" : "");
                foreach (var column in columns)
                {
                    writer.Write("<td>" + HttpUtility.HtmlEncode(item.Text(column.UniqueName)) + "</td>");
                }
                writer.Write("</tr>");
            }
            writer.Write("</tbody></table>");
        }
    }

    public class GridTableView
    {
        private GridDataItemCollection items;
        private List<GridColumn> autoColumns = new List<GridColumn>();

        internal GridTableView(RadGrid owner) => OwnerGrid = owner;

        public RadGrid OwnerGrid { get; }
        public string DataKeyNames { get; set; }
        public string FilterExpression { get; set; }
        public int PageSize { get; set; } = 10;
        public GridColumnCollection Columns { get; } = new GridColumnCollection();
        public GridSortExpressionCollection SortExpressions { get; } = new GridSortExpressionCollection();
        public GridGroupByExpressionCollection GroupByExpressions { get; } = new GridGroupByExpressionCollection();

        // Binds if needed, so saved settings reach the columns on a first request too.
        public GridColumn[] AutoGeneratedColumns
        {
            get
            {
                items = Items;
                return autoColumns.ToArray();
            }
        }

        public GridDataItemCollection Items => items ?? (items = Bind());

        public void ExportToExcel() => GridExporter.Html(this, "application/vnd.ms-excel", "xls");
        public void ExportToWord() => GridExporter.Html(this, "application/msword", "doc");
        public void ExportToPdf() => GridExporter.Pdf(this);
        public void ExportToCSV() => GridExporter.Csv(this);
        internal void Invalidate() => items = null;

        internal List<GridColumn> VisibleColumns()
        {
            return AutoGeneratedColumns.Where(c => c.Visible && c.Display).OrderBy(c => c.OrderIndex).ToList();
        }

        // NeedDataSource; a column per DataTable column, an item per filtered, sorted row.
        private GridDataItemCollection Bind()
        {
            OwnerGrid.OnNeedDataSource();
            var list = new GridDataItemCollection();
            // Only a DataTable is bound; any other DataSource gives no columns and no items, while
            // RadGrid binds any enumerable.
            if (OwnerGrid.DataSource is DataTable table)
            {
                var old = autoColumns;
                autoColumns = new List<GridColumn>();
                foreach (DataColumn dc in table.Columns)
                {
                    autoColumns.Add(old.FirstOrDefault(c => c.UniqueName == dc.ColumnName)
                        ?? new GridColumn { UniqueName = dc.ColumnName, OrderIndex = dc.Ordinal });
                }
                var keys = (DataKeyNames ?? "").Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToArray();
                var page = OwnerGrid.Page;
                var posted = page != null && page.IsPostBack ? page.Request.Form.GetValues(OwnerGrid.UniqueID + "$sel") : null;
                var selected = new HashSet<string>(posted ?? new string[0]);
                var view = new DataView(table) { RowFilter = FilterExpression ?? "", Sort = SortExpressions.ToSortString(table) };
                foreach (DataRowView row in view)
                {
                    // Paging only keeps the first PageSize rows. There is no page index and no
                    // pager, so later pages cannot be reached as they can in RadGrid.
                    if (OwnerGrid.AllowPaging && list.Count >= PageSize)
                    {
                        break;
                    }
                    var item = new GridDataItem(row.Row, keys);
                    item.Selected = selected.Contains(item.KeyString);
                    list.Add(item);
                }
            }
            return list;
        }
    }

    public class GridDataItemCollection : List<GridDataItem>
    {
    }

    public class GridDataItem
    {
        private readonly DataRow row;

        internal GridDataItem(DataRow row, string[] keyNames)
        {
            this.row = row;
            KeyString = string.Join("|", keyNames.Select(k => Convert.ToString(GetDataKeyValue(k), CultureInfo.InvariantCulture)));
        }

        public bool Selected { get; set; }
        internal string KeyString { get; }

        public object GetDataKeyValue(string keyName) => row.Table.Columns.Contains(keyName) ? row[keyName] : null;
        internal string Text(string columnName) => Convert.ToString(row[columnName], CultureInfo.CurrentCulture);
    }

    public enum GridKnownFunction
    {
        NoFilter, Contains, DoesNotContain, StartsWith, EndsWith, EqualTo, NotEqualTo, GreaterThan, LessThan,
        GreaterThanOrEqualTo, LessThanOrEqualTo, Between, NotBetween, IsEmpty, NotIsEmpty, IsNull, NotIsNull, Custom
    }

    public class GridColumn
    {
        public string UniqueName { get; set; }
        public int OrderIndex { get; set; }
        public TableItemStyle HeaderStyle { get; } = new TableItemStyle();
        public bool Visible { get; set; } = true;
        public bool Display { get; set; } = true;
        /// <summary>
        /// This is stored only; Bind filters by FilterExpression alone, whereas RadGrid builds its
        /// filter from each column's function and value.
        /// </summary>
        public GridKnownFunction CurrentFilterFunction { get; set; }
        public string CurrentFilterValue { get; set; } = string.Empty;

        public void ResetCurrentFilterValue()
        {
            CurrentFilterFunction = GridKnownFunction.NoFilter;
            CurrentFilterValue = string.Empty;
        }
    }

    public class GridColumnCollection : List<GridColumn>
    {
    }

    public enum GridSortOrder
    {
        None, Ascending, Descending
    }

    public class GridSortExpression
    {
        public string FieldName { get; set; }
        public GridSortOrder SortOrder { get; set; }
    }

    // View state is a plain string such as "State ASC,Created DESC".
    public class GridSortExpressionCollection : List<GridSortExpression>, IStateManager
    {
        public bool IsTrackingViewState => true;

        public void TrackViewState()
        {
        }

        public object SaveViewState() => Join(s => s.FieldName, s => true);

        public void LoadViewState(object state)
        {
            Clear();
            foreach (string part in ((string)state ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int space = part.LastIndexOf(' ');
                var order = part.EndsWith(" DESC") ? GridSortOrder.Descending : GridSortOrder.Ascending;
                Add(new GridSortExpression { FieldName = space > 0 ? part.Substring(0, space) : part, SortOrder = order });
            }
        }

        // DataView.Sort over the fields the table has.
        internal string ToSortString(DataTable table)
        {
            return Join(s => "[" + s.FieldName.Replace("]", "\\]") + "]", s => table.Columns.Contains(s.FieldName));
        }

        private string Join(Func<GridSortExpression, string> name, Func<GridSortExpression, bool> keep)
        {
            return string.Join(",", this.Where(s => s.SortOrder != GridSortOrder.None && keep(s))
                .Select(s => name(s) + (s.SortOrder == GridSortOrder.Descending ? " DESC" : " ASC")));
        }
    }

    public class GridGroupByExpressionCollection : List<GridGroupByExpression>
    {
    }

    // Held and saved, not rendered.
    public class GridGroupByExpression : IStateManager
    {
        public GridGroupByExpression(string expression = null) => Expression = expression;
        public string Expression { get; set; }
        public bool IsTrackingViewState => true;

        public void TrackViewState()
        {
        }

        public object SaveViewState() => Expression;
        public void LoadViewState(object state) => Expression = state as string;
    }
}

namespace Telerik.Charting
{
    public class ChartSeriesItem
    {
        public string Name { get; set; }
    }

    public class ChartItemDataBoundEventArgs : EventArgs
    {
        public object DataItem { get; set; }
        public ChartSeriesItem SeriesItem { get; set; }
    }
}
