// Stand-in for FluentRibbon, the ribbon library of the layouts pages, so that the project's code runs without it.
// Only the members the project calls. RibbonLayoutsPage renders the page's tab as a row of buttons at the top of
// its form; each button runs its command script when clicked, unless its enable script returns false.
using System.Linq;
using System.Web;
using System.Web.UI;
using FluentRibbon.Definitions;
using FluentRibbon.Definitions.Controls;
using Microsoft.SharePoint.WebControls;

namespace FluentRibbon
{
    public abstract class RibbonLayoutsPage : LayoutsPageBase
    {
        public abstract TabDefinition GetTabDefinition();

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            var tab = GetTabDefinition();
            // Only ButtonDefinition controls are rendered and the group's Template is not read, so
            // any other control type is left out and groups are not laid out as on a SharePoint
            // ribbon.
            string html = string.Concat(tab.Groups.Select(g => string.Format(
                "<fieldset class=\"ribbon-group\" style=\"display:inline-block\"><legend>{0}</legend>{1}</fieldset>",
                HttpUtility.HtmlEncode(g.Title), string.Concat(g.Controls.OfType<ButtonDefinition>().Select(RenderButton)))));
            Form.Controls.AddAt(0, new LiteralControl(string.Format("<div class=\"ribbon\" id=\"{0}\"><b>{1}</b> {2}</div>",
                tab.Id, HttpUtility.HtmlEncode(tab.Title), html)));
        }

        private static string RenderButton(ButtonDefinition button)
        {
            string script = string.Format("if ((function () {{ {0} }})() !== false) {{ {1} }}",
                button.CommandEnableJavaScript ?? "return true;", button.CommandJavaScript);
            return string.Format("<button type=\"button\" id=\"{0}\" title=\"{1}\" onclick=\"{2}\"><img src=\"{3}\" width=\"32\" height=\"32\" alt=\"\" /><br />{4}</button>",
                button.Id, HttpUtility.HtmlAttributeEncode(button.ToolTip == null ? button.Title : button.ToolTip.Title),
                HttpUtility.HtmlAttributeEncode(script), button.Image.Url32, HttpUtility.HtmlEncode(button.Title));
        }
    }
}

namespace FluentRibbon.Definitions
{
    public class TabDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public GroupDefinition[] Groups { get; set; }
    }

    public class GroupDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Template { get; set; }
        public ControlDefinition[] Controls { get; set; }
    }

    public class ImageDefinition
    {
        public string Url16 { get; set; }
        public string Url32 { get; set; }
    }

    public class ToolTipDefinition
    {
        public string Title { get; set; }
    }
}

namespace FluentRibbon.Definitions.Controls
{
    public abstract class ControlDefinition
    {
        public string Id { get; set; }
    }

    public class ButtonDefinition : ControlDefinition
    {
        public string Title { get; set; }
        public string CommandJavaScript { get; set; }
        public string CommandEnableJavaScript { get; set; }
        public ImageDefinition Image { get; set; }
        public ToolTipDefinition ToolTip { get; set; }
    }
}

namespace FluentRibbon.Libraries
{
    public static class GroupTemplateLibrary
    {
        public const string SimpleTemplate = "Flexible2";
    }
}
