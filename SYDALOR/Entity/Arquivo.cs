/*
 * Maps an Arquivo element in the WsStream namespace for XmlSerializer: an order number, a Cnpj and
 * a nested Status.
 */
using System.Xml.Serialization;

namespace SYDALOR.Entity
{
    [XmlRoot(ElementName="Arquivo", Namespace="http://xsd.epharma.com.br/WsStream")]
    public class Arquivo {
        [XmlElement(ElementName="NumeroPedido", Namespace="http://xsd.epharma.com.br/WsStream")]
        public string NumeroPedido { get; set; }
        [XmlElement(ElementName="Cnpj", Namespace="http://xsd.epharma.com.br/WsStream")]
        public string Cnpj { get; set; }
        [XmlElement(ElementName="Status", Namespace="http://xsd.epharma.com.br/WsStream")]
        public Status Status { get; set; }
        [XmlAttribute(AttributeName="xmlns")]
        public string Xmlns { get; set; }

        /// <summary>
        /// This property has no XML attribute, so XmlSerializer still treats it as an element named
        /// after the property; the same holds for Mensagem.
        /// </summary>
        public string xmlResposta { get; set; }

        public string Mensagem { get; set; }

    }
}
