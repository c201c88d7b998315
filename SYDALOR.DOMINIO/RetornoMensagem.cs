/*
 * Reply classes for XmlSerializer. RetornoMensagem reads a Retorno element with one message, and
 * PacienteResponse holds a patient name. InformacoesMedicamentosResponse wraps repeated
 * Medicamento entries, each read into MedicamentoResponse. RetornoMensagem uses its own namespace,
 * while the others share the namespace of the RESULTADO classes, which is why
 * DadosPacientesResponse can list PacienteResponse items from here.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR
{
  #region Classes Resposta Epharma

  /// <summary>
  /// Its namespace differs from every other class in these files, so only a Retorno element in
  /// exactly that namespace deserializes into it.
  /// </summary>
  [XmlRoot(ElementName = "Retorno", Namespace = "http://webservice.epharma.com.br/")]
  [Serializable]
  public class RetornoMensagem
  {
    [XmlElement(ElementName = "Mensagem", Namespace = "http://webservice.epharma.com.br/")]
    public string Mensagem { get; set; }
  }

  [XmlRoot(ElementName = "Paciente", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class PacienteResponse
  {
    [XmlElement(ElementName = "Nome", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string Nome { get; set; }
  }

  [XmlRoot(ElementName = "InformacoesMedicamentos", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class InformacoesMedicamentosResponse
  {
    /// <summary>
    /// Repeated Medicamento siblings directly under InformacoesMedicamentos, with no inner wrapper.
    /// </summary>
    [XmlElement(ElementName = "Medicamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public List<MedicamentoResponse> Medicamento { get; set; }
  }

  /// <summary>
  /// Shares three element names with the request-side Medicamento but adds approval, pricing and
  /// rejection fields, all as strings.
  /// </summary>
  [XmlRoot(ElementName = "Medicamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
  [Serializable]
  public class MedicamentoResponse
  {
    [XmlElement(ElementName = "TipoMedicamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string TipoMedicamento { get; set; }
    [XmlElement(ElementName = "CodigoMedicamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoMedicamento { get; set; }
    [XmlElement(ElementName = "CodigoCategoriaProduto", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string CodigoCategoriaProduto { get; set; }
    [XmlElement(ElementName = "NomeMedicamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string NomeMedicamento { get; set; }
    /// <summary>
    /// The approved quantity is text. Comparing it with the request's Quantidade needs both parsed
    /// first, since as strings "10" sorts before "9".
    /// </summary>
    [XmlElement(ElementName = "QuantidadeAprovada", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string QuantidadeAprovada { get; set; }
    [XmlElement(ElementName = "PrecoMaximoConsumidor", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string PrecoMaximoConsumidor { get; set; }
    [XmlElement(ElementName = "PrecoFabricaUnitario", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string PrecoFabricaUnitario { get; set; }
    [XmlElement(ElementName = "PrecoVenda", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string PrecoVenda { get; set; }
    [XmlElement(ElementName = "PrecoAquisicaoUnitario", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string PrecoAquisicaoUnitario { get; set; }
    [XmlElement(ElementName = "ValorRepasseVarejo", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string ValorRepasseVarejo { get; set; }
    /// <summary>
    /// MotivoRejeicao and IndicadorUsoMenorPreco are raw strings: an absent element leaves them
    /// null, and an empty one gives an empty string.
    /// </summary>
    [XmlElement(ElementName = "MotivoRejeicao", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string MotivoRejeicao { get; set; }
    [XmlElement(ElementName = "IndicadorUsoMenorPreco", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public string IndicadorUsoMenorPreco { get; set; }
  }
  #endregion
}
