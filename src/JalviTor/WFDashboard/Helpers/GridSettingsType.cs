/*
 * Flag values naming the kinds of grid settings.
 */
using System;
namespace JalviTor.WFDashboard.Helpers
{
    [Flags]
    public enum GridSettingsType
    {
        Paging = 0x01,
        Sorting = 0x02,
        Filtering = 0x04,
        Grouping = 0x08,
        ColumnSettings = 0x10,
        All = 0x20
    }
}
