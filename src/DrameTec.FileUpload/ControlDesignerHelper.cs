using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections;
using EnvDTE;

namespace DrameTec.FileUpload
{
	/// <summary>
	/// This class is an alternative to grabbing the web page and control properties 
	/// in design time (bug in VS).
	/// Use this class in your toolbox controls to get the actual 
	/// web page path (not the design time path).
	/// </summary>

	public class ControlDesignerHelper
	{
		// from the ROT
        [DllImport("ole32.DLL")]
        private static extern int GetRunningObjectTable(int reserved,
          out System.Runtime.InteropServices.UCOMIRunningObjectTable prot);

        [DllImport("ole32.DLL")]
        private static extern int CreateBindCtx(
          int reserved, out System.Runtime.InteropServices.UCOMIBindCtx ppbc);

		// MSDEV
		private EnvDTE.DTE _oDTE;
	  
		// hashtable contennt
		private Hashtable ProjectPropertiesHashTable = new Hashtable();

		// constructor
		public ControlDesignerHelper()
		{
			init();
		}

		// destructor
		~ControlDesignerHelper()
		{
			_oDTE = null;
		}

		// this method is interrogated by the control when needed
		private string ProjectProperties( string key )
		{
			if( ProjectPropertiesHashTable.ContainsKey( key ) )
				return ProjectPropertiesHashTable[ key ].ToString();
			else
				return "none";
		}

		// MapPath method used by control
		public string MapPath( string path )
		{
			// An empty path throws here, before any property is read. A path starting with "/" is
			// taken as rooted at the site, anything else as relative to the project folder.
			if( path.Substring( 0, 1 ) == "/" )
			{
				// first get the physical root by comparing the project item path with the BrowseURL
				string FullPath = ProjectProperties("FullPath").Replace( "\\", "/" ).TrimEnd( '/' );
				string BrowseURL = ProjectProperties("BrowseURL").TrimEnd( '/' );
				
				// compare the 2 strings from end
				int i = FullPath.Length - 1;
				int j = BrowseURL.Length - 1;
			
				while( i >= 0 && j >= 0 && FullPath.Substring( i, 1 ) == BrowseURL.Substring( j, 1 ) )
				{
					i--;
					j--;
				}

				// If either string is used up, one is a tail of the other and no root can be split
				// off.
				if( i >= 0 && j >= 0 )
					return
						ProjectProperties("FullPath").Substring( 0, i + 1 ) +
						"\\" +
						path.Replace( "/", "\\" ).Substring( 1, path.Length - 1 );
				else
					return path; // just return the path
			}
			else
				return ProjectProperties("FullPath") + "\\" + path.Replace( "/", "\\" ); // just return the path

		}

		// real useful methods
	  
		// loads _oDTE with reference to MSDEV
        private void GetMSDEVFromROT(string left, string right)
        {
            try
            {
                // Example moniker strings
                // "!VisualStudio.DTE.7.1:2336"

                int numFetched;
                System.Runtime.InteropServices.UCOMIRunningObjectTable runningObjectTable;
                GetRunningObjectTable(0, out runningObjectTable);
                System.Runtime.InteropServices.UCOMIEnumMoniker monikerEnumerator;
                runningObjectTable.EnumRunning(out monikerEnumerator);
                monikerEnumerator.Reset();
                System.Runtime.InteropServices.UCOMIBindCtx ctx;
                string monikerDisplayName;
                object comObject;
                System.Runtime.InteropServices.UCOMIMoniker[] monikers = new System.Runtime.InteropServices.UCOMIMoniker[1];
                // Every match overwrites _oDTE, so the last instance enumerated wins. The right
                // part is the current process id, which picks the instance this code runs in.
                while (monikerEnumerator.Next(1, monikers, out numFetched) == 0)
                {
                    // A new bind context is made for each moniker because GetDisplayName needs
                    // one.
                    CreateBindCtx(0, out ctx);
                    monikers[0].GetDisplayName(ctx, null, out monikerDisplayName);
                    if (monikerDisplayName.StartsWith(left) && monikerDisplayName.EndsWith(right))
                    {
                        runningObjectTable.GetObject(monikers[0], out comObject);
                        _oDTE = (EnvDTE.DTE)comObject;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message of the inner exception is kept, behind a class prefix.
                throw new Exception("ControlDesignerHelper: " + ex.Message);
            }
        }


		// fills projects properties collection in hashtable
		public void init()
		{ 		
			// Cleared first because Hashtable.Add throws on a key that is already present when
			// init runs again.
			ProjectPropertiesHashTable.Clear();

			try
			{
				GetMSDEVFromROT("!VisualStudio.DTE.8",
					System.Diagnostics.Process.GetCurrentProcess().Id.ToString()
				);

				// When no instance matched, the table stays empty and every property reads "none".
				if( _oDTE != null )
				{
					// retreive selected items from MSDEV
                    System.Array _activeSolutionProjects = (Array)_oDTE.ActiveSolutionProjects;
                    // Only the first active project is read. With no project, GetValue(0) throws
                    // and the exception is wrapped below.
                    Project _oProject = (Project)_activeSolutionProjects.GetValue(0);
					EnvDTE.Properties _oProps = _oProject.Properties;
					
					// DTE property collections are 1-based.
					for( int i=1; i <= _oProps.Count;i++ )
					{
						// A property whose Value getter throws, or whose name repeats, is skipped
						// silently.
						try
						{
							string v = "";	

							if( _oProps.Item(i).Value != null )
								v = _oProps.Item(i).Value.ToString();

							ProjectPropertiesHashTable.Add( _oProps.Item(i).Name ,v );
						}
						catch
						{}
					}

				}
			}
			catch( Exception ex )
			{
				throw new Exception( "ControlDesignerHelper: init(): " + ex.Message );
			}
		}

                   
	}
}
