/*
 * Prescription info with no namespace on its own elements. The nested
 * InformacaoReceitaCadastradaAnteriormente still writes its children in that class's namespace.
 */
using System.Xml;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "InformacaoReceita")]
  public class InformacaoReceita
  {
    [XmlElement(ElementName = "DataValidadeConsulta")]
    public string DataValidadeConsulta { get; set; }
    [XmlElement(ElementName = "InformacaoReceitaCadastradaAnteriormente")]
    public InformacaoReceitaCadastradaAnteriormente InformacaoReceitaCadastradaAnteriormente { get; set; }

  }
}
