/*
 * Maps an error envelope's Body element, which holds the Fault.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity.Erro
{
    [XmlRoot(ElementName = "Body")]
    public class Body
    {
        [XmlElement(ElementName = "Fault")]
        public Fault Fault { get; set; }
    }
}
