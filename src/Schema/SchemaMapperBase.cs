/*
 * Implements ISchemaMapper with methods that return the input XML unchanged, and holds LastError,
 * which only subclasses can set. Subclasses override just the mapping steps they need.
 */
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Schema
{
    public class SchemaMapperBase : ISchemaMapper
    {
        public string LastError { get; protected set; }

        #region ISchemaMapper Members

        public virtual string MapSchema(string sourceXml, string xmlSchemaFile)
        {
            return sourceXml;
        }

        public virtual string UnmapSchema(string sourceXml)
        {
            return sourceXml;
        }

        public virtual string MapDefaultSchema(string sourceXml)
        {
            return sourceXml;
        }

        public virtual string UnmapDefaultSchema(string sourceXml)
        {
            return sourceXml;
        }
        #endregion

    } // End Class
} // End NameSpace
