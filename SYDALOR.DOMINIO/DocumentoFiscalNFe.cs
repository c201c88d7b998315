/*
 * Series and number of a fiscal note, both held as strings.
 */
using System;
using System.Xml.Serialization;

namespace SYDALOR
{
  [Serializable]
  public class DocumentoFiscalNFe
  {
    public string SerieNota { get; set; }
    public string NumeroNota { get; set; }
  }
}
