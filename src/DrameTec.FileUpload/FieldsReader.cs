/*
 * Looks up localized text by field name: the constructor loads and validates the localization XML
 * through Localization and keeps the root's field elements, and Get returns the value of the first
 * case-insensitive name match, or the caller's default.
 */
using System;

namespace DrameTec.FileUpload	
{
	public class FieldsReader
	{
		#region Variables
		private XmlNodes	   fieldNodes;
		private Localization   local;
		#endregion

		#region Constructors
		public FieldsReader(System.Web.UI.Page page, string path, bool design)
		{
			try
			{
				local = new Localization(page, path, design);
				fieldNodes = local.getCollection( null,"field" );
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region Methods
		public string Get(string name, string dflt) 
		{
			if(fieldNodes==null) 
				return dflt;

			for( int i=0; i < fieldNodes.Count;i++ )
			{
				if( fieldNodes[i].Attributes["name"].Value.ToLower() == name.ToLower() )
				{
					return fieldNodes[i].Attributes["value"].Value;
				}
			}

			return dflt;
		}
		#endregion
	}
}
