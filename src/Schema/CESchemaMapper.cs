/*
 * Enriches a configuration XML string with attributes from a schema file, and can strip them
 * again. MapSchema looks up each FIELD or GROUP element under Configuration in the schema by that
 * element's path and copies the schema node's attributes onto it. Elements with no schema match
 * get default attributes and superuser security instead, and DAT nodes are handled after the loop.
 * UnmapSchema removes DAT nodes first and then the imported attributes. Both methods reset
 * LastError on entry and, on failure, log the error and set a German message.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using LORRIVEX.Logging;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Schema
{
    public class CESchemaMapper : DefaultSchemaMapper
    {
        public override string MapSchema(string sourceXml, string destinationXMLSchemaFileName)
        {
            XmlDocument xmlDoc = null;
            XmlDocument schemaDoc;

            XmlNode schemaNode;
            XmlNodeList definedNodes;
            String definedNodeXPath;
            // Declared outside the try blocks so the finally below can close it; it stays null
            // only if opening failed.
            FileStream schemaStream = null;

            // Cleared first so that a message from an earlier call does not outlast a successful
            // one.
            LastError = string.Empty;

            try
            {
                schemaStream =
                    File.Open(destinationXMLSchemaFileName, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                LastError = "Die angegebene Schema Datei konnte nicht geöffnet werden";
                ApplicationLogger.LogError("the schema file specified could not be opened", ex);
                // An unopenable schema file yields an empty string, whereas a mapping failure
                // below hands back the unchanged input.
                return string.Empty;
            }

            try
            {
                xmlDoc = new XmlDocument();
                schemaDoc = new XmlDocument();
                schemaDoc.Load(schemaStream);
                xmlDoc.LoadXml(sourceXml);
                // Only elements marked FIELD or GROUP below the Configuration root are visited;
                // this loop leaves all other elements alone.
                definedNodes = xmlDoc.SelectNodes(@"/Configuration//*[@TYPE='FIELD' or @TYPE='GROUP']");

                foreach (XmlNode node in definedNodes)
                {
                    definedNodeXPath = XmlFunctions.GetXmlNodePath(node);
                    schemaNode = XmlFunctions.GetXmlNode(schemaDoc, definedNodeXPath);
                    if (schemaNode == null)
                    {
                        // With no schema counterpart, the element gets default attributes and then
                        // superuser-only security, so unknown entries stay restricted.
                        CreateDefaultAttributesForNode((XmlElement) node);
                        SetSuperuserSecurity((XmlElement) node);
                        continue;
                    }

                    // This throw lands in the catch below, so the caller gets sourceXml back
                    // unchanged and LastError is set.
                    if ((node.NodeType != XmlNodeType.Element) || (schemaNode.NodeType != XmlNodeType.Element))
                        throw new ArgumentException("a processing error occured");

                    XmlFunctions.ImportAttributesToNode((XmlElement) schemaNode, (XmlElement) node, _defaultGroupImportAttributes, false, false);
                }

                // Runs only after every FIELD and GROUP element has been mapped.
                ImportDATNodes(xmlDoc, schemaDoc);
            }
            catch (Exception ex)
            {
                LastError = "Das Mapping auf die Schema Datei ist fehlgeschlagen";
                ApplicationLogger.LogError("the xml file could not be mapped to the schema file specified", ex);
                // Returns the original input rather than a partly mapped document.
                return sourceXml;
            }
            finally
            {
                // Closes the schema stream whether mapping succeeded or failed.
                if (schemaStream != null)
                    schemaStream.Close();
            }

            return XmlFunctions.XmlDocumentToString(xmlDoc, true, true);
        }

        public override string UnmapSchema(string sourceXml)
        {
            XmlDocument xmlDoc = null;

            LastError = string.Empty;

            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sourceXml);

                // DAT nodes are removed before the attributes are stripped, which is the reverse
                // of the order MapSchema applies them.
                RemoveDATNodes(xmlDoc);

                XmlNodeList definedNodes = xmlDoc.SelectNodes(@"/Configuration//*[@TYPE='FIELD' or @TYPE='GROUP']");
                foreach (XmlNode node in definedNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                        XmlFunctions.RemoveAttributesFromNode((XmlElement) node, _defaultRemoveAttributes);
                }
            }
            catch (XmlException ex)
            {
                // Only XmlException and XPathException are caught here; any other exception
                // propagates to the caller.
                ApplicationLogger.LogError("failed to load the xml document", ex);
                LastError = "Die XML Konfiguration konnte nicht verarbeitet werden";
                xmlDoc = null;
            }
            catch (XPathException ex)
            {
                ApplicationLogger.LogError("failed to select the node", ex);
                LastError = "Die Verschachtelung der XML Elemente stimmt nicht";
                xmlDoc = null;
            }

            return XmlFunctions.XmlDocumentToString(xmlDoc, true, true);
        }
    }
}
