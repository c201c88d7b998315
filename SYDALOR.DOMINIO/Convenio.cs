/*
 * Maps a list of agreement records to XML. Convenio is a flat record of five string fields, and
 * Convenios collects them. The two classes sit in different C# namespaces, SYDALOR and
 * SYDALOR.DOMINIO.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR
{
  [Serializable]
  public class Convenio
  {
    [XmlElement(ElementName = "CodigoConvenio")]
    public string CodigoConvenio { get; set; }
    [XmlElement(ElementName = "NomeConvenio")]
    public string NomeConvenio { get; set; }
    [XmlElement(ElementName = "TipoReceita")]
    public string TipoReceita { get; set; }
    [XmlElement(ElementName = "TipoConvenio")]
    public string TipoConvenio { get; set; }
    [XmlElement(ElementName = "TipoTabelaPreco")]
    public string TipoTabelaPreco { get; set; }
  }
}

namespace SYDALOR.DOMINIO
{
  [Serializable]
  public class Convenios
  {
    /// <summary>
    /// XmlElement on the list makes each entry a Convenio sibling directly under the root, with no
    /// inner wrapper element.
    /// </summary>
    [XmlElement(ElementName = "Convenio")]
    public List<Convenio> Convenio { get; set; }
  }
}
