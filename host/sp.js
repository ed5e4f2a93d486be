// Stand-in for SharePoint's client script that the layouts pages call: the page context and a modal dialog
// that asks the user to confirm and tells the callback OK or Cancel, with the dialog's title as its value.
var _spPageContextInfo = { webServerRelativeUrl: location.pathname.substring(0, location.pathname.indexOf('/_layouts')) };
var SP = { UI: { DialogResult: { cancel: 0, OK: 1 }, ModalDialog: {
    showModalDialog: function (options) {
        var result = confirm(options.title + '?') ? SP.UI.DialogResult.OK : SP.UI.DialogResult.cancel;
        options.dialogReturnValueCallback(result, options.title);
    }
} } };
