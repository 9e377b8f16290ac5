/*
 * Defines one node of a configuration tree whose position is given by its GID path, a list of
 * integers with one entry per level. AddChildConfigGroup links a group under this one through
 * ParentGroup and ChildGroups. IsSubgroupOfMe and IsParameterOfMe decide membership by comparing
 * GID paths, not by walking those links. ToXML turns the group into an element with ID, TYPE and
 * HELPID attributes, then recurses into the child groups and the parameters so that the whole
 * subtree lands in a single XmlDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORRIVEX.Utils;
using System.Text.RegularExpressions;
using LORRIVEX.Logging;
using System.Xml;
using LORRIVEX.Comms.Devices;
using System.Globalization;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators.G7
{
    public class G7ConfigGroup
    {
        private string _name = "";
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }


        /// <summary>
        /// Stays null until assigned, and IsSubgroupOfMe, IsParameterOfMe and ToXML all dereference
        /// it, so it must be set before any of them runs. A path such as [2,5] describes a group
        /// two levels deep.
        /// </summary>
        private List<int> _gid = null;
        public List<int> GID
        {
            get { return _gid; }
            set { _gid = value; }
        }

        /// <summary>
        /// Set by AddChildConfigGroup; a non-null value marks a group as already attached
        /// somewhere.
        /// </summary>
        private G7ConfigGroup _parentGroup = null;
        public G7ConfigGroup ParentGroup
        {
            get { return _parentGroup; }
            set { _parentGroup = value; }
        }

        private List<G7ConfigGroup> _childGroups = new List<G7ConfigGroup>();
        public List<G7ConfigGroup> ChildGroups
        {
            get { return _childGroups; }
            set { _childGroups = value; }
        }

        private List<G7ConfigParameterMetadata> _parameters = new List<G7ConfigParameterMetadata>();
        public List<G7ConfigParameterMetadata> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        public G7ConfigGroup()
        {
            

        }

        /// <summary>
        /// Returns false and changes neither tree when the group already has a parent. No GID
        /// comparison is made, so the link is accepted whatever the paths say.
        /// </summary>
        public bool AddChildConfigGroup(G7ConfigGroup group)
        {
            bool returnVal = true;
            if (group.ParentGroup != null)
            {
                returnVal = false;
            }
            else
            {
                group.ParentGroup = this;
                _childGroups.Add(group);
            }
            return returnVal;

        }

        /// <summary>
        /// True only when the child's path is exactly one entry longer and begins with all of this
        /// group's entries. For this [2,5]: [2,5,1] gives true, [2,6,1] gives false, and [2,5,1,3]
        /// gives false because it is two levels down. Only parent depths 1 to 4 are handled, and
        /// every other depth falls through to false.
        /// </summary>
        public bool IsSubgroupOfMe(G7ConfigGroup child)
        {
            // A path of the same length or shorter can never be a direct subgroup.
            if (GID.Count() >= child.GID.Count())
            {
                return false;
            }
            else
            {
                if (GID.Count == 1 && child.GID.Count == 2)
                {
                    if (child.GID[0] != GID[0])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (GID.Count == 2 && child.GID.Count == 3)
                {
                    if (child.GID[0] != GID[0] || child.GID[1] != GID[1])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (GID.Count == 3 && child.GID.Count == 4)
                {
                    if (child.GID[0] != GID[0] || child.GID[1] != GID[1] || child.GID[2] != GID[2])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (GID.Count == 4 && child.GID.Count == 5)
                {
                    if (child.GID[0] != GID[0] || child.GID[1] != GID[1] || child.GID[2] != GID[2] || child.GID[3] != GID[3])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            
        }

        /// <summary>
        /// A parameter belongs here when its GID has the same length and equal entries. Group [2,5]
        /// owns parameter [2,5] but not [2,5,1]. Lengths of 0 or above 4 always return false.
        /// </summary>
        public bool IsParameterOfMe(G7ConfigParameterMetadata parameter)
        {
            if(parameter.GID.Count != GID.Count)
            {
                return false;
            }
            else
            {
                if(GID.Count == 1 && parameter.GID.Count == 1)
                {
                    if (parameter.GID[0] != GID[0])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if(GID.Count == 2 && parameter.GID.Count ==2)
                {
                    if (parameter.GID[0] != GID[0] || parameter.GID[1] != GID[1])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (GID.Count == 3 && parameter.GID.Count == 3)
                {
                    if (parameter.GID[0] != GID[0] || parameter.GID[1] != GID[1] || parameter.GID[2] != GID[2])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (GID.Count == 4 && parameter.GID.Count == 4)
                {
                    if (parameter.GID[0] != GID[0] || parameter.GID[1] != GID[1] || parameter.GID[2] != GID[2] || parameter.GID[3] != GID[3])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
                
            }
        }

        /// <summary>
        /// When element is null, a new document is created and the group becomes its root.
        /// Otherwise the group is built in the element's owner document and appended under it. The
        /// same document is returned in both cases, and the recursion passes xmlGroup down as the
        /// parent.
        /// </summary>
        internal XmlDocument ToXML(XmlElement element, CultureInfo conversionCulture)
        {
            XmlDocument doc = null;
            XmlElement xmlGroup = null;
            XmlAttribute attrib;

            string nameStr = "";
            string idStr = "";
            // Matches a comma directly before the closing bracket so the trailing separator can be
            // removed.
            Regex r = new Regex(",\\]");
            if (element == null)
            {
                doc = new XmlDocument();
            }
            else
            {
                doc = element.OwnerDocument;
            }
            nameStr = Name;

            // Spaces and '#' are dropped so more names are valid element names. Any other invalid
            // character makes CreateElement throw, which is caught below.
            if (nameStr.Contains(" "))
            {
                nameStr = nameStr.Replace(" ", "");
            }
            if (nameStr.Contains("#"))
            {
                nameStr = nameStr.Replace("#", "");
            }

            try
            {
                xmlGroup = doc.CreateElement(nameStr);
            }
            catch (Exception exc)
            {
                ApplicationLogger.LogWarning(String.Format("Could not create XmlElement: {0}",nameStr),exc);
            }

            // On failure this group and its whole subtree are skipped, and the document is
            // returned without them.
            if (xmlGroup == null)
            {
                return doc;
            }

            attrib = doc.CreateAttribute("ID");
            // For GID [2,5,1] the loop builds "[2,5,1,]" and the regex turns it into "[2,5,1]"; an
            // empty GID gives "[]". The string is stored through XmlConvert.EncodeName, so
            // brackets and commas are escaped rather than kept as written.
            idStr += "[";
            foreach (int x in this.GID)
            {
                idStr += x;
                idStr += ",";
            }
            idStr += "]";
            idStr = r.Replace(idStr, "]");
            attrib.Value = XmlConvert.EncodeName(idStr);
            xmlGroup.Attributes.Append(attrib);


            attrib = doc.CreateAttribute("TYPE");
            attrib.Value = "GROUP";
            xmlGroup.Attributes.Append(attrib);

            attrib = doc.CreateAttribute("HELPID");
            attrib.Value = "0";
            xmlGroup.Attributes.Append(attrib);

            // Child groups are written first, so in document order their elements come before the
            // parameter elements.
            foreach (G7ConfigGroup childGroup in this.ChildGroups)
            {
                childGroup.ToXML(xmlGroup,conversionCulture);
            }

            foreach (G7ConfigParameterMetadata cpmd in Parameters)
            {
                cpmd.ToXML(xmlGroup, conversionCulture);
            }

            // Attaching happens only after the element is filled, so the subtree is complete when
            // it is inserted.
            if (element == null)
            {
                doc.AppendChild(xmlGroup);
            }
            else
            {
                element.AppendChild(xmlGroup);
            }

            return doc;
        }
    }
}
