<%@ Page Language="C#" AutoEventWireup="true" Inherits="JalviTor.WFDashboard.Stats" %>
<%@ Register TagPrefix="telerik" Namespace="Telerik.Web.UI" Assembly="Telerik.Web.UI" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Workflow Dashboard</title>
</head>
<body>
    <form id="form1" runat="server">
        <telerik:RadCodeBlock ID="RadCodeBlock1" runat="server">
            <script type="text/javascript">
                function GroupOperation(target, argument) {
                    __doPostBack(target, argument);
                }
            </script>
        </telerik:RadCodeBlock>
        <telerik:RadAjaxManager ID="RadAjaxManager1" runat="server" />
        <telerik:RadGrid ID="RadGrid1" runat="server" OnNeedDataSource="RadGrid1_NeedDataSource" OnPreRender="RadGrid1_PreRender">
            <MasterTableView DataKeyNames="ID,WebId" />
        </telerik:RadGrid>
    </form>
</body>
</html>
