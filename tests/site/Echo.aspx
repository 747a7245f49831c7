<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		Response.BinaryWrite(Request.BinaryRead(Request.TotalBytes));
		Response.End();
	}
</script>
