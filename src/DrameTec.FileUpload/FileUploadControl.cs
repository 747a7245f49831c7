/*
 * Renders an upload progress panel as HTML and registers a startup script that builds a
 * client-side DrameTec.FileUploadProgress object from the control's settings. Render gets an
 * access key from UploadProgressModule using the AllowedFileFormats collection. It writes that key
 * into a hidden input and passes the same key to the script constructor, along with a handler URL
 * taken from the current request path, the refresh period, the client callback names and the
 * extension/size list. In design mode, as Design() reports it, the spans show sample values;
 * otherwise they stay empty for the script to fill. Format checks each extension and lower-cases
 * it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Collections;
using System.ComponentModel.Design;
using System.Text.RegularExpressions;


namespace DrameTec.FileUpload{
  /// <summary>
  /// Nested markup such as the AllowedFileFormats element is parsed into properties, not child
  /// controls. INamingContainer scopes the ClientID values that Render builds every element id
  /// from.
  /// </summary>
  [PersistChildren(false)]
  [ParseChildren(true)]
  [ValidationProperty("Content")]
  public class FileUploadProgress : System.Web.UI.Control, System.Web.UI.INamingContainer
  {
    /// <summary>
    /// Written into the HTML comments around the rendered panel and exposed through the static
    /// Version property.
    /// </summary>
    private const string _version = "1.7.0109.1";

    /// <summary>
    /// Created lazily by the AllowedFileFormats getter, so that property never returns null.
    /// </summary>
    private AllowedFileFormats _AllowedFileFormats;

    public static string Version
    {
      get{return _version;}
    }

    /// <summary>
    /// Treats the control as being in design mode when there is no HttpContext. Otherwise it uses
    /// Site.DesignMode when the control is sited, and false when it is not. If any of these lookups
    /// throws, it answers true. Render calls this many times, and every call depends on the same
    /// inputs.
    /// </summary>
    private bool Design()
    {
      try
      {
          bool _Design = false;

          if (Context == null){
              _Design = true;
          }
          else if ( Site != null ){
              _Design = Site.DesignMode;
          }
          else{
              _Design = false;
          }

          return _Design;
      }
      catch {
        return true;
      }
    }

    [NotifyParentProperty(true), Description("AllowedFileFormats collection.")]
    [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public AllowedFileFormats AllowedFileFormats
    {
      get   {
        if ( _AllowedFileFormats == null )
          _AllowedFileFormats = new AllowedFileFormats();

        return _AllowedFileFormats;
      }
    }


    /// <summary>
    /// When false, the main div starts with display:none and takes no room. When true, it starts
    /// with visibility:hidden, which keeps its layout space.
    /// </summary>
    private   bool _PreservePlace = false;
    
    [Description("Preserve Space for control or not")]
    [Category("Behavior"), Bindable(true)]
    public bool PreservePlace
    {
      get{return _PreservePlace;}
      set{_PreservePlace = value;}
    }

    /// <summary>
    /// Alias of PreservePlace; both properties read and write the same _PreservePlace field.
    /// </summary>
    [Description("Preserve Space for control or not")]
    [Category("Behavior"), Bindable(true)]
    public bool PreserveSpace
    {
      get { return PreservePlace; }
      set { PreservePlace = value; }
    }
    
    private   bool _ShowUploadedFiles = false;
    
    [Description("Show or not uploaded files list inside this Control")]
    [Category("Behavior"), Bindable(true)]
    public bool ShowUploadedFiles
    {
      get{return _ShowUploadedFiles;}
      set{_ShowUploadedFiles = value;}
    }
    
    /// <summary>
    /// Passed unchanged to the client constructor as a bare numeric argument.
    /// </summary>
    private   int _RefreshPeriod = 100;
    
    [Description("Refresh period for getting current uploading status")]
    [Category("Behavior"), Bindable(true)]
    public int RefreshPeriod
    {
      get{return _RefreshPeriod;}
      set{_RefreshPeriod = value;}
    }

    /// <summary>
    /// Callback values are inserted into the startup script as raw script expressions, not quoted
    /// strings. An empty value becomes null.
    /// </summary>
    private   string _OnClientProgressRefreshed = "";
    
    [Description("Client-side function called on every UploadFileProgress refreshing")]
    [Category("Behavior"), Bindable(true)]
    public string OnClientProgressRefreshed
    {
      get{return _OnClientProgressRefreshed;}
      set{_OnClientProgressRefreshed = value;}
    }

    private   string _OnClientProgressStopped = "";
    
    [Description("Client-side function called before UploadFileProgress closed")]
    [Category("Behavior"), Bindable(true)]
    public string OnClientProgressStopped
    {
      get{return _OnClientProgressStopped;}
      set{_OnClientProgressStopped = value;}
    }

    /// <summary>
    /// Unlike the callbacks, this value is passed to the client constructor as a quoted string.
    /// </summary>
    private   string _FormClientID = "";
    
    [Description("Client ID of Form where File Uploading Progress should be registered")]
    [Category("Behavior"), Bindable(true)]
    public string FormClientID
    {
      get{return _FormClientID;}
      set{_FormClientID = value;}
    }

    private   string _OnClientProgressStarted = "";
    
    [Description("Client-side function called before UploadFileProgress opened")]
    [Category("Behavior"), Bindable(true)]
    public string OnClientProgressStarted
    {
      get{return _OnClientProgressStarted;}
      set{_OnClientProgressStarted = value;}
    }

    private   string _OnClientSubmitting = "";
    
    [Description("Client-side function called on Form submitting")]
    [Category("Behavior"), Bindable(true)]
    public string OnClientSubmitting
    {
      get{return _OnClientSubmitting;}
      set{_OnClientSubmitting = value;}
    }

    private   string _OnClientFileRejected = "";
    
    [Description("Client-side function called on file rejected (size limitation)")]
    [Category("Behavior"), Bindable(true)]
    public string OnClientFileRejected
    {
      get{return _OnClientFileRejected;}
      set{_OnClientFileRejected = value;}
    }

    private   string _OnClientFileCleared = "";
    
    [Description("Client-side function called on file cleared (Extension limitation)")]
    [Category("Behavior"), Bindable(true)]
    public string OnClientFileCleared
    {
      get{return _OnClientFileCleared;}
      set{_OnClientFileCleared = value;}
    }


    private   string _LocalizationFile = ""; 

    [Description("Localization File Name")]
    [Category("Appearance"), Bindable(true)]
    public string LocalizationFile
    {
      get{return _LocalizationFile;}
      set
      {
        // Resolves app-relative paths, then removes a cookieless-session segment of the form
        // (S(id))/. For example, /app/(S(abc123))/loc.xml is stored as /app/loc.xml.
        string v = ResolveUrl(value);

        Regex regexKillSession = new Regex(@"(\(S\([A-Za-z0-9_]+\)\)/)",RegexOptions.Compiled);

        v = regexKillSession.Replace(v, "");

        _LocalizationFile = v;
      }
    }

    private   string _StyleFile = ""; 
    
    [Description("Style File Name")]
    [Category("Appearance"), Bindable(true)]
    public string StyleFile
    {
      get{return _StyleFile;}
      set
      {
        // Same resolving and session-segment stripping as LocalizationFile. An empty StyleFile
        // makes Render link the embedded Style.css resource instead.
        string v = ResolveUrl(value);

        Regex regexKillSession = new Regex(@"(\(S\([A-Za-z0-9_]+\)\)/)",RegexOptions.Compiled);

        v = regexKillSession.Replace(v, "");

        _StyleFile = v;
      }
    }
    
    /// <summary>
    /// May contain the %HOURS%, %MINUTES% and %SECONDS% placeholders used by getDesignTime. It is
    /// passed quoted to the client, or as null when empty.
    /// </summary>
    private   string _TimeFormat = "";
    
    [Description("Time Format")]
    [Category("Appearance"), Bindable(true)]
    public string TimeFormat
    {
      get{return _TimeFormat;}
      set{_TimeFormat = value;}
    }

    protected override void OnLoad(EventArgs e)
    {
    }

    protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
      // Rendering throws before writing anything whenever Modules.ExpiredLast() returns true.
      if (Modules.ExpiredLast()){
        throw new Exception("Obout FileUploadProgress Expired");
      }

      string accessKey = "1234567890";
      // If GetAccessKey throws, the preset literal stays in accessKey and goes into both the
      // hidden input and the script.
      try
      {
        accessKey = UploadProgressModule.GetAccessKey(this.AllowedFileFormats);
      }
      catch
      {
      }
		  // Throws unless the control sits inside a server-side form.
		  Page.VerifyRenderingInServerForm(this);

      string styleFileName = (StyleFile.Length > 0)?
        StyleFile
        :
        Page.ClientScript.GetWebResourceUrl(GetType(),"DrameTec.FileUpload.Resources.Style.css");

      // Group 1 captures everything up to the last slash. So /app/sub/page.aspx becomes
      // /app/sub/DrameTec.UploadProgressHandler.aspx, addressing the handler in the current page's
      // folder.
      Regex regexPath = new Regex(@"((?:[^/]*/)*)(\S+)",RegexOptions.Compiled);

      string handlerFileName = "";
      // Skipped in design mode, where there is no request path to use, so the handler URL stays
      // empty.
      if ( ! Design() )
        handlerFileName = regexPath.Replace(Page.Request.Path, "$1DrameTec.UploadProgressHandler.aspx");

      // Supplies the label texts; each Get call passes a key and a default English text.
      FieldsReader fieldsReader = new FieldsReader(Page, LocalizationFile, Design());

		  writer.Write("\n\n<!--  obout FileUploadProgress component  version "+Version+"   www.vendor.example    -->\n\n");
      // The script include and stylesheet link are written once per page. The empty client script
      // block registered under this key serves only as a marker, so later instances of the control
      // skip them.
      if (! Page.ClientScript.IsClientScriptBlockRegistered("oboutFileUploadProgress"))
      {
        Page.ClientScript.RegisterClientScriptBlock(GetType(), "oboutFileUploadProgress","");
        writer.Write("<script type=\"text/javascript\" src=\""+Page.ClientScript.GetWebResourceUrl(GetType(),"DrameTec.FileUpload.Resources.obfus.ClientSide.js")+"\"></script>");
        writer.Write("<link rel=\"stylesheet\" href=\""+styleFileName+"\" media=\"all\" />");
      }
      if (! Design())
      {
        writer.Write("<img id=\""+ClientID+"_ProgressImage\" style=\"display: none;\">");
				writer.Write("<img id=\""+ClientID+"_RemainderImage\" style=\"display: none;\">");
      }

      // The field name includes ClientID, so several controls on one page post separate keys.
      writer.Write("<input type=\"hidden\" name=\"__DrameTecFileUploadKey__"+ClientID+"\" id=\"__DrameTecFileUploadKey__"+ClientID+"\" value=\""+accessKey+"\" >");

      writer.Write("<div id=\""+ClientID+"\" style=\"");
      if (! Design())
      {
        if (! PreservePlace)
				{
          writer.Write("display:none;");
				}
        else
				{
          writer.Write("visibility:hidden;");
				}
      }
      writer.Write("\" class=\"FileUploadProgress_MainDiv\">");
      writer.Write("<div class=\"FileUploadProgress_Bar\">");

      // In design mode the bar is drawn at a fixed 50% width. It gets the embedded progress.gif
      // background only when no custom style file supplies one.
      if (! Design()){
        writer.Write("<div class=\"FileUploadProgress_ProgressBar\" id=\""+ClientID+"_PrimaryProgress\"></div>");
      }
      else{
        writer.Write("<div class=\"FileUploadProgress_ProgressBar\" style=\"width:50%;");
        if (StyleFile.Length == 0)
          writer.Write(" background-image: url(" + Page.ClientScript.GetWebResourceUrl(GetType(), "DrameTec.FileUpload.Resources.progress.gif") + ");");
        writer.Write("\"></div>");
      }

			writer.Write("<div id=\""+ClientID+"_PrimaryRemainder\"></div>");

      writer.Write("</div>");



      writer.Write("<div class=\"FileUploadProgress_Primary\">");
			writer.Write(fieldsReader.Get("uploaded","Uploaded"));
      // Design mode shows sample figures; at run time these spans stay empty for the client script
      // to fill.
      writer.Write("&nbsp<span id=\""+ClientID+"_PrimaryPercent\">"+((Design())?"50":"")+"</span>%");
      writer.Write("&nbsp;(<span id=\""+ClientID+"_PrimaryValue\">"+((Design())?"50b":"")+"</span>)");


			writer.Write("&nbsp;");
			writer.Write(fieldsReader.Get("total","Total"));
      writer.Write("&nbsp;<span id=\""+ClientID+"_PrimaryTotal\">"+((Design())?"100b":"")+"</span>");
      writer.Write("</div>");


      writer.Write("<div id=\""+ClientID+"_SecondaryPanel\" class=\"FileUploadProgress_Secondary\">");
      writer.Write(fieldsReader.Get("uploaded","Uploaded"));
      writer.Write("&nbsp;<span id=\""+ClientID+"_SecondaryValue\">"+((Design())?"1":"")+"</span>&nbsp;<span id=\""+ClientID+"_FilesWord\">"+((Design())?"":fieldsReader.Get("files","files"))+"</span><span id=\""+ClientID+"_FileWord\">"+fieldsReader.Get("file","file")+"</span>&nbsp;"+fieldsReader.Get("from","from"));
      writer.Write("&nbsp;<span id=\""+ClientID+"_SecondaryTotal\">"+((Design())?"2":"")+"</span>");
      writer.Write("</div>");


			writer.Write("<div class=\"FileUploadProgress_Current\">");
      writer.Write("<span id=\""+ClientID+"_Uploading\">"+fieldsReader.Get("uploading-file","Uploading file")+"</span>");
      writer.Write("<span id=\""+ClientID+"_Uploaded\">"+((Design())?"":fieldsReader.Get("last-uploaded-file","Last uploaded file"))+"</span>");
      writer.Write(":&nbsp;<span id=\""+ClientID+"_CurrentOperationText\">"+((Design())?"text.txt":"")+"</span>");
      writer.Write("</div>");


			writer.Write("<div class=\"FileUploadProgress_Status\">");
      writer.Write(fieldsReader.Get("elapsed-time","Elapsed time")+":&nbsp;<span id=\""+ClientID+"_TimeElapsed\">"+((Design())?getDesignTime():"")+"</span>");
      writer.Write("&nbsp;"+fieldsReader.Get("estimated-time","Estimated time")+":&nbsp;<span id=\""+ClientID+"_TimeEstimated\">"+((Design())?getDesignTime():"")+"</span>");
      writer.Write("&nbsp;"+fieldsReader.Get("speed","Speed")+":&nbsp;<span id=\""+ClientID+"_Speed\"></span>"+((Design())?"100Kb/s":"")+"");
			writer.Write("</div>");


      // Hidden template spans and an empty table are rendered only when the uploaded-files list is
      // enabled.
      if (ShowUploadedFiles)
      {
        writer.Write("<span id=\""+ClientID+"_SessionLost\" style=\"display:none;\">&nbsp;&nbsp;("+fieldsReader.Get("session-lost","Session lost")+")</span>");
        writer.Write("<span id=\""+ClientID+"_UploadedListFileCanceled\" style=\"display:none;\">&nbsp;&nbsp;"+fieldsReader.Get("rejected","rejected")+"</span>");
        writer.Write("<span id=\""+ClientID+"_UploadedListFileText\" style=\"display:none;\">&nbsp;&nbsp;"+fieldsReader.Get("uploaded","Uploaded").ToLower()+"</span>");
        writer.Write("<table id=\""+ClientID+"_UploadedListTable\" class=\"FileUploadProgress_UploadedListTable\" border=0 cellPadding=0 cellSpacing=0 ></table>");
      }

			writer.Write("</div>");

      writer.Write("\n\n<!--  obout FileUploadProgress component  version "+Version+"   www.vendor.example    -->\n\n");


      // Registered once per ClientID and never in design mode. The argument order below must match
      // the client constructor: id, key, image URL, handler URL, period, form id, four callbacks,
      // two booleans, time format, rejected callback, format list, cleared callback.
      if (! Design() && ! Page.ClientScript.IsStartupScriptRegistered(ClientID+"_script"))
      {
        StringBuilder text = new StringBuilder();

			  text.Append("<script type=\"text/javascript\">var "+ClientID+"_obj = new DrameTec.FileUploadProgress(");
        text.Append("\""+ClientID+"\",");
        text.Append("\""+accessKey+"\",");
      	text.Append("\""+Page.ClientScript.GetWebResourceUrl(GetType(), "DrameTec.FileUpload.Resources.progress.gif")+"\",");
				text.Append("\""+handlerFileName+"\",");
				text.Append(RefreshPeriod.ToString()+",");
				text.Append("\""+FormClientID+"\",");
        text.Append((OnClientProgressRefreshed.Length==0?"null":OnClientProgressRefreshed)+",");
        text.Append((OnClientSubmitting.Length==0?"null":OnClientSubmitting)+",");
        text.Append((OnClientProgressStarted.Length==0?"null":OnClientProgressStarted)+",");
        text.Append((OnClientProgressStopped.Length==0?"null":OnClientProgressStopped)+",");
				// bool.ToString gives True or False, so it is lower-cased to become a script
				// literal.
				text.Append(ShowUploadedFiles.ToString().ToLower()+",");
        text.Append(PreservePlace.ToString().ToLower() + ",");
				text.Append((TimeFormat.Length > 0 ? ("\"" + TimeFormat + "\"") : "null") + ",");
				text.Append((OnClientFileRejected.Length==0?"null":OnClientFileRejected)+",");
      	text.Append("[");
				// Formats with an empty Ext are skipped, and j counts written entries so commas go
				// only between them. For example, jpg/1000, an empty entry and png/-1 produce
				// [["jpg",1000],["png",-1]].
				int j = 0;
				for ( int i = 0; i < AllowedFileFormats.Count; i++ )
				{
          Format format = AllowedFileFormats[i];
					if( format.Ext.Length > 0 )
					{
						if (j>0) text.Append(",");
						text.Append("[");
						text.Append("\""+format.Ext.ToLower()+"\","+format.MaxByteSize.ToString());
						text.Append("]");
						j++;
					}
				}
				text.Append("],");
        text.Append((OnClientFileCleared.Length==0?"null":OnClientFileCleared));
        text.Append(");");


        // When Modules.Expired() returns true, the startup script also shows an alert after
        // creating the object.
        if (Modules.Expired()){
			    text.Append("alert(\"Obout FileUploadProgress Expired\");");
        }
        text.Append("</script>");

        Page.ClientScript.RegisterStartupScript(GetType(), ClientID+"_script",text.ToString());
      }


      writer.Flush();
		}

    private string getDesignTime()
    {
      // With no TimeFormat the default pattern applies, so the sample reads 00:00:10s. A
      // TimeFormat of %MINUTES%m would give 00m.
      string str = TimeFormat;
      if(str.Length == 0)
        str = "%HOURS%:%MINUTES%:%SECONDS%s";
      Regex regexPlaceholder = new Regex("%HOURS%", RegexOptions.Compiled);
      str = regexPlaceholder.Replace(str, "00");
      regexPlaceholder = new Regex("%MINUTES%", RegexOptions.Compiled);
      str = regexPlaceholder.Replace(str, "00");
      regexPlaceholder = new Regex("%SECONDS%", RegexOptions.Compiled);
			str = regexPlaceholder.Replace(str, "10");
      return str;
    }

  }

  
  
  /// <summary>
  /// Items are stored untyped and cast back to Format by the indexer. Add returns the index of the
  /// new item.
  /// </summary>
  public class AllowedFileFormats : System.Collections.CollectionBase{
    public int Add (Format i){
		  return List.Add(i);
	  }

    public void Remove (int i){
		  List.RemoveAt(i);
	  }

    public Format this[int index]	{
      get {
        return (Format)List[index];
      }
    }
  }

  public class Format{
    private string _Ext = "";


    public string Ext
    {
      get{return _Ext;}
      set
      {
        // A value containing &, ?, =, \, / or a double quote throws; otherwise it is stored
        // lower-cased, so JPG becomes jpg. A null value throws on the first IndexOf call.
        if (value.IndexOf('&')>=0 || value.IndexOf('?')>=0 || value.IndexOf('=')>=0 ||
          value.IndexOf('\\')>=0 || value.IndexOf('/')>=0 ||
          value.IndexOf('\"')>=0
          ){
          throw new Exception("Not correct character in file's extension");
        }
        _Ext = value.ToLower();
      }
    }
    /// <summary>
    /// The -1 default is written as-is into the client format list.
    /// </summary>
    private long _MaxByteSize = -1;

    public long MaxByteSize
    {
      get{return _MaxByteSize;}
      set{_MaxByteSize = value;}
    }
  }
}
