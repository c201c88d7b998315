/*
 * Maps a reason table: TabelaMotivos holds repeated TabelaMotivo elements, each a code and
 * description pair kept as strings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR.DOMINIO
{
  [Serializable]
  public class TabelaMotivo
  {
    [XmlElement(ElementName = "CodigoMotivo")]
    public string CodigoMotivo { get; set; }
    [XmlElement(ElementName = "DescricaoMotivo")]
    public string DescricaoMotivo { get; set; }
  }

  [Serializable]
  public class TabelaMotivos
  {
    [XmlElement(ElementName = "TabelaMotivo")]
    public List<TabelaMotivo> TabelaMotivo { get; set; }
  }
}
