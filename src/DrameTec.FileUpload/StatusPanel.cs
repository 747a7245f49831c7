/*
 * Renders the panel as a div whose id is the control's ClientID, wrapped in marker comments, and
 * ties it to client-side script. The shared script file is written inline once per page, guarded
 * by an empty registered block used as a flag. Each instance then registers a startup script,
 * keyed by its ClientID, that constructs the client object for its div.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DrameTec.FileUpload
{
	[
		DefaultProperty("StatusPanel"),
		ToolboxData("<{0}:StatusPanel runat=\"server\">[StatusPanel]</{0}:StatusPanel>")
	]
	public class StatusPanel : System.Web.UI.Control, System.Web.UI.INamingContainer
	{
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			// Throws during rendering if the control is not inside a runat=server form.
			Page.VerifyRenderingInServerForm(this);

			writer.Write("\n\n<!--  obout StatusPanel version "+FileUploadProgress.Version+"   www.vendor.example    -->\n\n");
      if (! Page.ClientScript.IsClientScriptBlockRegistered("oboutStatusPanel"))
      {
        // The empty block acts only as a marker, so later panels on the same page skip writing the
        // script tag again.
        Page.ClientScript.RegisterClientScriptBlock(GetType(), "oboutStatusPanel","");
        writer.Write("<script type=\"text/javascript\" src=\""+Page.ClientScript.GetWebResourceUrl(GetType(),"DrameTec.StatusPanel.Resources.obfus.ClientSide.js")+"\"></script>");
      }


      writer.Write("\n<div id=\"{0}\">", ClientID);
      // Child controls render inside the div that the client object is given by id.
      base.Render(writer);
      writer.Write("\n</div>");


      if (! Page.ClientScript.IsStartupScriptRegistered(ClientID+"_script"))
      {
        StringBuilder text = new StringBuilder();
			  text.Append("<script type=\"text/javascript\">new DrameTec.StatusPanel.Instance(");

        text.Append("\""+ClientID+"\"");

        text.Append(");");

        text.Append("</script>");

        // Startup scripts are emitted near the end of the form, after this div is already in the
        // markup.
        Page.ClientScript.RegisterStartupScript(GetType(), ClientID+"_script",text.ToString());
      }

			writer.Write("\n\n<!--  obout StatusPanel version "+FileUploadProgress.Version+"   www.vendor.example    -->\n\n");
		}
	}
}
