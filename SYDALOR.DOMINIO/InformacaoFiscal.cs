/*
 * Groups an NFe key and a fiscal document, each written under its property name.
 */
using System;
using System.Xml.Serialization;

namespace SYDALOR
{
  [Serializable]
  public class InformacaoFiscal
  {
    public ChaveNFe ChaveNFe { get; set; }
    public DocumentoFiscalNFe DocumentoFiscalNFe { get; set; }
  }
}
