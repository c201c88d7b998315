/*
 * Previously registered prescription data in the reply namespace: date, professional ID type and
 * value, and the doctor's state as strings. Both InformacaoReceita and InformacaoReceitaResponse
 * nest this class.
 */
using System; 
using System.Xml;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "InformacaoReceitaCadastradaAnteriormente", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class InformacaoReceitaCadastradaAnteriormente
  {
    /// <summary>
    /// Every element carries the namespace explicitly, so these children keep it even when the
    /// parent element, as in InformacaoReceita, has none.
    /// </summary>
    [XmlElement(ElementName = "DataReceitaMedica", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string DataReceitaMedica { get; set; }
    [XmlElement(ElementName = "TipoIdentificadorProfissional", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string TipoIdentificadorProfissional { get; set; }
    [XmlElement(ElementName = "IdentificadorProfissional", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string IdentificadorProfissional { get; set; }
    [XmlElement(ElementName = "UFMedico", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string UFMedico { get; set; }
  }
}
