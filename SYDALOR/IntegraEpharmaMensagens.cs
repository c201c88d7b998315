/*
 * Data classes for the XML messages exchanged with the Epharma authorizer: request shapes and
 * reply shapes that XmlSerializer maps to and from elements. IntegraEpharmaEntity holds the fields
 * shared by every message, and each class adds the fields of its own transaction. Several requests
 * extend one another: consultation, then authorization with medicines, then a variant with
 * DadosPacientes or NumeroPedido; sale cancellation, then sale. The reply classes,
 * IntegraEpharmaCancelamentoAutorizacao and IntegraEpharmaInicializacao carry XmlRoot, so each
 * maps a root element named Epharma in the autorizador namespace, and XmlSerializer refuses a
 * document whose root has another name or namespace. The classes hold no logic: every member is a
 * settable property, mostly strings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALOR
{
    /// <summary>
    /// Consultation request, which IntegraEpharmaSolicitacaoAutorizacao extends, so every field
    /// here also goes out with each authorization request. It has no XmlRoot, so an XmlSerializer
    /// built on this type alone names the root element after the class and gives it no namespace.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaConsultaAutorizacao : IntegraEpharmaEntity
    {
        /// <summary>
        /// Transacao and NSUPos further down hide the base class properties of the same names. Code
        /// that holds this object typed as IntegraEpharmaEntity reads and writes the base copies,
        /// which are separate values from these.
        /// </summary>
        [XmlElement(ElementName = "Transacao")]
        public string Transacao { get; set; }

        [XmlElement(ElementName = "NumeroCartao")]
        public string NumeroCartao { get; set; }

        [XmlElement(ElementName = "CodigoProcessamento")]
        public string CodigoProcessamento { get; set; }

        [XmlElement(ElementName = "CodigoConvenioSaude")]
        public string CodigoConvenioSaude { get; set; }

        [XmlElement(ElementName = "NSUPos")]
        public string NSUPos { get; set; }

        [XmlElement(ElementName = "TipoConvenio")]
        public string TipoConvenio { get; set; }

        [XmlElement(ElementName = "CodigoControle")]
        public string CodigoControle { get; set; }

        [XmlElement(ElementName = "CodigoRedePBMS")]
        public string CodigoRedePBMS { get; set; }

        [XmlElement(ElementName = "VersaoLayout")]
        public string VersaoLayout { get; set; }

        [XmlElement(ElementName = "InformacaoConsultaReceita")]
        public InformacaoConsultaReceita InformacaoConsultaReceita { get; set; }
    }

    /// <summary>
    /// Reply to a consultation. Each of its child elements states the autorizador namespace in its
    /// own XmlElement, so it is matched only in that namespace.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaConsultaAutorizacaoResponse : IntegraEpharmaEntity
    {
        [XmlElement(ElementName = "NumeroCartao", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string NumeroCartao { get; set; }

        [XmlElement(ElementName = "CodigoProcessamento", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string CodigoProcessamento { get; set; }

        [XmlElement(ElementName = "CopiaReceita", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string CopiaReceita { get; set; }

        [XmlElement(ElementName = "CodigoControle", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string CodigoControle { get; set; }

        [XmlElement(ElementName = "CodigoRedePBMS", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string CodigoRedePBMS { get; set; }

        [XmlElement(ElementName = "VersaoLayout", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string VersaoLayout { get; set; }

        [XmlElement(ElementName = "CodigoResposta", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public string CodigoResposta { get; set; }

        /// <summary>
        /// The reply uses its own types for the prescription, medicines and patients blocks, not
        /// the request types that share those element names.
        /// </summary>
        [XmlElement(ElementName = "InformacaoConsultaReceita", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public InformacaoConsultaReceitaResponse InformacaoConsultaReceita { get; set; }

        [XmlElement(ElementName = "InformacoesMedicamentos", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public InformacoesMedicamentosResponse InformacoesMedicamentos { get; set; }

        [XmlElement(ElementName = "DadosPacientes", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public DadosPacientesResponse DadosPacientes { get; set; }

        /// <summary>
        /// xmlEnvio and xmlRetorno carry no XmlIgnore, so XmlSerializer maps them to elements of
        /// those names like any other public property. A reply without such elements leaves them
        /// null, and the same holds in the other classes that declare them.
        /// </summary>
        public string xmlEnvio { get; set; }
        public string xmlRetorno { get; set; }
    }

    /// <summary>
    /// Fields shared by every message class here; it has no XmlRoot of its own. When XmlSerializer
    /// writes a subclass, these members come ahead of the subclass's own.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaEntity
    {
        /// <summary>
        /// Codigo, CNPJLojaTerminal and Data carry no XmlElement, but XmlSerializer still maps each
        /// public property to an element named after it, so they are read and written under these
        /// same names.
        /// </summary>
        public string Codigo { get; set; }
        [XmlElement(ElementName = "Mensagem")]
        public string Mensagem { get; set; }

        [XmlElement(ElementName = "Transacao")]
        public string Transacao { get; set; }
        public string CNPJLojaTerminal { get; set; }
        public string Data { get; set; }

        [XmlElement(ElementName = "NSUPos")]
        public string NSUPos { get; set; }

        [XmlElement(ElementName = "CodigoTerminal")]
        public string CodigoTerminal { get; set; }

        [XmlElement(ElementName = "CodigoFarmacia")]
        public string CodigoFarmacia { get; set; }
    }

    /// <summary>
    /// Authorization cancellation, mapped on the same Epharma root as the replies. InformacaoFiscal
    /// is plain text here, while IntegraEpharmaCancelamentoVenda uses the InformacaoFiscal type for
    /// it.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaCancelamentoAutorizacao : IntegraEpharmaEntity
    {
        [XmlElement(ElementName = "CodigoProcessamento")]
        public string CodigoProcessamento { get; set; }

        [XmlElement(ElementName = "TipoConvenio")]
        public string TipoConvenio { get; set; }

        [XmlElement(ElementName = "CopiaReceita")]
        public string CopiaReceita { get; set; }

        [XmlElement(ElementName = "CodigoControle")]
        public string CodigoControle { get; set; }

        [XmlElement(ElementName = "CodigoRedePBMS")]
        public string CodigoRedePBMS { get; set; }

        [XmlElement(ElementName = "VersaoLayout")]
        public string VersaoLayout { get; set; }

        [XmlElement(ElementName = "NSUHost")]
        public string NSUHost { get; set; }

        [XmlElement(ElementName = "InformacaoFiscal")]
        public string InformacaoFiscal { get; set; }

        [XmlElement(ElementName = "CodigoResposta")]
        public string CodigoResposta { get; set; }

        public string xmlEnvio { get; set; }
        public string xmlRetorno { get; set; }
    }

    /// <summary>
    /// Reply to a sale cancellation. IntegraEpharmaVendaResponse extends it, so a sale reply is
    /// read with these same fields plus pedidoId.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaCancelamentoVendaResponse : IntegraEpharmaEntity
    {
        [XmlElement(ElementName = "CodigoProcessamento")]
        public string CodigoProcessamento { get; set; }

        [XmlElement(ElementName = "CodigoControle")]
        public string CodigoControle { get; set; }

        [XmlElement(ElementName = "CodigoRedePBMS")]
        public string CodigoRedePBMS { get; set; }

        [XmlElement(ElementName = "VersaoLayout")]
        public string VersaoLayout { get; set; }

        [XmlElement(ElementName = "CodigoResposta")]
        public string CodigoResposta { get; set; }

        [XmlElement(ElementName = "NSUHost")]
        public string NSUHost { get; set; }

        [XmlElement(ElementName = "ComplementoISO")]
        public string ComplementoISO { get; set; }

        public string xmlEnvio { get; set; }
        public string xmlRetorno { get; set; }
    }

    /// <summary>
    /// Sale cancellation request with no XML attributes: an XmlSerializer built on it names the
    /// root IntegraEpharmaCancelamentoVenda and each element after its property.
    /// IntegraEpharmaVenda extends it, so the sale request carries all of these fields.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaCancelamentoVenda : IntegraEpharmaEntity
    {
        public string TipoDocFiscal { get; set; }
        public string CodigoProcessamento { get; set; }
        public string TipoConvenio { get; set; }
        public string CodigoControle { get; set; }
        public string CodigoRedePBMS { get; set; }
        public string VersaoLayout { get; set; }
        public string NSUHost { get; set; }

        public InformacaoFiscal InformacaoFiscal { get; set; }
    }

    /// <summary>
    /// Closing request: the shared fields plus four code fields, all mapped by property name
    /// because none has an XML attribute.
    /// </summary>
    public class IntegraEpharmaFechamento : IntegraEpharmaEntity
    {
        public string CodigoProcessamento { get; set; }

        public string CodigoControle { get; set; }

        public string CodigoRedePBMS { get; set; }

        public string VersaoLayout { get; set; }
    }

    /// <summary>
    /// Reply to a closing. DadosPacientes and CupomImpresso are typed as plain strings here, unlike
    /// the consultation reply, which maps DadosPacientes to DadosPacientesResponse.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaFechamentoResponse : IntegraEpharmaEntity
    {
        [XmlElement(ElementName = "CodigoProcessamento")]
        public string CodigoProcessamento { get; set; }

        [XmlElement(ElementName = "CodigoControle")]
        public string CodigoControle { get; set; }

        [XmlElement(ElementName = "CodigoRedePBMS")]
        public string CodigoRedePBMS { get; set; }

        [XmlElement(ElementName = "VersaoLayout")]
        public string VersaoLayout { get; set; }

        [XmlElement(ElementName = "CodigoResposta")]
        public string CodigoResposta { get; set; }

        [XmlElement(ElementName = "NSUHost")]
        public string NSUHost { get; set; }

        [XmlElement(ElementName = "DadosPacientes")]
        public string DadosPacientes { get; set; }

        [XmlElement(ElementName = "CupomImpresso")]
        public string CupomImpresso { get; set; }

        [XmlElement(ElementName = "CNPJConvenio")]
        public string CNPJConvenio { get; set; }

        [XmlElement(ElementName = "CodigoRegraNegocio")]
        public string CodigoRegraNegocio { get; set; }

        public string xmlEnvio { get; set; }
        public string xmlRetorno { get; set; }
    }

    /// <summary>
    /// Terminal initialization message on the Epharma root: the shared fields plus xmlResposta,
    /// which the serializer also maps as an element of that name.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaInicializacao : IntegraEpharmaEntity
    {
        public string xmlResposta { get; set; }
    }

    /// <summary>
    /// Authorization request: the consultation fields plus the medicines block. The two classes
    /// below each extend it with one more element.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaSolicitacaoAutorizacao : IntegraEpharmaConsultaAutorizacao
    {
        [XmlElement(ElementName = "InformacoesMedicamentos")]
        public InformacoesMedicamentos InformacoesMedicamentos { get; set; }
    }

    [Serializable]
    public class IntegraEpharmaSolicitacaoAutorizacaoDependente : IntegraEpharmaSolicitacaoAutorizacao
    {
        [XmlElement(ElementName = "DadosPacientes")]
        public DadosPacientes DadosPacientes { get; set; }
    }

    /// <summary>
    /// NumeroPedido is text here, while IntegraEpharmaVenda and IntegraEpharmaAtualizaPedido
    /// declare their own NumeroPedido as an int and a string respectively.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaSolicitacaoAutorizacaoDelivery : IntegraEpharmaSolicitacaoAutorizacao
    {
        [XmlElement(ElementName = "NumeroPedido")]
        public string NumeroPedido { get; set; }
    }

    /// <summary>
    /// Reply to an authorization request. Its medicines block uses the reply type and states the
    /// autorizador namespace itself; the other elements give no namespace.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaSolicitacaoAutorizacaoResponse : IntegraEpharmaEntity
    {
        [XmlElement(ElementName = "NumeroCartao")]
        public string NumeroCartao { get; set; }

        [XmlElement(ElementName = "CodigoResposta")]
        public string CodigoResposta { get; set; }

        [XmlElement(ElementName = "NSUHost")]
        public string NSUHost { get; set; }

        [XmlElement(ElementName = "InformacoesMedicamentos", Namespace = "http://xsd.epharma.com.br/autorizador")]
        public InformacoesMedicamentosResponse InformacoesMedicamentos { get; set; }

        public string xmlEnvio { get; set; }
        public string xmlRetorno { get; set; }
    }

    /// <summary>
    /// Sale request: every field of the sale cancellation request plus the NSUHosts list and the
    /// order identifiers.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaVenda : IntegraEpharmaCancelamentoVenda
    {
        public List<NSUHosts> NSUHosts { get; set; }
        /// <summary>
        /// pedidoId and NumeroPedido are ints, so XmlSerializer always writes them, as 0 when
        /// unset. A string property left null is left out instead.
        /// </summary>
        public int pedidoId { get; set; }
        public int NumeroPedido { get; set; }
        public string estabelecimentoId { get; set; }
    }

    /// <summary>
    /// Sale reply: the sale cancellation reply plus pedidoId, which reads as 0 when the reply has
    /// no such element.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Epharma", Namespace = "http://xsd.epharma.com.br/autorizador")]
    public class IntegraEpharmaVendaResponse : IntegraEpharmaCancelamentoVendaResponse
    {
        public int pedidoId { get; set; }
    }

    /// <summary>
    /// Delivery order update built on the shared fields; none of its members carries an XML
    /// attribute.
    /// </summary>
    [Serializable]
    public class IntegraEpharmaAtualizaPedido : IntegraEpharmaEntity
    {
        public string NumeroPedido { get; set; }
        public string NumeroAutorizacao { get; set; }
        public string Cnpj { get; set; }
        /// <summary>
        /// CodigoOcorrencia and TipoServico are ints, so an unset one holds 0 rather than being
        /// absent.
        /// </summary>
        public int CodigoOcorrencia { get; set; }
        public int TipoServico { get; set; }
        public string NumeroServico { get; set; }
        /// <summary>
        /// Left unset, DataPostagem and DataEntrega hold DateTime.MinValue, which Util.GetDataValue
        /// turns into DBNull.
        /// </summary>
        public DateTime DataPostagem { get; set; }
        public DateTime DataEntrega { get; set; }
        public string DescricaoEntrega { get; set; }
        public string Observacao { get; set; }
    }
}
