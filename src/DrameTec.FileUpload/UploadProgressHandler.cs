/*
 * Answers progress polls: it reads an upload key from the query string and asks
 * UploadProgressModule for the totals, counts, current file name, uploaded list, current header
 * and exception recorded under that key. It writes these back as script statements that assign
 * fields of this.Uploaded. After answering, it marks the key as polled, and once an exception is
 * recorded or all bytes have arrived, it sets a blocker flag for the key. JsString escapes text
 * values so they fit inside double-quoted script strings.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Text;
namespace DrameTec.FileUpload
{
	public class UploadProgressHandler : IHttpHandler{        
		/// <summary>
		/// Reusable because the handler keeps no per-request state in fields.
		/// </summary>
		bool IHttpHandler.IsReusable{get{return(true);}}

		/// <summary>
		/// Null becomes an empty string. Angle brackets become \x3c and \x3e so a value containing
		/// &lt;/script&gt; cannot end a surrounding script element. U+2028 and U+2029 are escaped
		/// because script engines can treat them as line ends inside strings. For example, a"b&lt;c
		/// becomes a\"b\x3cc.
		/// </summary>
		private static string JsString(string s) {
			if (s == null) return "";
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s) {
				switch (c) {
					case '\\': sb.Append("\\\\"); break;
					case '"': sb.Append("\\\""); break;
					case '\'': sb.Append("\\'"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '<': sb.Append("\\x3c"); break;
					case '>': sb.Append("\\x3e"); break;
					case '\u2028': sb.Append("\\u2028"); break;
					case '\u2029': sb.Append("\\u2029"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		void IHttpHandler.ProcessRequest (HttpContext context) {
			HttpRequest  r = context.Request;
			HttpResponse w = context.Response;

      string keyString = r.QueryString["DrameTecFileUploadSessionId"];
      // When Modules.ExpiredLast() returns true, only a zero request size is reported, wrapped in
      // try/catch on the client.
      if (Modules.ExpiredLast()){
        w.Write( "try{this.Uploaded.RequestSize = 0;}catch(e){}" );
      }
      else
      try{
        w.Write( "this.Uploaded.RequestSize = " + UploadProgressModule.GetTotalSize(keyString).ToString() + ";\n\r"  );
        w.Write( "this.Uploaded.Bytes = " + UploadProgressModule.GetCurrentSize(keyString).ToString() + ";\n\r"  );
        w.Write( "this.Uploaded.FilesCount = " + UploadProgressModule.GetCurrentFileNumber(keyString).ToString() + ";\n\r"  );
        w.Write( "this.Uploaded.CurrentFileName = \"" + JsString(UploadProgressModule.GetCurrentFileName(keyString)) + "\";\n\r"  );
        w.Write( "this.Uploaded.UploadedList = \"" + JsString(UploadProgressModule.GetUploadedList(keyString)) + "\";\n\r");
        // Header line breaks become <br> and carriage returns are dropped before escaping.
        w.Write( "this.Uploaded.CurrentFileHeader = \"" + JsString(UploadProgressModule.GetCurrentFileHeader(keyString).Replace("\n","<br>").Replace("\r","")) + "\";\n\r");
        w.Write( "this.Uploaded.CurrentException = \"" + JsString(UploadProgressModule.GetCurrentException(keyString)) + "\";\n\r");
        UploadProgressModule.SetPoller(keyString,"1");
        // The blocker is set on an error, or when a non-zero total equals the bytes received. For
        // example, 5000 of 5000 sets it, but 0 of 0 means the upload has not begun, so it does
        // not.
        if (UploadProgressModule.GetCurrentException(keyString).Length > 0)
          UploadProgressModule.SetBlocker(keyString,"1");
        else if (UploadProgressModule.GetTotalSize(keyString) > 0 && UploadProgressModule.GetTotalSize(keyString) == UploadProgressModule.GetCurrentSize(keyString))//0: not begun
          UploadProgressModule.SetBlocker(keyString,"1");
      }catch{
        // Any failure in the lookups reports a zero request size instead of partial data.
        w.Write("try{this.Uploaded.RequestSize = 0;}catch(e){}");
      }
      // Ends the response so nothing further is appended after the script.
      w.End();
		}
	}
}
