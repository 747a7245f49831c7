<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		if (Request.HttpMethod != "POST")
			return;
		System.Text.StringBuilder list = new System.Text.StringBuilder("<ul id=\"received\">");
		foreach (string name in Request.Files)
		{
			HttpPostedFile file = Request.Files[name];
			if (file.FileName.Length == 0)
				continue;
			list.Append("<li>" + Server.HtmlEncode(name + ": " + file.FileName + " (" + file.ContentLength + " bytes)") + "</li>");
		}
		list.Append("<li>" + Server.HtmlEncode("Text: " + Request.Form["Text"]) + "</li></ul>");
		Received.Text = list.ToString();
	}
</script>
<!DOCTYPE html>
<html>
<head><title>DrameTec.FileUpload example</title></head>
<body>
	<form id="form1" runat="server" enctype="multipart/form-data">
		<p>Text: <input type="text" name="Text" /></p>
		<p><input type="file" name="File1" /> <input type="file" name="File2" /></p>
		<p><input type="submit" value="Upload" /></p>
		<dt:FileUploadProgress ID="Progress" runat="server" ShowUploadedFiles="true">
			<AllowedFileFormats>
				<dt:Format Ext="txt" MaxByteSize="1000" />
				<dt:Format Ext="bin" />
			</AllowedFileFormats>
		</dt:FileUploadProgress>
		<dt:StatusPanel ID="Status" runat="server">Text files up to 1000 bytes and bin files of any size.</dt:StatusPanel>
		<asp:Literal ID="Received" runat="server" />
	</form>
</body>
</html>
