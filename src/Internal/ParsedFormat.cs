/*
 * Holds a text value paired with a byte array named Signature.
 */
namespace LordeVan.XStream.Library.Internal
{
    public class ParsedFormat
    {
        public string Text { get; set; }
        public byte[] Signature { get; set; }
    }
}
