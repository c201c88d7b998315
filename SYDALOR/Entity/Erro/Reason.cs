/*
 * Maps a fault's Reason element; Text carries the message.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity.Erro
{
    [XmlRoot(ElementName = "Reason")]
    public class Reason
    {
        [XmlElement(ElementName = "Text")]
        public string Text { get; set; }
    }
}
