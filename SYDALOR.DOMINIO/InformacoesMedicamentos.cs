/*
 * Request-side medication list: InformacoesMedicamentos holds repeated Medicamento elements, each
 * with type, code, quantity, two price values, a price table and a category as strings. Prices
 * stay as text, so a value such as "12.50" is neither parsed nor checked for its decimal separator
 * here.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR
{
  public class InformacoesMedicamentos
  {
    [XmlElement(ElementName = "Medicamento")]
    public List<Medicamento> Medicamento { get; set; }
  }

  [Serializable]
  public class Medicamento
  { 
    [XmlElement(ElementName = "TipoMedicamento")]
    public string TipoMedicamento { get; set; }
    [XmlElement(ElementName = "CodigoMedicamento")]
    public string CodigoMedicamento { get; set; }
    [XmlElement(ElementName = "Quantidade")]
    public string Quantidade { get; set; }
    [XmlElement(ElementName = "ValorPrecoBase")]
    public string ValorPrecoBase { get; set; }
    [XmlElement(ElementName = "ValorMenorPreco")]
    public string ValorMenorPreco { get; set; }
    [XmlElement(ElementName = "CodigoTabelaPreco")]
    public string CodigoTabelaPreco { get; set; }
    [XmlElement(ElementName = "CodigoCategoriaProduto")]
    public string CodigoCategoriaProduto { get; set; }
  }
}
