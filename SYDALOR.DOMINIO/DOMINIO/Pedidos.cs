/*
 * Describes, for XmlSerializer, the XML of delivery orders and of one authorizer reply. Pedidos is
 * the root and holds repeated Pedido elements, each mapped to PedidoEpharma. PedidoEpharma nests
 * customer, beneficiary and clinical data and an item list. The beneficiary nests an address and a
 * phone wrapper, and each item nests its EAN codes. Every value is a string, so dates, quantities
 * and flags keep the text that was sent, and nothing here parses or checks them. All order classes
 * share one XML namespace, while MensagemResponse uses another.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR.DOMINIO
{
  /// <summary>
  /// The Pedido root name applies only when one order is serialized alone. Inside Pedidos, the
  /// list's XmlElement gives the same name, so both forms match.
  /// </summary>
  [XmlRoot(ElementName = "Pedido", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class PedidoEpharma
  {
    [XmlElement(ElementName = "NumeroPedido", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string NumeroPedido { get; set; }
    /// <summary>
    /// Kept as text: the date-time format is whatever the XML carries, and nothing here checks or
    /// converts it.
    /// </summary>
    [XmlElement(ElementName = "DataHoraPedido", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string DataHoraPedido { get; set; }
    [XmlElement(ElementName = "Cnpj", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Cnpj { get; set; }
    [XmlElement(ElementName = "ComprovanteEntrega", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string ComprovanteEntrega { get; set; }
    [XmlElement(ElementName = "NotaFiscal", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string NotaFiscal { get; set; }
    /// <summary>
    /// The three nested objects are left null when their element is absent, and no element is
    /// written for a null one.
    /// </summary>
    [XmlElement(ElementName = "DadosCliente", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public DadosCliente DadosCliente { get; set; }
    [XmlElement(ElementName = "DadosBeneficiario", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public DadosBeneficiario DadosBeneficiario { get; set; }
    [XmlElement(ElementName = "DadosClinicos", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public DadosClinicos DadosClinicos { get; set; }
    /// <summary>
    /// Itens is a wrapper type, so lines appear as Item elements inside an Itens element rather
    /// than directly under Pedido.
    /// </summary>
    [XmlElement(ElementName = "Itens", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public Itens Itens { get; set; }
  }

  [XmlRoot(ElementName = "DadosCliente", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class DadosCliente
  {
    [XmlElement(ElementName = "Codigo", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Codigo { get; set; }
    [XmlElement(ElementName = "Nome", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Nome { get; set; }
  }

  /// <summary>
  /// Beneficiary record: seven scalar strings plus an address object and a phone wrapper, each
  /// omitted from output when null.
  /// </summary>
  [XmlRoot(ElementName = "DadosBeneficiario", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class DadosBeneficiario
  {
    [XmlElement(ElementName = "Nome", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Nome { get; set; }
    [XmlElement(ElementName = "Cpf", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Cpf { get; set; }
    [XmlElement(ElementName = "Cartao", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Cartao { get; set; }
    [XmlElement(ElementName = "CodigoCartao", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string CodigoCartao { get; set; }
    [XmlElement(ElementName = "NomeCartao", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string NomeCartao { get; set; }
    [XmlElement(ElementName = "Matricula", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Matricula { get; set; }
    [XmlElement(ElementName = "Email", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Email { get; set; }
    /// <summary>
    /// Typed as EnderecoEpharma but written as an Endereco element, because the attribute sets the
    /// name.
    /// </summary>
    [XmlElement(ElementName = "Endereco", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public EnderecoEpharma Endereco { get; set; }
    /// <summary>
    /// Phones go through the Telefones wrapper, giving Telefones, then Telefone, then Tipo, Ddd and
    /// Numero.
    /// </summary>
    [XmlElement(ElementName = "Telefones", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public Telefones Telefones { get; set; }
  }

  /// <summary>
  /// The C# name differs from the XML name. Both the XmlRoot and the Endereco property attribute
  /// map it to an Endereco element, so code refers to the class while documents show Endereco.
  /// </summary>
  [XmlRoot(ElementName = "Endereco", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class EnderecoEpharma
  {
    [XmlElement(ElementName = "Logradouro", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Logradouro { get; set; }
    [XmlElement(ElementName = "Numero", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Numero { get; set; }
    [XmlElement(ElementName = "Complemento", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Complemento { get; set; }
    [XmlElement(ElementName = "Bairro", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Bairro { get; set; }
    [XmlElement(ElementName = "Cidade", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Cidade { get; set; }
    [XmlElement(ElementName = "Uf", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Uf { get; set; }
    [XmlElement(ElementName = "Cep", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Cep { get; set; }
    [XmlElement(ElementName = "Referencia", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Referencia { get; set; }
  }

  /// <summary>
  /// Exists only to produce the outer Telefones element around the list.
  /// </summary>
  [XmlRoot(ElementName = "Telefones", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class Telefones
  {
    /// <summary>
    /// Each list entry becomes its own Telefone element, so two phones give two sibling Telefone
    /// elements inside one Telefones.
    /// </summary>
    [XmlElement(ElementName = "Telefone", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public List<TelefoneEpharma> Telefone { get; set; }
  }

  [XmlRoot(ElementName = "Telefone", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class TelefoneEpharma
  {
    [XmlElement(ElementName = "Tipo", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Tipo { get; set; }
    [XmlElement(ElementName = "Ddd", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Ddd { get; set; }
    [XmlElement(ElementName = "Numero", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Numero { get; set; }
  }

  /// <summary>
  /// Order line: product and quantity as text, an Ean holder for barcodes, and a Termolabil flag
  /// string.
  /// </summary>
  [XmlRoot(ElementName = "Item", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class ItemEpharma
  {
    [XmlElement(ElementName = "Produto", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Produto { get; set; }
    /// <summary>
    /// Quantity is text, so "2" stays "2". Arithmetic on it needs a parse first.
    /// </summary>
    [XmlElement(ElementName = "Quantidade", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Quantidade { get; set; }
    /// <summary>
    /// Ean is an object holding a list, so one item can carry several barcodes.
    /// </summary>
    [XmlElement(ElementName = "Ean", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public Ean Ean { get; set; }
    [XmlElement(ElementName = "Termolabil", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Termolabil { get; set; }
  }

  [XmlRoot(ElementName = "Ean", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class Ean
  {
    /// <summary>
    /// XmlElement on a List of string writes each barcode as a bare Codigo element. For example,
    /// codes A and B give one Ean element holding two Codigo elements, A then B, with nothing
    /// between them and Ean.
    /// </summary>
    [XmlElement(ElementName = "Codigo", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public List<string> Codigo { get; set; }
  }

  /// <summary>
  /// Four clinical fields as strings. This Uf belongs to the clinical record and is separate from
  /// the address Uf under DadosBeneficiario.
  /// </summary>
  [XmlRoot(ElementName = "DadosClinicos", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class DadosClinicos
  {
    [XmlElement(ElementName = "Tipo", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Tipo { get; set; }
    [XmlElement(ElementName = "Nome", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Nome { get; set; }
    [XmlElement(ElementName = "Codigo", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Codigo { get; set; }
    [XmlElement(ElementName = "Uf", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public string Uf { get; set; }
  }

  /// <summary>
  /// Wrapper for order lines, producing an Itens element around repeated Item elements, each mapped
  /// to ItemEpharma.
  /// </summary>
  [XmlRoot(ElementName = "Itens", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class Itens
  {
    [XmlElement(ElementName = "Item", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public List<ItemEpharma> Item { get; set; }
  }

  /// <summary>
  /// Reply record with twelve string fields, in a namespace other than the order classes. No
  /// Serializable attribute is set, which XmlSerializer does not need.
  /// </summary>
  [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
  public class MensagemResponse
  {
    [XmlElement(ElementName = "Transacao", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string Transacao { get; set; }
    [XmlElement(ElementName = "Mensagem", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string Mensagem { get; set; }
    [XmlElement(ElementName = "NumeroCartao", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string NumeroCartao { get; set; }
    [XmlElement(ElementName = "CodigoProcessamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoProcessamento { get; set; }
    [XmlElement(ElementName = "CodigoConvenioSaude", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoConvenioSaude { get; set; }
    [XmlElement(ElementName = "NSUPos", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string NSUPos { get; set; }
    [XmlElement(ElementName = "CodigoControle", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoControle { get; set; }
    [XmlElement(ElementName = "CodigoRedePBMS", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoRedePBMS { get; set; }
    [XmlElement(ElementName = "VersaoLayout", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string VersaoLayout { get; set; }
    [XmlElement(ElementName = "CodigoTerminal", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoTerminal { get; set; }
    [XmlElement(ElementName = "CodigoFarmacia", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoFarmacia { get; set; }
    /// <summary>
    /// All codes here, including CodigoResposta and CodigoProcessamento, stay as text, so comparing
    /// them with numbers needs a parse first.
    /// </summary>
    [XmlElement(ElementName = "CodigoResposta", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoResposta { get; set; }
  }

  /// <summary>
  /// Root of an order document. Besides the Pedido list, it carries four extra strings that sit
  /// alongside the orders.
  /// </summary>
  [XmlRoot(ElementName = "Pedidos", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
  [Serializable]
  public class Pedidos
  {
    /// <summary>
    /// Repeated Pedido elements directly under Pedidos, with no inner wrapper. An empty list writes
    /// no Pedido element.
    /// </summary>
    [XmlElement(ElementName = "Pedido", Namespace = "http://xsd.epharma.com.br/WsDelivery")]
    public List<PedidoEpharma> Pedido { get; set; }
    /// <summary>
    /// Status, Mensagem, xmlEnvio and xmlRetorno have no XmlElement attribute, so the serializer
    /// still includes them, named after the properties, including the lowercase xml prefix.
    /// </summary>
    public string Status { get; set; }
    public string Mensagem { get; set; }
    public string xmlEnvio { get; set; }
    public string xmlRetorno { get; set; }
  }
}
