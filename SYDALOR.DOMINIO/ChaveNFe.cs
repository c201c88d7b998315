/*
 * Holds a single NFe access-key string, written as an element named after the property.
 */
using System;
using System.Xml.Serialization;

namespace SYDALOR
{
  [Serializable]
  public class ChaveNFe
  {
    public string NumeroChaveNfe { get; set; }
  }
}
