/*
 * Maps the Status element in the WsStream namespace, nested under Arquivo, with a code and a
 * message held as strings.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity
{ 
    [XmlRoot(ElementName="Status", Namespace="http://xsd.epharma.com.br/WsStream")]
    public class Status { 
        [XmlElement(ElementName="Codigo", Namespace="http://xsd.epharma.com.br/WsStream")]
        public string Codigo { get; set; } 
        [XmlElement(ElementName="Mensagem", Namespace="http://xsd.epharma.com.br/WsStream")]
        public string Mensagem { get; set; } 
    }
}
