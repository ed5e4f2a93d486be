/*
 * Writes errors to the SharePoint trace log under one custom diagnostic area and category. A
 * lazily created instance supplies that area through ProvideAreas. The static LogError overloads
 * look the category up by name in that area and write an Unexpected-level trace.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace JalviTor.WFDashboard.Helpers
{
    public class LoggingService : SPDiagnosticsServiceBase
    {
        public static string JalvitorDiagnosticAreaName = "Jalvitor Workflow Dashboard";
        private static LoggingService _current; // singleton
        public static LoggingService Current
        {
            // Created on the first access to Current and reused by every later call.
            get { return _current ?? (_current = new LoggingService()); }
        }

        private LoggingService() : base("Jalvitor Logging Service", SPFarm.Local) { }

        /// <summary>
        /// Defines one area holding the single category "Workflow Dashboard", so that is the only
        /// category name LogError can resolve in it.
        /// </summary>
        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            var areas = new List<SPDiagnosticsArea>
            {
                 new SPDiagnosticsArea(
                     JalvitorDiagnosticAreaName, // Area name
                     new List<SPDiagnosticsCategory>
                     {
                         new SPDiagnosticsCategory(
                             "Workflow Dashboard", // Category name
                             TraceSeverity.Unexpected, 
                             EventSeverity.Error)
                     })
            };
            return areas;
        }

        public static void LogError(string categoryName, string errorMessage)
        {
            var category = Current.Areas[JalvitorDiagnosticAreaName].Categories[categoryName];
            Current.WriteTrace(
                0,
                category,
                TraceSeverity.Unexpected, // forced errors logging
                errorMessage);
        }

        public static void LogError(string categoryName, System.Exception exception)
        {
            // The stack trace is appended directly after the message, with no separator between
            // them.
            LogError(categoryName, exception.Message + exception.StackTrace);
        }
    }
}
