/*
 * Converts device configuration XML between the bare form the device uses and an annotated form
 * that carries display and access data. MapSchema opens a schema file and matches each FIELD or
 * GROUP element to the schema element at the same path. Matched elements copy the schema's
 * attributes, and unmatched ones get default text and superuser security. It then takes the root
 * attributes and the DAT1 to DAT3 nodes from the schema. UnmapSchema reverses this by dropping the
 * DAT nodes and stripping the display and security attributes again. Both report failures through
 * LastError and the log instead of throwing.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.XPath;

using LORRIVEX.Logging;
using LORRIVEX.Utils;
namespace LORRIVEX.Comms.DeviceConfiguration.Schema
{
    /// <summary>
    /// Overrides only the schema-file pair of methods; MapDefaultSchema and UnmapDefaultSchema come
    /// unchanged from DefaultSchemaMapper.
    /// </summary>
    public class EmbeddedSchemaMapper : DefaultSchemaMapper
    {
        public EmbeddedSchemaMapper()
            : base()
        { }

        /// <summary>
        /// cleans an xml string representation of a device configuration for the embedded system
        /// </summary>
        /// <param name="sourceXml">the xml configuration to clean</param>
        /// <returns>the embedded xml configuration</returns>
        public override string UnmapSchema(string sourceXml)
        {
            XmlDocument dscXmlDocument = null;
            // Cleared at the start so that after the call LastError holds only this call's
            // outcome, and an empty value means success.
            LastError = string.Empty;
            try
            {

                //Create Document
                dscXmlDocument = new XmlDocument();
                //Load XML
                dscXmlDocument.LoadXml(sourceXml);
                
                // removed DAT3, DAT2 and DAT1 because they are not needed in the embedded system
                RemoveDATNodes(dscXmlDocument);

                //Get Elements
                XmlNodeList incomingNodes = dscXmlDocument.SelectNodes("/Configuration//*[@TYPE='FIELD' or @TYPE='GROUP']");
                foreach (XmlNode incomingNode in incomingNodes)
                {
                    if (incomingNode.NodeType == XmlNodeType.Element)
                    {
                        // Only the attributes in _defaultRemoveAttributes are removed; MINVALUE,
                        // MAXVALUE, VALUESLIST and DATATYPE taken from a schema stay on the
                        // element.
                        XmlFunctions.RemoveAttributesFromNode((XmlElement)incomingNode, _defaultRemoveAttributes);
                    }

                } // End Foreach incomingnodes
            }
            catch (XmlException xmle)
            {
                // Only parse and XPath errors are caught here; any other exception reaches the
                // caller.
                ApplicationLogger.LogError("failed to load the xml document", xmle);
                LastError = "Die XML Konfiguration konnte nicht verarbeitet werden";
                // The document is dropped, so nothing partly cleaned is serialized below; callers
                // must check LastError to tell a failure from a result.
                dscXmlDocument = null;
            }
            catch (XPathException xpathe)
            {
                ApplicationLogger.LogError("failed to select the node", xpathe);
                LastError = "Die Verschachtelung der XML Elemente stimmt nicht";
                dscXmlDocument = null;
            }

            // Both paths end here: either the cleaned document or the null set by a catch block is
            // passed to XmlDocumentToString.
            return XmlFunctions.XmlDocumentToString(dscXmlDocument, true, true);
        }

        public override string MapSchema(string sourceXml, string destinationXMLSchemaFileName)
        {
            XmlDocument sourceXmlDocument = null;
            XmlDocument schemaXmlDocument = null;
            XmlNode schemaNode;
            XmlNodeList sourceNodeList;
            string path = null;

            FileStream schemaFile = null;
            LastError = string.Empty;

            //Open File
            try
            {
                // The schema is opened read-only and shared for reading, so other readers can hold
                // it at the same time. If it cannot be opened, the method returns an empty string
                // at once, before the source XML is parsed.
                schemaFile = File.Open(destinationXMLSchemaFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                LastError = "Die angegebene Schema Datei konnte nicht geöffnet werden";
                ApplicationLogger.LogError("the schema file specified could not be opened", ex);
                return string.Empty;
            }

            try
            {
                //Create Document
                sourceXmlDocument = new XmlDocument();
                schemaXmlDocument = new XmlDocument();
                //Load StreamReader
                schemaXmlDocument.Load(schemaFile);
                //Load XML
                sourceXmlDocument.LoadXml(sourceXml);

                //Get Elements
                sourceNodeList = sourceXmlDocument.SelectNodes("/Configuration//*[@TYPE='FIELD' or @TYPE='GROUP']");
                foreach (XmlNode node in sourceNodeList)
                {
                    // Each element's path in the device document is used to find the element at
                    // the same path in the schema document.
                    path = XmlFunctions.GetXmlNodePath(node);

                    schemaNode = XmlFunctions.GetXmlNode(schemaXmlDocument, path);


                    // Elements missing from the schema keep any attributes they already have, gain
                    // empty ICON and DESCRIPTION and a TEXT equal to their element name, and get
                    // superuser security.
                    if (schemaNode == null) { // if a node does not exist in the schema file the node have not the right format

                        CreateDefaultAttributesForNode((XmlElement)node);
                        SetSuperuserSecurity((XmlElement)node);
                    }
                    else
                    {
                        if (node.NodeType != XmlNodeType.Element || schemaNode.NodeType != XmlNodeType.Element)
                            throw new ArgumentException("a processing error occured");

                        // Copies TEXT, ICON, DESCRIPTION, SECURITY, value limits, value list and
                        // data type from the schema element onto the device element.
                        XmlFunctions.ImportAttributesToNode((XmlElement)schemaNode, (XmlElement)node, _defaultGroupImportAttributes, false, false);

                        // dont allow readonly from device, fallback to read only (even if write access)

                        if (((XmlElement)node).HasAttribute("READONLY")) {
                            // Creates the SECURITY attribute where the schema element has none.
                            SetReadOnlySecurity((XmlElement)node);
                        } 
                    }

                } // end foreach

                // Runs after the loop, so the root and the DAT nodes come from the schema rather
                // than from defaults; a document without a Configuration root throws here.
                ImportDATNodes(sourceXmlDocument, schemaXmlDocument);
            }
            catch (Exception ex)
            {
                // Any failure after the file is opened lands here. The source document is still
                // serialized as far as it got, so LastError is the only sign of the failure.
                LastError = "Das Mapping auf die Schema Datei ist fehlgeschlagen";
                ApplicationLogger.LogError("the xml file could not be mapped to the schema file specified", ex);
            }
            finally
            {
                // Shutdown StreamReader and File
                if (schemaFile != null)
                {
                    // Closing the file in finally releases it on both the success and the failure
                    // path.
                    schemaFile.Close();
                }
            }

            return XmlFunctions.XmlDocumentToString(sourceXmlDocument, true, true);
        } // End MapSchema
    }
}
