/*
 * Builds FluentRibbon button definitions from a title, a JavaScript command and an icon name. The
 * icon name is turned into 16- and 32-pixel PNG paths under the layouts icon folder.
 */
using FluentRibbon.Definitions;
using FluentRibbon.Definitions.Controls;
using Telerik.Web.UI;

namespace JalviTor.WFDashboard.Helpers
{
    /// <summary>
    /// Helper class, helps create the ribbon buttons
    /// </summary>
    internal static class RibbonHelper
    {
        #region Constants

        /// <summary>
        /// Placeholders are icon name then pixel size, e.g. "Save" and 16 give
        /// /_layouts/JalviTor/WFDashboard/Icons/Save16.png.
        /// </summary>
        private const string IconUrl = @"/_layouts/JalviTor/WFDashboard/Icons/{0}{1}.png";

        #endregion

        /// <summary>
        /// Uses the title as the icon name, so a title of "Save" gives Save16.png and Save32.png.
        /// </summary>
        public static ButtonDefinition GetRibbonButton(string title, string command)
        {
            return GetRibbonButton(title, command, title);
        }

        public static ButtonDefinition GetRibbonButton(string title, string command, string img)
        {
            // The Id is the title's hash code as a string, so two buttons with equal titles get
            // the same Id.
            return new ButtonDefinition
                         {
                             Id = title.GetHashCode().ToString(),
                             Title = title,
                             CommandJavaScript = command,
                             Image = GetImageDefinition(img)
                         };
        }

        private static ImageDefinition GetImageDefinition(string name)
        {
            return new ImageDefinition
                       {
                           Url16 = string.Format(IconUrl, name, 16),
                           Url32 = string.Format(IconUrl, name, 32)
                       };
        }
    }
}
