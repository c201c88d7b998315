/*
 * Root NSUHosts holding one NSU string, so only a single NSU value fits.
 */
using System;
using System.Xml.Serialization;

namespace SYDALOR
{
  [XmlRoot(ElementName = "NSUHosts")]
  [Serializable]
  public class NSUHosts
  {
    [XmlElement(ElementName = "NSU")]
    public string NSU { get; set; }
  }
}
