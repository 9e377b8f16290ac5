/*
 * Contract for converting XML to a given schema file or a default schema, and converting it back.
 */
namespace LORRIVEX.Comms.DeviceConfiguration
{
    public interface ISchemaMapper
    {
        string MapSchema(string sourceXml, string xmlSchemaFile);
        string UnmapSchema(string sourceXml);
        string MapDefaultSchema(string sourceXml);
        string UnmapDefaultSchema(string sourceXml);
    }
}
