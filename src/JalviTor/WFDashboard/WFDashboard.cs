/*
 * Runs SQL queries stored as resources against the current SharePoint site's content database and
 * returns the first result table. A single shared instance caches one connection string per site.
 * Each public method picks a query and passes a date range and state to GetData. GetData binds
 * only the values that differ from their sentinels and runs the command with elevated privileges.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace JalviTor.WFDashboard
{
    class WFDashboard
    {
        private static WFDashboard _instance;

        /// <summary>
        /// Cache keyed by the site ID string, so each site's connection string is built once.
        /// </summary>
        private ConcurrentDictionary<string, string> _connectionStrings = new ConcurrentDictionary<string, string>();

        private string ConnectionString
        {
            get
            {
                // Requires an SPContext.Current, so this only works inside a SharePoint request.
                if (_connectionStrings.ContainsKey(SPContext.Current.Site.ID.ToString()))
                    return _connectionStrings[SPContext.Current.Site.ID.ToString()];
                var content = SPContext.Current.Site.ContentDatabase;
                var connectionString = content.DatabaseConnectionString;
                // The check is a case-sensitive substring match, so any existing Pooling setting
                // is kept as is; for example "Data Source=x" becomes "Data Source=x;Pooling=true".
                if (!connectionString.Contains("Pooling"))
                    connectionString += ";Pooling=true";
                _connectionStrings[SPContext.Current.Site.ID.ToString()] = connectionString;
                return connectionString;
            }
        }

        public DataTable GetCommonData(DateTime start, DateTime end)
        {
            return GetData(ConnectionString, Properties.Resources.WFCommon, start, end, 0);
        }

        public DataTable GetDetailsData(DateTime start, DateTime end, int state)
        {
            return GetData(ConnectionString, Properties.Resources.WFDetails, start, end, state);
        }

        public DataTable GetAllData()
        {
            // Passing DateTime.MinValue and 0 means no startDate, endDate or state parameters get
            // bound.
            return GetData(ConnectionString, Properties.Resources.WFAll, DateTime.MinValue, DateTime.MinValue, 0);
        }

        private static DataTable GetData(string cnnStr, string query, DateTime start, DateTime end, int state)
        {
            DataSet ds = new DataSet();
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SqlConnection conn = new SqlConnection(cnnStr))
                {
                    conn.Open();
                    SqlDataAdapter da = new SqlDataAdapter();

                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = query;
                    // DateTime.MinValue and a state of 0 act as "not given", so the query text
                    // must work when these parameters are absent.
                    if (start != DateTime.MinValue)
                    {
                        cmd.Parameters.AddWithValue("startDate", start);
                    }
                    if (end != DateTime.MinValue)
                    {
                        cmd.Parameters.AddWithValue("endDate", end);
                    }
                    if (state != 0)
                    {
                        cmd.Parameters.AddWithValue("state", state);
                    }
                    da.SelectCommand = cmd;

                    da.Fill(ds);
                }
            });

            // Only the first table filled from the query's result sets is returned.
            return ds.Tables[0];
        }

        public static WFDashboard Instance
        {
            get
            {
                // Created on first access.
                return _instance ?? (_instance = new WFDashboard());
            }
        }

    }
}
