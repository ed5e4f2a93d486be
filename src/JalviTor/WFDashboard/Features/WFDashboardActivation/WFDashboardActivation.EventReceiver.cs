/*
 * When the feature is activated on a web application, this adds three web.config entries that
 * register the Telerik chart and web-resource handlers under system.webServer/handlers and
 * system.web/httpHandlers. When it is deactivated, it removes every stored modification tagged
 * with the shared owner string. Both paths save the web application with Update and then call
 * ApplyWebConfigModifications so the change is written to the web.config files. The owner string
 * is the only link between adding and removing, because removal looks entries up by Owner rather
 * than by the array. If the feature's parent is not a web application, neither handler changes
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.ObjectModel;

namespace JalviTor.WFDashboard.Features.WFDashboardActivation
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("d0f7587b-e98e-4428-9aa8-03f644697a10")]
    public class WFDashboardActivationEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Every entry in Modifications is stamped with this tag, and removal matches on this exact
        /// value. Entries added under an earlier value would not be removed.
        /// </summary>
        private const string WebConfigModificationOwner = "JalviTorWorkflowDashboard";

        /// <summary>
        /// Each Name is an XPath, relative to Path, that SharePoint uses to find the node described
        /// in Value, so its attribute test has to match that Value.
        /// </summary>
        private static readonly SPWebConfigModification[] Modifications = new[]
            {
                new SPWebConfigModification
                    {
                        Owner = WebConfigModificationOwner, 
                        Name = "add[@name='ChartHandler']",
                        Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                        Path = "/configuration/system.webServer/handlers",
                        Sequence = 0,
                        Value = @"<add name='ChartHandler' path='ChartImage.axd' verb='*' type='Telerik.Web.UI.ChartHttpHandler, Telerik.Web.UI' />"
                    },
                new SPWebConfigModification
                    {
                        Owner = WebConfigModificationOwner, 
                        Name = "add[@name='Telerik_Web_UI_WebResource_axd']",
                        Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                        Path = "/configuration/system.webServer/handlers",
                        Sequence = 0,
                        Value = @"<add name='Telerik_Web_UI_WebResource_axd' verb='*' preCondition='integratedMode' path='Telerik.Web.UI.WebResource.axd' type='Telerik.Web.UI.WebResource' />",
                    },
                new SPWebConfigModification
                    {
                        Owner = WebConfigModificationOwner, 
                        Name = "add[@path='Telerik.Web.UI.WebResource.axd']",
                        Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                        Path = @"/configuration/system.web/httpHandlers",
                        Sequence = 0,
                        Value = @"<add path='Telerik.Web.UI.WebResource.axd' type='Telerik.Web.UI.WebResource' verb='*' validate='false' />"
                    }
            };

        /// <summary>
        /// Occurs after the feature is activated.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        /// <remarks>
        /// Unlike built-in WSS event handlers, exceptions thrown by custom code will bubble up to the top level and will be handled by SharePoint.</remarks>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Parent is a web application only when the feature is scoped to a web application. At
            // any other scope the cast yields null and activation silently skips the changes.
            var webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                AddWebConfigModifications(webApp, Modifications);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            base.FeatureUninstalling(properties);

            var webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);
            }
        }

        /// <summary>
        /// The entries are first added to the web application's collection, then Update saves them
        /// and ApplyWebConfigModifications writes them out. Without the apply call they stay stored
        /// but never reach web.config.
        /// </summary>
        private static void AddWebConfigModifications(SPWebApplication webApp,
                                                      IEnumerable<SPWebConfigModification> modifications)
        {
            foreach (SPWebConfigModification modification in modifications)
            {
                webApp.WebConfigModifications.Add(modification);
            }

            webApp.Update();
            webApp.WebService.ApplyWebConfigModifications();
        }

        /// <summary>
        /// It collects the matches first and removes them afterwards, because removing inside the
        /// indexed loop would shift the indices past the cached count. For example, with A (owner),
        /// B (other) and C (owner), A and C are removed.
        /// </summary>
        private static void RemoveWebConfigModificationsByOwner(SPWebApplication webApp, string owner)
        {
            var webConfigModifications = webApp.WebConfigModifications;
            var modificationsToRemove = new Collection<SPWebConfigModification>();

            // Find modifications.
            for (int count = webConfigModifications.Count, i = 0; i < count; i++)
            {
                var modification = webConfigModifications[i];
                if (modification.Owner == owner)
                {
                    modificationsToRemove.Add(modification);
                }
            }

            // Delete modifications.
            if (modificationsToRemove.Count > 0)
            {
                foreach (var modification in modificationsToRemove)
                {
                    webApp.WebConfigModifications.Remove(modification);
                }

                webApp.Update();
                webApp.WebService.ApplyWebConfigModifications();
            }
        }
    }
}
