using System;
using System.Web;
using System.Web.UI;

[assembly: System.Security.AllowPartiallyTrustedCallers()]
namespace DrameTec.FileUpload
{
  internal class Modules
  {
    private static bool expiredVersion = false;
    internal static bool ExpiredLast()
    {
      if ( !expiredVersion )
        return false;
      DateTime deDate = new DateTime( 2008, 5, 20 );
      if ( DateTime.Compare( DateTime.Now, deDate ) >= 0 )
        return true;

      return false;
    }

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
