/*
 * Holds the attribute lists, the SECURITY values and the XML helpers shared by schema mappers, and
 * implements the mapping used when no schema file exists. MapDefaultSchema gives every FIELD or
 * GROUP element TEXT, ICON, DESCRIPTION and a default SECURITY. It then puts DAT1 to DAT3 nodes
 * with default content under the root and fills in missing root attributes. UnmapDefaultSchema
 * removes the DAT nodes and those four attributes again. EmbeddedSchemaMapper reuses the protected
 * helpers and takes the DAT nodes from a schema file through ImportDATNodes instead of
 * CreateDATNodes. The class's own MapSchema and UnmapSchema return the XML unchanged.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

using LORRIVEX.Logging;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Schema
{
    /// <summary>
    /// Fills in the default-schema pair of SchemaMapperBase. Subclasses that work with schema files
    /// override MapSchema and UnmapSchema.
    /// </summary>
    public class DefaultSchemaMapper : SchemaMapperBase
    {
        #region Private const strings

        /// <summary>
        /// Attributes copied from a schema element onto a device element: the four display and
        /// security attributes, plus the value limits, value list and data type.
        /// </summary>
        protected static readonly String[] _defaultGroupImportAttributes = { "TEXT", "ICON", "DESCRIPTION", "SECURITY", 
                                                                     "MINVALUE", "MAXVALUE", "VALUESLIST", "DATATYPE" };
        /// <summary>
        /// Attributes stripped before upload. Only the display and security set is removed; value
        /// limits and data type stay on the element.
        /// </summary>
        protected static readonly String[] _defaultRemoveAttributes = { "TEXT", "ICON", "DESCRIPTION", "SECURITY" };
        /// <summary>
        /// The same four names as the removal list, so the attributes this class adds to FIELD and
        /// GROUP descendants are exactly those that unmapping removes.
        /// </summary>
        protected static readonly String[] _defaultCreatedNodeAttributes = { "TEXT", "ICON", "DESCRIPTION", "SECURITY" };

        // special securities

        // no access
        protected internal static readonly String _readOnlySecurity = "bacfKnCbXb2FcvhEzxUdrw==";

        // superuserSecurity
        protected static readonly String _superuserSecurity = "wrqVjenh7BNkQpgjPhh4ow==";

        /// <summary>
        /// Opaque SECURITY values used as they stand. _defaultSecurity is written on every element
        /// by the default mapping, and the three DAT values become the inner text of the DAT nodes
        /// built by CreateDATNodes.
        /// </summary>
        protected internal static readonly String _defaultSecurity = "Hqgh45WdWYlx9vxmxPAe9w==";
        protected static readonly String _defaultDAT1Security = "3QTiOwOoHmdRw1BJ8wXtrA==";
        protected static readonly String _defaultDAT2Security = "b0PXugr4Fpdy8ZCCdVJsMA==";
        protected static readonly String _defaultDAT3Security = "zqQH5i8D4Q9W5aHqzD/Zfg==";
        #endregion



        /// <summary>
        /// Completes the root element by adding only the attributes it lacks and never overwriting
        /// existing ones. A missing TYPE becomes GROUP, TEXT becomes "Configuration", DESCRIPTION
        /// and ICON are left empty, and SECURITY gets the superuser value. The document must have a
        /// root element.
        /// </summary>
        protected void UpdateRootNode(XmlDocument deviceXmlDocument)
        {
            XmlElement root = deviceXmlDocument.DocumentElement;
            XmlAttribute attribute;

            if (!root.HasAttribute("TYPE"))
            {
                attribute = deviceXmlDocument.CreateAttribute("TYPE");
                attribute.Value = "GROUP";
                root.Attributes.Append(attribute);
            }
            if (!root.HasAttribute("TEXT"))
            {
                attribute = deviceXmlDocument.CreateAttribute("TEXT");
                attribute.Value = "Configuration";
                root.Attributes.Append(attribute);
            }
            if (!root.HasAttribute("DESCRIPTION"))
            {
                attribute = deviceXmlDocument.CreateAttribute("DESCRIPTION");
                root.Attributes.Append(attribute);
            }
            if (!root.HasAttribute("ICON"))
            {
                attribute = deviceXmlDocument.CreateAttribute("ICON");
                root.Attributes.Append(attribute);
            }
            if (!root.HasAttribute("SECURITY"))
            {
                attribute = deviceXmlDocument.CreateAttribute("SECURITY");
                attribute.Value = _superuserSecurity;
                root.Attributes.Append(attribute);
            }
        }

        /// <summary>
        /// Adds the attribute with the given value if the node lacks it, otherwise overwrites its
        /// value; the node must be an element that belongs to a document.
        /// </summary>
        protected static void SetNodeAttribute(XmlNode node, string attributeName, string attributeValue)
        {
            if (node.Attributes.GetNamedItem(attributeName) == null)
            {
                XmlAttribute att = node.OwnerDocument.CreateAttribute(attributeName);
                att.Value = attributeValue;
                node.Attributes.Append(att);
            }
            else
            {
                node.Attributes.GetNamedItem(attributeName).Value = attributeValue;
            }
        }

        /// <summary>
        /// Adds only the DAT nodes that are missing, each with default inner text and TYPE FIELD,
        /// and empty TEXT, ICON and SECURITY. Because each one is prepended, creating them in the
        /// order DAT3, DAT2, DAT1 leaves DAT1, DAT2, DAT3 as the first children of the root. If
        /// DAT2 already exists, the result is DAT1 and DAT3 at the front, with DAT2 staying where
        /// it was.
        /// </summary>
        protected static void CreateDATNodes(XmlDocument deviceXmlDocument)
        {
            XmlNode node;

            if (deviceXmlDocument.SelectSingleNode("/Configuration/DAT3") == null)
            {
                node = deviceXmlDocument.CreateElement("DAT3");
                deviceXmlDocument.DocumentElement.PrependChild(node);
                node.InnerText = _defaultDAT3Security;
                // TYPE FIELD puts the DAT nodes in the FIELD/GROUP selections that later steps
                // use; RemoveDATNodes deletes them before those steps when unmapping.
                SetNodeAttribute(node, "TYPE", "FIELD");
                SetNodeAttribute(node, "TEXT", String.Empty);
                SetNodeAttribute(node, "ICON", String.Empty);
                SetNodeAttribute(node, "SECURITY", String.Empty);
            }

            if (deviceXmlDocument.SelectSingleNode("/Configuration/DAT2") == null)
            {
                node = deviceXmlDocument.CreateElement("DAT2");
                deviceXmlDocument.DocumentElement.PrependChild(node);
                node.InnerText = _defaultDAT2Security;
                SetNodeAttribute(node, "TYPE", "FIELD");
                SetNodeAttribute(node, "TEXT", String.Empty);
                SetNodeAttribute(node, "ICON", String.Empty);
                SetNodeAttribute(node, "SECURITY", String.Empty);
            }

            if (deviceXmlDocument.SelectSingleNode("/Configuration/DAT1") == null)
            {
                node = deviceXmlDocument.CreateElement("DAT1");
                deviceXmlDocument.DocumentElement.PrependChild(node);
                node.InnerText = _defaultDAT1Security;
                SetNodeAttribute(node, "TYPE", "FIELD");
                SetNodeAttribute(node, "TEXT", String.Empty);
                SetNodeAttribute(node, "ICON", String.Empty);
                SetNodeAttribute(node, "SECURITY", String.Empty);
            }
        }


        /// <summary>
        /// Existing attributes are skipped, so their values survive. New ones are empty, except
        /// TEXT, which takes the element name. For example, &lt;Speed TYPE="FIELD" ICON="a"&gt;
        /// keeps ICON="a" and gains TEXT="Speed", an empty DESCRIPTION and an empty SECURITY.
        /// </summary>
        protected static void CreateDefaultAttributesForNode(XmlElement currentNode)
        {
            XmlAttribute attribute;
            // adding default attributes
            foreach (string attName in _defaultCreatedNodeAttributes)
            {
                if (currentNode.HasAttribute(attName))
                    continue;

                attribute = currentNode.OwnerDocument.CreateAttribute(attName);
                currentNode.Attributes.Append(attribute);
                if (attName == "TEXT")
                {
                    attribute.Value = currentNode.Name;
                }
            }
        }

        /// <summary>
        /// Removes only DAT nodes that are direct children of a Configuration root; the order of
        /// the three calls does not matter.
        /// </summary>
        protected static void RemoveDATNodes(XmlDocument targetDocument)
        {
            XmlFunctions.RemoveNodeIfExists(targetDocument, "/Configuration/DAT1");
            XmlFunctions.RemoveNodeIfExists(targetDocument, "/Configuration/DAT2");
            XmlFunctions.RemoveNodeIfExists(targetDocument, "/Configuration/DAT3");
        }

        /// <summary>
        /// Takes the root attributes and any missing DAT nodes from a schema document. Both
        /// documents must have a Configuration root, or an ArgumentException is thrown. The schema
        /// is expected to contain every DAT node that the device document lacks, because each
        /// missing node is imported as a deep copy of the schema's node.
        /// </summary>
        protected static void ImportDATNodes(XmlDocument deviceXmlDocument, XmlDocument schemaXmlDocument)
        {
            XmlNode node;
            XmlNode root;
            root = schemaXmlDocument.SelectSingleNode("/Configuration");
            node = deviceXmlDocument.SelectSingleNode("/Configuration");

            if (root != null && node != null)
            {
                XmlFunctions.ImportAttributesToNode((XmlElement)root, (XmlElement)node,
                    _defaultGroupImportAttributes, true, false);
                // TYPE goes in a separate call because it is not in _defaultGroupImportAttributes;
                // both calls pass the same flags.
                XmlFunctions.ImportAttributesToNode((XmlElement)root, (XmlElement)node,
                new string[] { "TYPE" }, true, false);
            }
            else
            {
                throw new ArgumentException("at least one document does not have the root node 'Configuration'");

            }

            XmlNode DAT1, DAT2, DAT3;
            // The insertions build on each other: DAT1 is prepended, DAT2 goes after DAT1 and DAT3
            // after DAT2. This gives DAT1, DAT2, DAT3 at the start of the root whenever all three
            // were missing.
            if (deviceXmlDocument.SelectSingleNode("/Configuration/DAT1") == null)
            {
                root = schemaXmlDocument.SelectSingleNode("/Configuration/DAT1");
                DAT1 = deviceXmlDocument.ImportNode(root, true);
                node.PrependChild(DAT1);
            }
            if (deviceXmlDocument.SelectSingleNode("/Configuration/DAT2") == null)
            {
                root = schemaXmlDocument.SelectSingleNode("/Configuration/DAT2");
                DAT2 = deviceXmlDocument.ImportNode(root, true);
                node.InsertAfter(DAT2, deviceXmlDocument.SelectSingleNode("/Configuration/DAT1"));
            }
            if (deviceXmlDocument.SelectSingleNode("/Configuration/DAT3") == null)
            {
                root = schemaXmlDocument.SelectSingleNode("/Configuration/DAT3");
                DAT3 = deviceXmlDocument.ImportNode(root, true);
                node.InsertAfter(DAT3, deviceXmlDocument.SelectSingleNode("/Configuration/DAT2"));
            }
        } // End ImportDATNodes


        /// <summary>
        /// The three Set*Security methods share one pattern: create an empty SECURITY attribute if
        /// needed, then overwrite it, so any earlier value is always replaced.
        /// </summary>
        protected void SetReadOnlySecurity(XmlElement xmlElement)
        {
            if (!xmlElement.HasAttribute("SECURITY"))
            {
                XmlAttribute attribute = xmlElement.OwnerDocument.CreateAttribute("SECURITY");
                xmlElement.Attributes.Append(attribute);
            }
            xmlElement.Attributes["SECURITY"].Value = _readOnlySecurity;
        }

        protected void SetDefaultSecurity(XmlElement xmlElement)
        {
            if (!xmlElement.HasAttribute("SECURITY"))
            {
                XmlAttribute attribute = xmlElement.OwnerDocument.CreateAttribute("SECURITY");
                xmlElement.Attributes.Append(attribute);
            }
            xmlElement.Attributes["SECURITY"].Value = _defaultSecurity;

        }


        protected void SetSuperuserSecurity(XmlElement xmlElement)
        {
            if (!xmlElement.HasAttribute("SECURITY"))
            {
                XmlAttribute attribute = xmlElement.OwnerDocument.CreateAttribute("SECURITY");
                xmlElement.Attributes.Append(attribute);
            }
            xmlElement.Attributes["SECURITY"].Value = _superuserSecurity;
        }


        /// <summary>
        /// Without a schema file there is nothing to map, so the XML passes through;
        /// EmbeddedSchemaMapper overrides this.
        /// </summary>
        public override string MapSchema(string sourceXml, string destinationXMLSchemaFileName)
        {
            return sourceXml;
        }

        public override string UnmapSchema(string sourceXml)
        {
            return sourceXml;
        }


        /// <summary>
        /// maps a missing shema, default mapping
        /// </summary>
        /// <param name="sourceXml">the original devicec configuration</param>
        /// <returns>the mapped device configuration</returns>
        public override string MapDefaultSchema(string sourceXml)
        {
            XmlDocument dscXmlDocument = null;
            LastError = string.Empty;
            try
            {
                //Create Document
                dscXmlDocument = new XmlDocument();
                //Load XML
                dscXmlDocument.LoadXml(sourceXml);

                //Get Elements
                XmlNodeList sourceNodes = dscXmlDocument.SelectNodes("//*[@TYPE='FIELD' or @TYPE='GROUP']");

                foreach (XmlNode node in sourceNodes)
                {
                    CreateDefaultAttributesForNode((XmlElement)node);
                    // SECURITY is always replaced with the default, even if the element arrived
                    // with its own value; the attribute exists because the previous call ensured
                    // it.
                    node.Attributes.GetNamedItem("SECURITY").Value = _defaultSecurity;
                    // CreateDefaultAttributesForNode skips an existing TEXT, so an element that
                    // arrived with an empty TEXT is given its element name here.
                    if (String.IsNullOrEmpty(node.Attributes.GetNamedItem("TEXT").Value))
                    {
                        node.Attributes.GetNamedItem("TEXT").Value = node.Name;
                    }
                }
                // The DAT nodes are created after the loop, so they keep their empty SECURITY
                // instead of the default. The root is completed last.
                CreateDATNodes(dscXmlDocument);
                UpdateRootNode(dscXmlDocument);

            }
            catch (Exception ex)
            {
                // All exceptions are caught. The document is still serialized as far as it got, so
                // callers must check LastError.
                LastError = "Das Mapping auf die Schema Datei ist fehlgeschlagen";
                ApplicationLogger.LogError("the xml file could not be mapped to the schema file specified", ex);
            }
            return XmlFunctions.XmlDocumentToString(dscXmlDocument, true, true);
        }

        public override string UnmapDefaultSchema(string sourceXml)
        {
            XmlDocument dscXmlDocument = null;
            LastError = string.Empty;
            try
            {

                //Create Document
                dscXmlDocument = new XmlDocument();
                //Load XML
                dscXmlDocument.LoadXml(sourceXml);

                // The DAT nodes are removed before the selection, so the loop never visits them.
                RemoveDATNodes(dscXmlDocument);

                //Get Elements
                XmlNodeList incomingNodes = dscXmlDocument.SelectNodes("/Configuration//*[@TYPE='FIELD' or @TYPE='GROUP']");
                foreach (XmlNode incomingNode in incomingNodes)
                {
                    if (incomingNode.NodeType == XmlNodeType.Element)
                    {
                        XmlFunctions.RemoveAttributesFromNode((XmlElement)incomingNode, _defaultRemoveAttributes);
                    }
                } // End Foreach incomingnodes
            }
            catch (XmlException xmle)
            {
                // As in EmbeddedSchemaMapper.UnmapSchema, only parse and XPath errors null the
                // result, and other exceptions reach the caller.
                ApplicationLogger.LogError("failed to load the xml document", xmle);
                LastError = "Die XML Konfiguration konnte nicht verarbeitet werden";
                dscXmlDocument = null;
            }
            catch (XPathException xpathe)
            {
                ApplicationLogger.LogError("failed to select the node", xpathe);
                LastError = "Die Verschachtelung der XML Elemente stimmt nicht";
                dscXmlDocument = null;
            }

            return XmlFunctions.XmlDocumentToString(dscXmlDocument, true, true);
        }

    } // End Class
} // End NameSpace
