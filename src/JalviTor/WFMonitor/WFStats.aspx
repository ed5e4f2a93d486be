<%@ Page Language="C#" AutoEventWireup="true" Inherits="JalviTor.WFMonitor.WFStats" %>
<%@ Register TagPrefix="telerik" Namespace="Telerik.Web.UI" Assembly="Telerik.Web.UI" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Workflow Monitor</title>
    <script type="text/javascript" src="/_layouts/15/sp.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <input type="hidden" id="OperateTo" name="OperateTo" />
        <input type="hidden" id="Datafile" name="Datafile" />
        <telerik:RadCodeBlock ID="RadCodeBlock1" runat="server">
            <script type="text/javascript">
                var WFStats = {
                    exportDataUrl: location.protocol + '//' + location.host,
                    exportDataCookie: 'WFStatsExport',
                    operationUrl: location.pathname
                };

                function ExportData(url, type, cookie) {
                    window.location.href = url + '?ExportTo=Export&Datafile=' + encodeURIComponent(type);
                }

                function GetSelectedRows() {
                    var boxes = document.getElementsByName('<%= RadGrid1.UniqueID %>$sel');
                    return Array.prototype.filter.call(boxes, function (box) { return box.checked; });
                }

                // The Stop / Resume dialog's callback: on OK, posts the operation with the grid's selection.
                function operationCompleted(result, value) {
                    if (result != SP.UI.DialogResult.OK) return;
                    document.getElementById('OperateTo').value = 'Operate';
                    document.getElementById('Datafile').value = /Resume/.test(value) ? 'Resume' : 'Stop';
                    document.forms[0].submit();
                }
            </script>
        </telerik:RadCodeBlock>
        <telerik:RadAjaxManager ID="RadAjaxManager1" runat="server" />
        <telerik:RadGrid ID="RadGrid1" runat="server" OnNeedDataSource="RadGrid1_NeedDataSource">
            <MasterTableView DataKeyNames="ID,WebId" />
        </telerik:RadGrid>
    </form>
</body>
</html>
