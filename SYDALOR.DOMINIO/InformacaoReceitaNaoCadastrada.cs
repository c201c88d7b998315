/*
 * Prescription date, professional ID type and value, and the doctor's state, all as strings. These
 * are the same element names as in InformacaoReceitaCadastradaAnteriormente, but without a
 * namespace.
 */
using System; 
using System.Xml;
using System.Xml.Serialization;

namespace SYDALOR
{
  [Serializable]
  public class InformacaoReceitaNaoCadastrada
  {
    [XmlElement(ElementName = "DataReceitaMedica")]
    public string DataReceitaMedica { get; set; }
    [XmlElement(ElementName = "TipoIdentificadorProfissional")]
    public string TipoIdentificadorProfissional { get; set; }
    [XmlElement(ElementName = "IdentificadorProfissional")]
    public string IdentificadorProfissional { get; set; }
    [XmlElement(ElementName = "UFMedico")]
    public string UFMedico { get; set; }
  }
}
