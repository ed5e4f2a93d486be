/*
 * Loads workflow data as DataTables from the current site collection's content database. Each
 * public query method pairs a SQL text from the resources with optional date and state filters and
 * passes them to the static ExecuteQuery. ExecuteQuery packs the inputs into a QueryContext and
 * runs its ExecuteQuery under elevated privileges, then returns the first table of the filled
 * DataSet. Connection strings are cached per site ID, and callers share one instance through
 * Instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using JalviTor.WFDashboard.Properties;

namespace DataAccess
{
    class WorkflowDataAccess
    {
        /// <summary>
        /// Keyed by the site ID string, so each site collection's connection string is worked out
        /// once and reused for the rest of this instance's life.
        /// </summary>
        private ConcurrentDictionary<string, string> cacheCnnStrs = new ConcurrentDictionary<string, string>();
        private static WorkflowDataAccess instance;

        private string ConnectionString
        {
            get
            {
                // Reads SPContext.Current, so this only works inside a SharePoint request for a
                // site.
                if (cacheCnnStrs.ContainsKey(SPContext.Current.Site.ID.ToString())) return cacheCnnStrs[SPContext.Current.Site.ID.ToString()];
                else
                {
                    SPContentDatabase contentDb = SPContext.Current.Site.ContentDatabase;
                    string cnnStr = contentDb.DatabaseConnectionString;
                    // The check is an exact, case-sensitive substring match, so MARS is appended
                    // only when this exact text is absent.
                    if (!cnnStr.Contains("MultipleActiveResultSets=True"))
                    {
                        cnnStr = cnnStr + ";MultipleActiveResultSets=True";
                    }
                    cacheCnnStrs[SPContext.Current.Site.ID.ToString()] = cnnStr;
                    return cnnStr;
                }
            }
        }

        public DataTable GetSummary(DateTime start, DateTime end)
        {
            // Passing state 0 means no @state parameter is bound, so the summary query must not
            // reference it.
            return ExecuteQuery(ConnectionString, Resources.WFCommon, start, end, 0);
        }

        public DataTable GetDetails(DateTime start, DateTime end, int state)
        {
            return ExecuteQuery(ConnectionString, Resources.WFDetails, start, end, state);
        }

        public DataTable GetAll()
        {
            // Both dates at DateTime.MinValue and state 0 mean no parameters are bound at all, so
            // the WFAll query must be parameter-free.
            return ExecuteQuery(ConnectionString, Resources.WFAll, DateTime.MinValue, DateTime.MinValue, 0);
        }

        private static DataTable ExecuteQuery(string cnnStr, string query, DateTime start, DateTime end, int state)
        {
            QueryContext action = new QueryContext()
                {
                    cnnStr = cnnStr,
                    query = query,
                    start = start,
                    end = end,
                    state = state,
                    result = new DataSet()
                };

            // The elevated delegate takes no arguments, so QueryContext carries the inputs in and
            // the filled DataSet back out.
            SPSecurity.RunWithElevatedPrivileges(action.ExecuteQuery);

            // Throws if the query returns no result set, because the DataSet then has no tables.
            return action.result.Tables[0];
        }

        public static WorkflowDataAccess Instance
        {
            get
            {
                return instance ?? (instance = new WorkflowDataAccess());
            }
        }

        private sealed class QueryContext
        {
            public DataSet result;
            public string cnnStr;
            public string query;
            public DateTime start;
            public DateTime end;
            public int state;

            public void ExecuteQuery()
            {
                using (SqlConnection connection = new SqlConnection(cnnStr))
                {
                    connection.Open();
                    SqlDataAdapter adapter = new SqlDataAdapter();
                    SqlCommand command = connection.CreateCommand();
                    command.CommandType = CommandType.Text;
                    command.CommandText = query;
                    // DateTime.MinValue marks an unused filter, so its parameter is left off the
                    // command.
                    if (start != DateTime.MinValue)
                    {
                        command.Parameters.AddWithValue("@startDate", start);
                    }
                    if (end != DateTime.MinValue)
                    {
                        command.Parameters.AddWithValue("@endDate", end);
                    }
                    // Zero marks "no state filter", so a real filter value of 0 cannot be passed.
                    if (state != 0)
                    {
                        command.Parameters.AddWithValue("@state", state);
                    }
                    adapter.SelectCommand = command;
                    // Fill runs on the already opened connection, which the using block closes
                    // afterwards.
                    adapter.Fill(result);
                }
            }
        }
    }
}
