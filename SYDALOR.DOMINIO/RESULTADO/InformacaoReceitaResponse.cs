/*
 * Reply-side counterpart of InformacaoReceita, with the same root name and fields but the
 * namespace set on every element, so it matches namespaced replies.
 */
using System; 
using System.Xml;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "InformacaoReceita", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class InformacaoReceitaResponse
  {
    [XmlElement(ElementName = "DataValidadeConsulta", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string DataValidadeConsulta { get; set; }
    [XmlElement(ElementName = "InformacaoReceitaCadastradaAnteriormente", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public InformacaoReceitaCadastradaAnteriormente InformacaoReceitaCadastradaAnteriormente { get; set; }

  }
}
