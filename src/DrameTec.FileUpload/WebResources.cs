/*
 * Declares the embedded stylesheet, image and two client scripts that controls fetch through
 * GetWebResourceUrl, and allows partially trusted callers. Modules holds two time-based checks
 * gated by one static flag.
 */
using System;
using System.Web;
using System.Web.UI;

[assembly: System.Security.AllowPartiallyTrustedCallers()]
[assembly: WebResource("DrameTec.FileUpload.Resources.Style.css", "text/css")]
[assembly: WebResource("DrameTec.FileUpload.Resources.progress.gif", "image/gif")]
[assembly: WebResource("DrameTec.FileUpload.Resources.obfus.ClientSide.js", "text/javascript")]
[assembly: WebResource("DrameTec.StatusPanel.Resources.obfus.ClientSide.js", "text/javascript")]
namespace DrameTec.FileUpload
{
  internal class Modules
  {
    private static bool expiredVersion = false;
    /// <summary>
    /// Returns true only when expiredVersion is set and the current local time has reached a fixed
    /// cutoff; with the flag false as initialised, it returns false without reading the clock.
    /// </summary>
    internal static bool ExpiredLast()
    {
      if ( !expiredVersion )
        return false;
      DateTime deDate = new DateTime( 2008, 5, 20 );
      if ( DateTime.Compare( DateTime.Now, deDate ) >= 0 )
        return true;

      return false;
    }

    /// <summary>
    /// Uses the same flag as ExpiredLast but an earlier cutoff, so once the flag is set this check
    /// turns true first.
    /// </summary>
    internal static bool Expired()
    {
      if ( !expiredVersion )
        return false;
      DateTime deDate = new DateTime( 2008, 4, 8 );
      if ( DateTime.Compare( DateTime.Now, deDate ) >= 0 )
        return true;
      return false;
    }
  }
}
