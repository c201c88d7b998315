/*
 * Maps the Fault element: nested Code and Reason objects, with Detail read as a string.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity.Erro
{
    [XmlRoot(ElementName = "Fault")]
    public class Fault
    {
        [XmlElement(ElementName = "Code")]
        public Code Code { get; set; }
        [XmlElement(ElementName = "Reason")]
        public Reason Reason { get; set; }
        [XmlElement(ElementName = "Detail")]
        public string Detail { get; set; }
    }
}
