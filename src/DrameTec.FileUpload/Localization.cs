/*
 * Loads a small localization XML document and hands out its child elements by name. The
 * constructor picks the source: a built-in English document when path is empty, the page's mapped
 * file at run time, or a file mapped through ControlDesignerHelper at design time. The input is
 * validated against an inline XDR schema. ValidationCallback collects the error messages, and the
 * constructor throws once loading ends if there were any. getCollection then returns the matching
 * direct child elements of the root or of a given parent.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;

namespace DrameTec.FileUpload
{
	internal class Localization
	{
		#region Variables
		private XmlDocument				doc;
		private XmlElement				root;
		private string					errors_string = "FileUploadProgress Localization loading error:";
		private int						errors_number;
		private XmlTextReader			txtReader;
		private XmlTextReader			xmsReader;
		private XmlValidatingReader 	reader;
		#endregion

		#region Constructors

		public Localization( System.Web.UI.Page page, string path, bool design )
		{

			ValidationEventHandler eventHandler = new ValidationEventHandler( ValidationCallback );
			try {
				//load file

                if (path.Length == 0)         //case: default localization
                {
						
                    // Built-in defaults used when path is empty; its xmlns matches the namespace
                    // the schema is registered under below, so it is validated like a file.
                    String s = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
        "<localization xmlns=\"obout:fileuploadprogress:localization-schema\">" +
        "<field name=\"uploaded\" value=\"Uploaded\" />" +
         "<field name=\"rejected\" value=\"rejected\" />" +
         "<field name=\"session-lost\" value=\"Session lost\" />" +  
         "<field name=\"total\" value=\"Total\" />" +
         "<field name=\"files\" value=\"files\" />" +
         "<field name=\"file\" value=\"file\" />" +
         "<field name=\"from\" value=\"from\" />" +
         "<field name=\"uploading-file\" value=\"Uploading file\" />" +
         "<field name=\"last-uploaded-file\" value=\"Last uploaded file\" />" +
         "<field name=\"elapsed-time\" value=\"Elapsed time\" />" +
         "<field name=\"estimated-time\" value=\"Estimated time\" />" +
         "<field name=\"speed\" value=\"Speed\" />" +
		 "</localization>";

                  

					
					txtReader = new XmlTextReader(new StringReader(s));
                }
				else if (!design)
					txtReader = new XmlTextReader(page.MapPath(path));
				else {
					// At design time the path is mapped by ControlDesignerHelper instead of the
					// page, using the active project's FullPath and BrowseURL properties.
					ControlDesignerHelper helper = new ControlDesignerHelper();
					txtReader = new XmlTextReader(helper.MapPath(path));
				}
				//load internal schema
				String schema = "<?xml version=\"1.0\" ?>" +
					"<Schema xmlns=\"urn:schemas-microsoft-com:xml-data\" xmlns:dt=\"urn:schemas-microsoft-com:datatypes\" >" +
					"<AttributeType name=\"name\"  required=\"yes\" dt:type=\"string\" dt:minLength=\"1\" />" +
					"<AttributeType name=\"value\" required=\"yes\" dt:type=\"string\" dt:minLength=\"1\" />" +
					"<ElementType name=\"field\"  content=\"empty\" >" +
					"<attribute type=\"name\" />" +
					"<attribute type=\"value\" />" +
					"</ElementType>" +
					"<ElementType name=\"localization\" content=\"eltOnly\" >" +
					"<element type=\"field\" minOccurs=\"0\" maxOccurs=\"*\" />" +
					"</ElementType>" +
					"</Schema>";

				xmsReader = new XmlTextReader(new StringReader(schema));
				reader = new XmlValidatingReader(txtReader);
				// A null resolver keeps the validating reader from fetching external resources
				// referenced by the input.
				reader.XmlResolver = null;
				reader.ValidationType = ValidationType.XDR;
				XmlSchemaCollection schemaCollection = new XmlSchemaCollection();
				// Registering under the document's namespace URI applies the localization and
				// field declarations to documents using that xmlns.
				schemaCollection.Add("obout:fileuploadprogress:localization-schema", xmsReader);
				reader.Schemas.Add(schemaCollection);
				reader.ValidationEventHandler += eventHandler;
				doc = new XmlDocument();
				// Validation problems reach ValidationCallback during Load and are counted, not
				// thrown, so the check after the finally block decides whether loading failed.
				doc.Load(reader);

			}catch( Exception ex ) {
				throw( new Exception( "FileUploadProgress Localization parsing error: " + ex.Message ) );
			} 
			finally {
				// All three readers are closed whether or not loading succeeded; any may still be
				// null if an earlier step threw.
				if (txtReader != null) txtReader.Close();
				if (xmsReader != null) xmsReader.Close();
				if (reader != null) reader.Close();
			}
			
			//check if any parsing problems
			if(errors_number>0 ) {
				// The message carries every collected error, each appended after two spaces to the
				// fixed prefix.
				throw( new Exception( errors_string ) );
			}

			if( doc != null )
				this.root = doc.DocumentElement;
		}//constructor



		//================================================================= 
		//  Validation Callback
		//================================================================= 
		private void ValidationCallback( object sender, ValidationEventArgs args ) 
		{ 
			// Warnings are skipped, so only errors count toward the failure thrown after loading.
			if( args.Severity == XmlSeverityType.Warning )
				return;
			errors_string = errors_string + "  " + args.Message;
			errors_number++;
		}


		// method used to get a set of fields specified by parent/name
		// all collections need to be inside an element or fields will not be found
		public XmlNodes getCollection( XmlNode parent, string name )
		{
			// An empty collection comes back, never null, when there is no root or parent, so
			// callers can loop over Count directly.
			XmlNodes links = new XmlNodes();

			XmlNode p = (parent == null)?this.root:parent;
				
			if( p == null )
				return links;

			// Only direct children are scanned, not deeper descendants; element names are compared
			// ignoring case.
			for( int i=0; i < p.ChildNodes.Count;i++ )
			{
				XmlNode node = p.ChildNodes[i];
				if( node.Name.ToLower() == name.ToLower() && node.NodeType == XmlNodeType.Element )
				{
					links.Add( node );
				}
			}

			return links;
		}
		#endregion
	}

	/// <summary>
	/// Collection class
	/// </summary>
	public class XmlNodes : System.Collections.CollectionBase
	{
		public int Add( XmlNode i )
		{
			return List.Add( i );
		}
		public void Remove( int i )
		{
			List.RemoveAt( i );	
		}
		public XmlNode this[int index]
		{
			get
			{
				return (XmlNode)(List[index]);
			}
		}
	}
}
