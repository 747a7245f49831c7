<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Init(object sender, EventArgs e)
	{
		Progress.LocalizationFile = Request.QueryString["file"];
	}
</script>
<html><body><form runat="server"><dt:FileUploadProgress ID="Progress" runat="server" ShowUploadedFiles="true" /></form></body></html>
