/*
 * Root element InformacaoConsultaReceita, wrapping a single InformacaoConsulta child with no
 * namespace set.
 */
using System; 
using System.Xml;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "InformacaoConsultaReceita")]
  [Serializable]
  public class InformacaoConsultaReceita
  {
    [XmlElement(ElementName = "InformacaoConsulta")]
    public InformacaoConsulta InformacaoConsulta { get; set; }
  }
}
