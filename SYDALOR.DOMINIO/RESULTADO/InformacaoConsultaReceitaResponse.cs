/*
 * Reply root InformacaoConsultaReceita holding one InformacaoReceita element, read into
 * InformacaoReceitaResponse within the same namespace.
 */
using System;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "InformacaoConsultaReceita", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class InformacaoConsultaReceitaResponse
  {
    [XmlElement(ElementName = "InformacaoReceita", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public InformacaoReceitaResponse InformacaoReceita { get; set; }
  }
}
