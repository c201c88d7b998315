/*
 * Lists state codes as repeated UF text elements directly under a UFS root.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR.DOMINIO
{
  [Serializable]
  public class UFS
  {
    [XmlElement(ElementName = "UF")]
    public List<string> UF { get; set; }
  }
}
