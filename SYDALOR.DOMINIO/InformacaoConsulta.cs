/*
 * Query payload: an unregistered-prescription block plus an NSUHost string, with no XML namespace
 * given on either.
 */
using System.Xml;
using System.Xml.Serialization;

namespace SYDALOR
{
  public class InformacaoConsulta
  {
    [XmlElement(ElementName = "InformacaoReceitaNaoCadastrada")]
    public InformacaoReceitaNaoCadastrada InformacaoReceitaNaoCadastrada { get; set; }
    [XmlElement(ElementName = "NSUHost")]
    public string NSUHost { get; set; }
  }
}
