/*
 * Feature receiver that registers three workflow assemblies as authorized entries in the
 * web.config of the web application the feature is scoped to, and removes them again on
 * deactivation. Adding and removing both edit the web application's WebConfigModifications
 * collection. Update then persists the change and ApplyWebConfigModifications pushes it to the
 * web.config files. Entries are tied together by one owner tag, and removal deletes every
 * modification carrying that tag. If the feature's parent is not an SPWebApplication, neither
 * event changes anything.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.ObjectModel;

namespace JalviTor.WFMonitor.Features.WFMonitorActivation
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("d0f7587b-e98e-4428-9aa8-03f644697a10")]
    public class WFMonitorActivationEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Removal finds entries only by this owner value, so it must stay identical to the one
        /// used when they were added.
        /// </summary>
        private const string JalviTorOwnerTag = "JalviTorWorkflowMonitor";

        /// <summary>
        /// EnsureChildNode uses each Name as an XPath to find an existing node under Path, so
        /// reactivating updates the existing entry instead of adding a duplicate.
        /// </summary>
        private static readonly SPWebConfigModification[] ModificationAdd =
        {
            new SPWebConfigModification {
                Owner = JalviTorOwnerTag,
                Name = "add[@assembly='JalviTor.WFMonitor.Activities, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fff37d9b14e96cad']",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "configuration/System.Workflow.ComponentModel.WorkflowCompilerOptions/authorizedAssemblies",
                Sequence = 0,
                Value= @"<add assembly=""JalviTor.WFMonitor.Activities, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fff37d9b14e96cad"" />"
            },
            new SPWebConfigModification
            {
                Owner = JalviTorOwnerTag,
                Name = "add[@assembly='JalviTor.WFMonitor.Workflows, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fff37d9b14e96cad']",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "configuration/System.Workflow.ComponentModel.WorkflowCompilerOptions/authorizedAssemblies",
                Sequence = 0,
                Value= @"<add assembly=""JalviTor.WFMonitor.Workflows, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fff37d9b14e96cad"" />"
            },
            new SPWebConfigModification
            {
                Owner = JalviTorOwnerTag,
                Name = "add[@assembly='JalviTor.WFMonitor.Workflows.OutcomeAction, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fff37d9b14e96cad']",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Path = "configuration/System.Workflow.ComponentModel.WorkflowCompilerOptions/authorizedAssemblies",
                Sequence = 0,
                Value= @"<add assembly=""JalviTor.WFMonitor.Workflows.OutcomeAction, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fff37d9b14e96cad"" />"
            }
        };

        /// <summary>
        /// The cast yields null at any other feature scope, in which case activation does nothing.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                AddWebConfigEntries(webApp, ModificationAdd);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            base.FeatureUninstalling(properties);

            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                RemoveWebConfigEntries(webApp, JalviTorOwnerTag);
            }
        }

        private static void AddWebConfigEntries(SPWebApplication webApp, IEnumerable<SPWebConfigModification> modifications)
        {
            // Add to collection:
            foreach (SPWebConfigModification mod in modifications)
            {
                // Adding to the collection alone changes no file; the two calls below persist and
                // apply it.
                webApp.WebConfigModifications.Add(mod);
            }

            // And apply the changes:
            webApp.Update();
            // Update runs first so that the applied set includes the entries just added to the
            // collection.
            webApp.WebService.ApplyWebConfigModifications();
        }

        private static void RemoveWebConfigEntries(SPWebApplication webApp, string ownerTag)
        {
            // Don't edit collection while enumerating:
            Collection<SPWebConfigModification> mods = webApp.WebConfigModifications;
            // Matching entries are gathered here first and removed in a second loop.
            Collection<SPWebConfigModification> removals = new Collection<SPWebConfigModification>();

            // The count is read once before the loop; the collection is not changed inside this
            // loop.
            for (int count = mods.Count, i = 0; i < count; i++)
            {
                SPWebConfigModification mod = mods[i];
                // Owner comparison is an exact, case-sensitive string match.
                if (mod.Owner == ownerTag) removals.Add(mod);
            }

            // When nothing matched, the update and the web.config push are skipped entirely.
            if (removals.Count > 0)
            {
                foreach (SPWebConfigModification removal in removals)
                {
                    webApp.WebConfigModifications.Remove(removal);
                }

                // And apply the changes:
                webApp.Update();
                webApp.WebService.ApplyWebConfigModifications();
            }
        }
    }
}
