/*
 * Maps prescriber types. The Tipo property is written as a TipoPrescritor element, so each
 * TipoPrescritor list entry contains a child of the same name beside DescricaoPrescritor.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR.DOMINIO
{
  [Serializable]
  public class TipoPrescritor
  {
    [XmlElement(ElementName = "TipoPrescritor")]
    public string Tipo { get; set; }
    [XmlElement(ElementName = "DescricaoPrescritor")]
    public string DescricaoPrescritor { get; set; }
  }

  [Serializable]
  public class TipoPrescritores
  {
    [XmlElement(ElementName = "TipoPrescritor")]
    public List<TipoPrescritor> TipoPrescritor { get; set; }
  }
}
