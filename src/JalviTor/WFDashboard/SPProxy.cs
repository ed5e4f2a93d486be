/*
 * Cancels a SharePoint workflow instance and can start it again from its original association.
 * CancelWf and RestartWf both wrap WfUpdate. They send any exception to the trace log instead of
 * rethrowing, so a caller looping over several instances carries on past one that fails.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace JalviTor.WFDashboard
{
	class SPProxy
	{
		static void WfUpdate(Guid webId, Guid wfId, bool needRestart)
        {
            var ctx = SPContext.Current;
            // Without a SharePoint request context the method returns at once and nothing is
            // logged.
            if (ctx == null) return;
            using (var currentWeb = ctx.Site.OpenWeb(webId))
            {
                var wfMgr = ctx.Site.WorkflowManager;
                var wfObj = new SPWorkflow(currentWeb, wfId);  // get workflow object by id
                // cancel the workflow
                SPWorkflowManager.CancelWorkflow(wfObj);
                // A list-item workflow restarts on the same item, using the list association found
                // by base ID and passing that association's current data.
                if (needRestart && wfObj.ParentItem != null)
                {
                    // restart workflow
                    var assoc = wfObj.ParentList.WorkflowAssociations.GetAssociationByBaseID(wfObj.ParentAssociation.BaseId);
                    wfMgr.StartWorkflow(wfObj.ParentItem, assoc, assoc.AssociationData, true);
                }
                // A site workflow has no parent item, so it restarts on the web asynchronously and
                // reuses the association data of the cancelled instance.
                if (needRestart && wfObj.ParentItem == null)
                {
                    var assoc = wfObj.ParentWeb.WorkflowAssociations.GetAssociationByBaseID(wfObj.ParentAssociation.BaseId);
                    wfMgr.StartWorkflow(wfObj.ParentWeb, assoc, wfObj.ParentAssociation.AssociationData, SPWorkflowRunOptions.Asynchronous);
                }
            }
		}
		
		public static void CancelWf(Guid webId, Guid wfId)
		{
			try
            {
				WfUpdate(webId, wfId, false);
			}
            catch (Exception ex)
            {
			    // The trace category is built inline here rather than taken from LoggingService.
			    SPDiagnosticsService.Local.WriteTrace(
			        0,
			        new SPDiagnosticsCategory("JalviTor Workflow Dashboard", TraceSeverity.Unexpected, EventSeverity.Error),
			        TraceSeverity.Unexpected, // force logging
			        ex.Message,
			        ex.StackTrace);
			}
		}
		
		public static void RestartWf(Guid webId, Guid wfId)
		{
			try
            {
				WfUpdate(webId, wfId, true);
			}
            catch (Exception ex)
            {
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory("JalviTor Workflow Dashboard", TraceSeverity.Unexpected, EventSeverity.Error),
                    TraceSeverity.Unexpected, // force logging
                    ex.Message,
                    ex.StackTrace);
			}
        }
    }
}
