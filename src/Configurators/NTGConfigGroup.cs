/*
 * Builds a tree of configuration groups from binary records and writes that tree as XML.
 * CreateFromByteArray turns one record into a group's GID and name, and AddChildConfigGroup links
 * a group under this one by setting its parent once. IsSubgroupOfMe and IsParameterOfMe compare
 * GIDs, so a caller can decide where each group and parameter belongs. ToXML then walks the tree
 * recursively and writes every group, with its child groups first and its parameters after, into
 * one shared XmlDocument.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Logger = LORRIVEX.Logging.ApplicationLogger;
using System.Globalization;
using System.Xml;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    public class NTGConfigGroup
    {           

        #region Members
        List<NTGConfigGroup> _childGroups = new List<NTGConfigGroup>();
        NTGConfigGroup _parentGroup = null;
        private byte[] _gid;
        private string _name;
        IList<NTGConfigParameterMetadata> _parameters = new List<NTGConfigParameterMetadata>();
        #endregion

        #region Properties

        public IList<NTGConfigParameterMetadata> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }
        public ReadOnlyCollection<NTGConfigGroup> ChildGroups
        {
            get { return _childGroups.AsReadOnly(); }
        }

        public NTGConfigGroup ParentGroup
        {
            get { return _parentGroup; }
            set { _parentGroup = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public byte[] GID
        {
            get { return _gid; }
            set { _gid = value; }
        }
        #endregion

        #region Methods

        #region Static Creator


        /// <summary>
        /// Record layout as read: byte 1 holds the GID length n, the next n bytes are the GID, byte
        /// n+2 holds the name length m, and the m bytes after it are the UTF-8 name; byte 0 is not
        /// read. For example, [x, 2, 5, 7, 3, 'A', 'B', 'C'] gives GID {5,7} and name "ABC".
        /// </summary>
        internal static NTGConfigGroup CreateFromByteArray(byte[] data)
        {
            NTGConfigGroup group = null;
            try
            {
                group = new NTGConfigGroup();
                #region build the GID
                group.GID = new byte[data[1]];
                System.Array.Copy(data, 2, group.GID, 0, group.GID.Length);
                #endregion

                #region build the name
                byte[] nameBytes = new byte[data[data[1] + 2]];
                System.Array.Copy(data, data[1] + 3, nameBytes, 0, nameBytes.Length);
                group.Name = System.Text.Encoding.UTF8.GetString(nameBytes);
                // Null padding is stripped so that it does not end up in the element name.
                group.Name=group.Name.Trim('\0');
                // Escaping the name makes it usable as an XML element name, which ToXML relies on.
                group.Name = XmlConvert.EncodeName(group.Name);
                #endregion
            }
            catch
            {
                // A short array makes Array.Copy or an index throw; the exception is logged and
                // not rethrown, so the caller still gets a group object, possibly without a GID or
                // name.
                Logger.LogWarning("Could not create NTGConfigGroup from byte array. Wrong Data.");
            }
            return group;
        }
        #endregion
        #region Other NTGConfigGroup Methods
        /// <summary>
        /// Method to add a config group/subgroup one level deeper
        /// </summary>
        /// <param name="group">The group to add as child</param>
        /// <returns>true on success, false on error, group is subgroup is already a subgroup of a group</returns>
        public bool AddChildConfigGroup(NTGConfigGroup group)
        {
            // A group that already has a parent is rejected and left unchanged, so each group has
            // at most one parent; passing null throws when ParentGroup is read.
            bool retValue = true;
            //trying to add a group, which is already a subgroup to another group 
            if(group.ParentGroup!=null)
            {
                retValue = false;
            }
            else
            {
                group.ParentGroup = this;
                _childGroups.Add(group);
            }
            return retValue;
        }

        public bool IsSubgroupOfMe(NTGConfigGroup other)
        {
            // A direct subgroup's GID is exactly one byte longer than this GID and starts with the
            // same bytes: {5,7} accepts {5,7,2} but rejects {5,8,2} and {5,7,2,1}.
            if (other.GID.Length != this.GID.Length + 1)
            {
                return false;
            }
            if (other.GID.Length >=this.GID.Length)
            {
                for (int i = 0; i < this.GID.Length; i++)
                {
                    if (other.GID[i] != GID[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public bool IsParameterOfMe(NTGConfigParameterMetadata other)
        {
            // A parameter belongs here only when its GID equals this group's GID byte for byte, so
            // group {5,7} owns a parameter with GID {5,7}.
            if (other.GID.Length!=this.GID.Length)
            {
                return false;
            }
            for (int i = 0; i < this.GID.Length; i++)
            {
                if (other.GID[i] != GID[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("name: {0}, gid: {1}, childgroups: {2}, parameters:{3}", 
                _name, 
                System.BitConverter.ToString(_gid), _childGroups.Count, 
                _parameters.Count);
        }
        #endregion
        #endregion
        #region XML
        internal XmlDocument ToXML(XmlElement element, CultureInfo conversionCulture)
        {
            XmlDocument retVal = null;
            // With no parent element a new document is started; otherwise the parent's owner
            // document is reused, so all nodes in the tree belong to one document.
            if (element == null)
            {
                retVal = new XmlDocument();
            }
            else
            {
                retVal = element.OwnerDocument;
            }
            XmlElement xe = retVal.CreateElement(this.Name.Trim('\0'));
            XmlAttribute att = retVal.CreateAttribute("ID");
            // Only the last GID byte is used, so the ID is the group's position under its parent;
            // GID {5,7} yields an ID built from "7".
            att.Value = XmlConvert.EncodeName(GID[GID.Length - 1].ToString());
            xe.Attributes.Append(att);
            #region type
            att = retVal.CreateAttribute("TYPE");
            att.Value = "GROUP";
            xe.Attributes.Append(att);
            #endregion
            #region help id
            att = retVal.CreateAttribute("HELPID");
            att.Value = "0";
            xe.Attributes.Append(att);
            #endregion
            #region security
            // The SECURITY attribute is written only in compatibility mode, and its value comes
            // from NTGConfigurator.
            if (NTGConfigurator.CompatibilityMode)
            {
                att = retVal.CreateAttribute("SECURITY");
                att.Value = NTGConfigurator.ReadOnlySecurity;
                xe.Attributes.Append(att);
            }
            #endregion
            #region childgroups
            // Each child appends its own element under xe, depth first, so the XML follows list
            // order.
            foreach (var childgroup in this.ChildGroups)
            {
                childgroup.ToXML(xe, conversionCulture);
            }
            #endregion
            #region parameters
            foreach (var param in this.Parameters)
            {
                param.ToXML(xe, conversionCulture);
            }
            #endregion

            // The element is attached only after its contents are built; at the root it becomes
            // the document element.
            if (element == null)
            {
                retVal.AppendChild(xe);
            }
            else
            {
                element.AppendChild(xe);
            }
            return retVal;
        }
        #endregion XML
    }
}
