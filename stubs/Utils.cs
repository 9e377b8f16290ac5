// Stands in for the maker's LORRIVEX.Utils library: byte, hex and XML helpers, bit writing, AES and
// DNS look-up, with the members this library calls.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace LORRIVEX.Utils
{
    /// <summary>
    /// Conversions between byte arrays and strings. Strings map one char to one byte (Latin-1).
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// "0A1B" gives { 0x0A, 0x1B }; an odd length is padded with a leading zero.
        /// </summary>
        public static byte[] GetByteArrayFromHexString(string hex)
        {
            if (hex.Length % 2 != 0)
                hex = "0" + hex;
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// Each char becomes the byte with the same code; appendZero adds a terminating 0x00.
        /// </summary>
        public static byte[] GetByteArrayFromAsciiString(string text, bool appendZero)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            return appendZero ? bytes.Concat(new byte[] { 0x00 }).ToArray() : bytes;
        }

        /// <summary>
        /// Upper-case hex digits without separators; null gives an empty string.
        /// </summary>
        public static string GetHexStringFromByteArray(byte[] data)
        {
            return data == null ? string.Empty : Convert.ToHexString(data);
        }

        /// <summary>
        /// Each byte becomes the char with the same code, so indexes match one for one.
        /// </summary>
        public static string GetStringFromByteArray(byte[] data)
        {
            return data == null ? string.Empty : Encoding.Latin1.GetString(data);
        }
    }

    /// <summary>
    /// Bit operations on byte arrays.
    /// </summary>
    public static class NumericFunctions
    {
        /// <summary>
        /// Writes bitCount bits of the source, read from sourceBit upwards counted from the least
        /// significant bit of source[sourceByte], into target at targetByte and targetBit counted
        /// from the most significant bit, the highest source bit first.
        /// </summary>
        public static void WriteBitsToByteArrayMSB(byte[] target, byte[] source, int sourceByte, int sourceBit, int targetByte, int targetBit, int bitCount)
        {
            for (int i = 0; i < bitCount; i++)
            {
                int from = sourceBit + bitCount - 1 - i;
                int bit = (source[sourceByte + from / 8] >> (from % 8)) & 1;
                int to = targetBit + i;
                int index = targetByte + to / 8;
                int mask = 0x80 >> (to % 8);
                target[index] = (byte)(bit == 1 ? target[index] | mask : target[index] & ~mask);
            }
        }
    }

    /// <summary>
    /// Symmetric encryption with a shared key.
    /// </summary>
    public static class EncryptionFunctions
    {
        /// <summary>
        /// AES-256-CBC of the UTF-8 text with the SHA-256 of the key as key and a zero IV, as
        /// Base64.
        /// </summary>
        public static string EncryptUsingAES(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), new byte[16]));
            }
        }
    }

    /// <summary>
    /// Name resolution.
    /// </summary>
    public static class DNSResolver
    {
        /// <summary>
        /// The first IPv4 address of the host; an IPv4 address string is returned as it is.
        /// </summary>
        public static IPAddress GetHostEntryIP4(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetwork)
                return address;
            return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }

    /// <summary>
    /// XML helpers.
    /// </summary>
    public static class XmlFunctions
    {
        /// <summary>
        /// The absolute path of element names, for example /Configuration/Network/Port.
        /// </summary>
        public static string GetXmlNodePath(XmlNode node)
        {
            string path = string.Empty;
            for (XmlNode current = node; current != null && current.NodeType == XmlNodeType.Element; current = current.ParentNode)
                path = "/" + current.Name + path;
            return path;
        }

        public static XmlNode GetXmlNode(XmlDocument document, string path)
        {
            return document.SelectSingleNode(path);
        }

        /// <summary>
        /// Copies the named attributes that the source has onto the target. An attribute the target
        /// has already is overwritten only with overwriteExisting; createMissing gives the target an
        /// empty attribute where the source has none.
        /// </summary>
        public static void ImportAttributesToNode(XmlElement source, XmlElement target, string[] attributeNames, bool overwriteExisting, bool createMissing)
        {
            foreach (string name in attributeNames)
            {
                if (source.HasAttribute(name))
                {
                    if (overwriteExisting || !target.HasAttribute(name))
                        target.SetAttribute(name, source.GetAttribute(name));
                }
                else if (createMissing && !target.HasAttribute(name))
                {
                    target.SetAttribute(name, string.Empty);
                }
            }
        }

        public static void RemoveAttributesFromNode(XmlElement element, string[] attributeNames)
        {
            foreach (string name in attributeNames)
                element.RemoveAttribute(name);
        }

        public static void RemoveNodeIfExists(XmlDocument document, string xpath)
        {
            XmlNode node = document.SelectSingleNode(xpath);
            if (node != null)
                node.ParentNode.RemoveChild(node);
        }

        /// <summary>
        /// Serializes the document; null gives an empty string.
        /// </summary>
        public static string XmlDocumentToString(XmlDocument document, bool indent, bool omitXmlDeclaration)
        {
            if (document == null)
                return string.Empty;
            StringBuilder text = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = omitXmlDeclaration };
            using (XmlWriter writer = XmlWriter.Create(text, settings))
                document.Save(writer);
            return text.ToString();
        }
    }
}
