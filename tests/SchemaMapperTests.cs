/*
 * Exercises the schema mappers on a small device XML holding a Net group of three fields.
 * DefaultSchemaMapper maps without a file. EmbeddedSchemaMapper and CESchemaMapper read a schema
 * file that each test instance writes to a unique temporary path and deletes in Dispose. Each test
 * maps and checks the added TEXT, ICON, SECURITY and DAT elements. It then unmaps and checks that
 * the device's own attributes and values remain. Failures show up as an empty result and a message
 * in LastError.
 */
using System;
using System.IO;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.DeviceConfiguration.Schema;
using Xunit;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class SchemaMapperTests : IDisposable
    {
        /// <summary>Reads the mappers' security values.</summary>
        private class Securities : DefaultSchemaMapper
        {
            public static string Superuser { get { return _superuserSecurity; } }
            public static string Default { get { return _defaultSecurity; } }
        }

        /// <summary>
        /// Extra has no entry in the schema, and Mode is READONLY but has no SECURITY in the
        /// schema; the tests rely on both gaps.
        /// </summary>
        private const string DeviceXml =
            "<Configuration TYPE=\"GROUP\"><Net TYPE=\"GROUP\">" +
            "<Port TYPE=\"FIELD\" DATATYPE=\"UINTEGER\">80</Port>" +
            "<Mode TYPE=\"FIELD\" READONLY=\"true\">1</Mode>" +
            "<Extra TYPE=\"FIELD\">x</Extra></Net></Configuration>";

        /// <summary>
        /// The root carries TEXT, ICON, SECURITY and three DAT elements; Port also brings a
        /// MINVALUE that the device XML lacks.
        /// </summary>
        private const string SchemaXml =
            "<Configuration TYPE=\"GROUP\" TEXT=\"Konfiguration\" ICON=\"root.ico\" SECURITY=\"S0\">" +
            "<DAT1>d1</DAT1><DAT2>d2</DAT2><DAT3>d3</DAT3>" +
            "<Net TEXT=\"Netzwerk\" SECURITY=\"S1\"><Port TEXT=\"Port\" ICON=\"p.ico\" SECURITY=\"S2\" MINVALUE=\"1\"/>" +
            "<Mode TEXT=\"Modus\"/></Net></Configuration>";

        /// <summary>
        /// A new GUID name for each test instance keeps tests from sharing or overwriting one file.
        /// </summary>
        private readonly string _schemaFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public SchemaMapperTests()
        {
            File.WriteAllText(_schemaFile, SchemaXml);
        }

        public void Dispose()
        {
            File.Delete(_schemaFile);
        }

        private static XmlElement Element(string xml, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return (XmlElement)doc.SelectSingleNode(xpath);
        }

        [Fact]
        public void DefaultSchemaIsMappedAndUnmapped()
        {
            DefaultSchemaMapper mapper = new DefaultSchemaMapper();

            // Without a schema file, Port gets its own name as TEXT and the default security.
            string mapped = mapper.MapDefaultSchema(DeviceXml);

            Assert.Equal(string.Empty, mapper.LastError);
            XmlElement port = Element(mapped, "/Configuration/Net/Port");
            Assert.Equal("Port", port.GetAttribute("TEXT"));
            Assert.Equal(Securities.Default, port.GetAttribute("SECURITY"));
            Assert.Equal("Configuration", Element(mapped, "/Configuration").GetAttribute("TEXT"));
            // The default mapping also adds DAT elements under the root.
            Assert.NotNull(Element(mapped, "/Configuration/DAT1"));
            Assert.NotNull(Element(mapped, "/Configuration/DAT3"));

            string unmapped = mapper.UnmapDefaultSchema(mapped);

            // Unmapping removes the DAT elements and the display attributes but keeps DATATYPE and
            // the value.
            Assert.Null(Element(unmapped, "/Configuration/DAT1"));
            port = Element(unmapped, "/Configuration/Net/Port");
            Assert.False(port.HasAttribute("TEXT") || port.HasAttribute("SECURITY") || port.HasAttribute("ICON"));
            Assert.Equal("UINTEGER", port.GetAttribute("DATATYPE"));
            Assert.Equal("80", port.InnerText);
        }

        [Theory]
        [InlineData(typeof(EmbeddedSchemaMapper))]
        [InlineData(typeof(CESchemaMapper))]
        public void SchemaFileIsMappedAndUnmapped(Type mapperType)
        {
            SchemaMapperBase mapper = (SchemaMapperBase)Activator.CreateInstance(mapperType);

            // Values found in the schema replace the defaults: Port gets S2 and p.ico, and Net
            // gets Netzwerk.
            string mapped = mapper.MapSchema(DeviceXml, _schemaFile);

            Assert.Equal(string.Empty, mapper.LastError);
            XmlElement port = Element(mapped, "/Configuration/Net/Port");
            Assert.Equal("Port", port.GetAttribute("TEXT"));
            Assert.Equal("p.ico", port.GetAttribute("ICON"));
            Assert.Equal("S2", port.GetAttribute("SECURITY"));
            Assert.Equal("UINTEGER", port.GetAttribute("DATATYPE"));
            Assert.Equal("Netzwerk", Element(mapped, "/Configuration/Net").GetAttribute("TEXT"));
            // Extra is missing from the schema, so it falls back to its own name as TEXT and to
            // the superuser security rather than the default one.
            XmlElement extra = Element(mapped, "/Configuration/Net/Extra");
            Assert.Equal("Extra", extra.GetAttribute("TEXT"));
            Assert.Equal(Securities.Superuser, extra.GetAttribute("SECURITY"));
            XmlElement root = Element(mapped, "/Configuration");
            Assert.Equal("Konfiguration", root.GetAttribute("TEXT"));
            Assert.Equal("root.ico", root.GetAttribute("ICON"));
            Assert.Equal("d2", Element(mapped, "/Configuration/DAT2").InnerText);
            // The DAT elements go in before the existing children, so DAT1 is the root's first
            // child.
            Assert.Equal("DAT1", root.FirstChild.Name);

            string unmapped = mapper.UnmapSchema(mapped);

            Assert.Equal(string.Empty, mapper.LastError);
            Assert.Null(Element(unmapped, "/Configuration/DAT2"));
            port = Element(unmapped, "/Configuration/Net/Port");
            Assert.False(port.HasAttribute("TEXT") || port.HasAttribute("SECURITY"));
            // MINVALUE came from the schema during mapping and, unlike TEXT and SECURITY, survives
            // unmapping.
            Assert.Equal("1", port.GetAttribute("MINVALUE"));
        }

        [Fact]
        public void ReadOnlyElementGetsReadOnlySecurityEvenWithoutSchemaSecurity()
        {
            EmbeddedSchemaMapper mapper = new EmbeddedSchemaMapper();

            string mapped = mapper.MapSchema(DeviceXml, _schemaFile);

            Assert.Equal(string.Empty, mapper.LastError);
            XmlElement mode = Element(mapped, "/Configuration/Net/Mode");
            Assert.Equal("Modus", mode.GetAttribute("TEXT"));
            // READONLY alone leads to NTGConfigurator.ReadOnlySecurity when the schema gives Mode
            // no SECURITY.
            Assert.Equal(NTGConfigurator.ReadOnlySecurity, mode.GetAttribute("SECURITY"));
        }

        [Theory]
        [InlineData(typeof(EmbeddedSchemaMapper))]
        [InlineData(typeof(CESchemaMapper))]
        public void MissingSchemaFileOrBrokenXmlSetsLastError(Type mapperType)
        {
            SchemaMapperBase mapper = (SchemaMapperBase)Activator.CreateInstance(mapperType);

            // A missing schema file yields an empty string and a message in LastError.
            Assert.Equal(string.Empty, mapper.MapSchema(DeviceXml, _schemaFile + ".missing"));
            Assert.Equal("Die angegebene Schema Datei konnte nicht geöffnet werden", mapper.LastError);

            // Each call overwrites LastError, so every message is checked right after the call
            // that set it.
            mapper.MapSchema("<Configuration><broken>", _schemaFile);
            Assert.Equal("Das Mapping auf die Schema Datei ist fehlgeschlagen", mapper.LastError);

            // Unmapping broken XML also returns an empty string, with its own message.
            Assert.Equal(string.Empty, mapper.UnmapSchema("<Configuration><broken>"));
            Assert.Equal("Die XML Konfiguration konnte nicht verarbeitet werden", mapper.LastError);

            DefaultSchemaMapper defaultMapper = new DefaultSchemaMapper();
            // DefaultSchemaMapper reports broken input with the same message as a failed file
            // mapping.
            defaultMapper.MapDefaultSchema("<Configuration><broken>");
            Assert.Equal("Das Mapping auf die Schema Datei ist fehlgeschlagen", defaultMapper.LastError);
        }
    }
}
