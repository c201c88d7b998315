/*
 * Maps a fault's Code element; Value carries the code text.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity.Erro
{
    [XmlRoot(ElementName = "Code")]
    public class Code
    {
        [XmlElement(ElementName = "Value")]
        public string Value { get; set; }
    }
}
