namespace JalviTor.WFMonitor
{
    /// <summary>
    /// Names of the columns that the workflow query (Resources.WFAll) returns and the page adds, and the ribbon's titles.
    /// </summary>
    internal static class WFCommon
    {
        public const string Column_ListItemID = "ID";
        public const string Column_ListWebID = "WebId";
        public const string Column_State = "State";
        public const string Column_State_Value = "InternalState";
        public const string Column_Started = "Created";
        public const string Column_Finished = "Modified";
        public const string Column_Duration = "Duration";
        public const string Column_FailureMessage = "WorkflowName";
        public const string Column_Export = "Export";
        public const string Column_Operations = "Operations";
    }
}
