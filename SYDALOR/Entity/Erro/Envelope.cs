/*
 * Maps the root Envelope element of an error reply, wrapping Body.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity.Erro
{
    [XmlRoot(ElementName = "Envelope")]
    public class Envelope
    {
        [XmlElement(ElementName = "Body")]
        public Body Body { get; set; }
    }
}
