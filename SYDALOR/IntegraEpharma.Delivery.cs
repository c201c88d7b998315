/*
 * Builds SOAP 1.2 envelopes by string concatenation around an inner payload in CDATA, posts each
 * one to the URL read from the "UrlEpharma" parameter, and turns the "ExecuteResult" element of
 * each reply into response entities through Deserializar. CancelamentoAutorizacao rebuilds a
 * cancellation from stored order items and integration logs, then sends one request per collected
 * NSU. SolicitacaoAutorizacaoDelivery sends an authorization request for caller-supplied medicines
 * and throws when the reply's Mensagem reports a failure code. WSStream uploads a base64 file for
 * an order and returns an Arquivo entity, or the raw error body on an HTTP protocol error. The
 * methods write to class fields (oSolicitacaoAutorizacaoResponse, oVendaResponse, oArquivo,
 * xmlEnviado, xmlRetornado) and return them, so a result can still hold what an earlier call on
 * the same instance left there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using SYDALOR.Entity;
using System.Data;
using SYDALOR.DOMINIO;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;
using System.Net;
namespace SYDALOR
{
    public partial class IntegraEpharma
    {
        /// <summary>
        /// Returns an empty IntegraEpharmaVendaResponse without contacting the service when the
        /// order has no items, when an item has no stored NSU, or when a found log row has an empty
        /// xmlResposta. Otherwise it returns the response deserialized from the last ExecuteResult
        /// of the last request sent. Exceptions are wrapped twice, so the caller sees a single
        /// message made of the inner message followed by the inner stack trace.
        /// </summary>
        public IntegraEpharmaVendaResponse CancelamentoAutorizacao(string Login, string Senha, IntegraEpharmaVenda Venda)
        {
            try
            {
                // Collects one <Medicamento> fragment per medicine found in a logged
                // authorization. Once it is non-empty, the check at the end of each item iteration
                // ends the item loop.
                string Medicamentos = string.Empty;
                
                // Every request in this method posts to this one URL.
                string Url = GetParametroValue("UrlEpharma");

                try
                {
                    // Gets a fresh object here. It is replaced again each time a log row's stored
                    // reply is deserialized below.
                    oSolicitacaoAutorizacaoResponse = new IntegraEpharmaSolicitacaoAutorizacaoResponse();
                    // The same PedidoItemData object is reused below with Ean set, and it keeps
                    // this pedidoId for those lookups.
                    PedidoItemData PedIte = new PedidoItemData();
                    PedIte.pedidoId = Venda.pedidoId;
                    DataTable dtPedidItem = PedIte.ListaItensPedido();

                    // Only a non-null table with zero rows takes this early exit.
                    if (dtPedidItem != null)
                    {
                        if (dtPedidItem.Rows.Count == 0)
                        {
                            return new IntegraEpharmaVendaResponse();
                        }
                    }

                    // These are fixed header values for the cancellation message. They are padded
                    // when the envelope is built, for example TipoConvenio "2" is sent as "0002".
                    Venda.CodigoProcessamento = "010000";
                    Venda.Transacao = "0100";
                    Venda.CodigoRedePBMS = "009";
                    Venda.VersaoLayout = "007";
                    Venda.TipoDocFiscal = "200";
                    Venda.TipoConvenio = "2";
                    // A fresh list, so only the NSUs collected in this call are cancelled.
                    Venda.NSUHosts = new List<NSUHosts>();
                    Venda.NSUPos = "000001";
                    //Buscar pedido de venda log para saber quantidade de produtos confirmados no cancelamento 
                    for (int n = 0; n < dtPedidItem.Rows.Count; n++)
                    {
                        // The first log lookup filters by the order id and this item's NSU. If it
                        // returns no rows, the code retries with a new LogIntegracao that has only
                        // NumeroPedido set, so the retry has no NSU filter.
                        LogIntegracao logSolic = new LogIntegracao();
                        logSolic.pedidoId = Venda.pedidoId;
                        logSolic.NSUHost = dtPedidItem.Rows[n]["pedidoEpharmaNSU"].ToString();

                        // An item without an NSU ends the whole cancellation with an empty
                        // response, even when earlier items were already collected.
                        if (string.IsNullOrEmpty(dtPedidItem.Rows[n]["pedidoEpharmaNSU"].ToString()))
                        {
                            return new IntegraEpharmaVendaResponse();
                        }
                        if (!string.IsNullOrEmpty(dtPedidItem.Rows[n]["pedidoEpharmaNSU"].ToString()))
                        {
                            // The result can come back with zero rows. The next step then falls
                            // back to a lookup by NumeroPedido.
                            DataTable log = logSolic.ListarLog();
                            if (!(log.Rows.Count > 0))
                            {
                                logSolic = new LogIntegracao();
                                logSolic.pedidoId = Venda.NumeroPedido;
                                log = logSolic.ListarLog();
                            }
                            
                            if (log != null)
                            {
                                if (log.Rows.Count > 0)
                                {                                    
                                    // Only the first log row is read. Its stored reply text is
                                    // deserialized as an
                                    // IntegraEpharmaSolicitacaoAutorizacaoResponse to recover the
                                    // medicine list that was authorized.
                                    string xmlRetorno = log.Rows[0]["xmlResposta"].ToString();
                                    if (string.IsNullOrEmpty(xmlRetorno))
                                    {
                                        return new IntegraEpharmaVendaResponse();
                                    }
                                    XmlDocument xmlDoc = new XmlDocument();
                                    XmlTextReader xmlReader = new XmlTextReader(new StringReader(xmlRetorno));
                                    // With XmlResolver set to null, the reader does not fetch
                                    // external DTDs or entities referenced in the stored text
                                    // while loading.
                                    xmlReader.XmlResolver = null;
                                    xmlDoc.Load(xmlReader);
                                    string Tag = "Epharma";
                                    XmlNodeList nodeLst = xmlDoc.GetElementsByTagName(Tag);
                                    // An XML declaration is prepended to the stored text before it
                                    // is handed to Deserializar. The shared field now holds this
                                    // logged response.
                                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + xmlRetorno, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));

                                    // For each logged medicine, the order item is looked up by EAN
                                    // (CodigoMedicamento), and the quantity is taken from the
                                    // first matching row.
                                    for (int n1 = 0; n1 < oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento.Count; n1++)
                                    {
                                        PedIte.Ean = oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[n1].CodigoMedicamento;
                                        DataTable pedidoitem = PedIte.ListaItensPedidoEan();

                                        // The stored decimal quantity is converted to int and
                                        // padded to two digits, for example "3" becomes "03" and
                                        // "12" stays "12". If no item row matches the EAN, Rows[0]
                                        // throws and the method fails with a wrapped exception.
                                        Medicamentos = Medicamentos + @"<Medicamento>
                                            <TipoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[n1].TipoMedicamento + @"</TipoMedicamento>
                                            <CodigoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[n1].CodigoMedicamento + @"</CodigoMedicamento>
                                            <QuantidadeSolicitada>" + Convert.ToInt32(decimal.Parse(pedidoitem.Rows[0]["pedidoItemQuantidade"].ToString())).ToString().PadLeft(2, '0') + @"</QuantidadeSolicitada>
                                        </Medicamento>                             
                                    ";
                                    }
                                }
                            }
                            // The NSU is added even when no log row was found. Every item that
                            // reaches this point therefore gets its own cancellation request
                            // below.
                            NSUHosts nsu = new NSUHosts();
                            nsu.NSU = dtPedidItem.Rows[n]["pedidoEpharmaNSU"].ToString();
                            Venda.NSUHosts.Add(nsu);

                            // Terminal and pharmacy codes come from the first log row. A later
                            // item's log overwrites the values set by an earlier one.
                            if (log.Rows.Count > 0)
                            {
                                Venda.CodigoTerminal = log.Rows[0]["CodigoTerminal"].ToString();
                                Venda.CodigoFarmacia = log.Rows[0]["CodigoFarmacia"].ToString();
                            }
                        }
                        
                        // The loop stops after the first item whose log produced medicine
                        // fragments, and later items' NSUs are not collected. Example: items with
                        // NSUs A, B and C where A's log lists medicines, so only A is cancelled.
                        if(!string.IsNullOrEmpty(Medicamentos))
                        {
                            break;
                        }
                    }
                    // A second log lookup, by order id only, reads CodigoControle. It has the same
                    // NumeroPedido fallback as the item loop.
                    LogIntegracao logSol = new LogIntegracao();
                    logSol.pedidoId = Venda.pedidoId;

                    DataTable logTable = logSol.ListarLog();
                    // When the lookup returns null, CodigoControle keeps whatever value Venda
                    // already had.
                    if (logTable != null)
                    {
                        if (logTable.Rows.Count == 0)
                        {
                            logSol = new LogIntegracao();
                            logSol.pedidoId = Venda.NumeroPedido;
                            logTable = logSol.ListarLog();
                        }
                        // A missing row and an empty value both fall back to "000", for example a
                        // row holding "" sends "000".
                        if (logTable.Rows.Count > 0)
                        {
                            Venda.CodigoControle = logTable.Rows[0]["CodigoControle"].ToString();
                            if (string.IsNullOrEmpty(Venda.CodigoControle))
                            {
                                Venda.CodigoControle = "000";
                            }
                        }
                        else
                        {
                            Venda.CodigoControle = "000";
                        }
                    }
                        
                    // One HTTP request is sent per collected NSU. Each reply overwrites
                    // oVendaResponse, so the returned value reflects the last NSU's reply.
                    for (int i1 = 0; i1 < Venda.NSUHosts.Count; i1++)
                    {
                        HttpWebRequest req = (HttpWebRequest)
                        HttpWebRequest.Create(Url);
                        // The inner message sits in CDATA inside web:xml, so its markup travels as
                        // text. Padding: Transacao to 4, CodigoProcessamento and NSUPos to 6,
                        // TipoConvenio to 4, CodigoFarmacia trimmed then zero-padded to 15.
                        // CodigoControle, CodigoTerminal and the NSU are inserted as stored.
                        // PadLeft never shortens, so a longer value passes through unchanged.
                        string xmlcancelamento = @"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                                                   <soap:Header>
                                                      <web:Autenticacao>
                                                         <!--Optional:-->
                                                         <web:nmLogin>" + Login + @"</web:nmLogin>
                                                         <!--Optional:-->
                                                         <web:senha>" + Senha + @"</web:senha>
                                                         <!--Optional:-->
                                                         <web:nmServico>WsAutorizador</web:nmServico>
                                                         <!--Optional:-->
                                                         <web:versao>2.0</web:versao>
                                                      </web:Autenticacao>
                                                   </soap:Header>
                                                   <soap:Body>
                                                      <web:Execute>
                                                         <!--Optional:-->
                                                       <web:xml>
                                                            <![CDATA[<Epharma xmlns='http://xsd.epharma.com.br/autorizador'>
                                                              <Transacao>" + Venda.Transacao.PadLeft(4, '0') + @"</Transacao>
                                                              <CodigoProcessamento>" + Venda.CodigoProcessamento.PadLeft(6, '0') + @"</CodigoProcessamento>
                                                              <NSUPos>" + Venda.NSUPos.PadLeft(6, '0') + @"</NSUPos>
                                                              <TipoConvenio>" + Venda.TipoConvenio.PadLeft(4, '0') + @"</TipoConvenio>
                                                              <CodigoControle>" + Venda.CodigoControle + @"</CodigoControle>
                                                              <CodigoRedePBMS>" + Venda.CodigoRedePBMS + @"</CodigoRedePBMS>
                                                              <VersaoLayout>" + Venda.VersaoLayout + @"</VersaoLayout>
                                                              <CodigoTerminal>" + Venda.CodigoTerminal + @"</CodigoTerminal>
                                                              <CodigoFarmacia>" + Venda.CodigoFarmacia.Trim().PadLeft(15, '0') + @"</CodigoFarmacia>
                                                              <NSUHost>" + Venda.NSUHosts[i1].NSU + @"</NSUHost>
                                                              <InformacaoFiscal></InformacaoFiscal>                                                         
                                                        </Epharma>
                                                        ]]>     
                                                    </web:xml>
                                                      </web:Execute>
                                                   </soap:Body>
                                                </soap:Envelope>";

                        // ContentLength must be the UTF-8 byte count, not the character count, so
                        // any non-ASCII character counts for more than one.
                        UTF8Encoding encoding = new UTF8Encoding();
                        byte[] bytes = encoding.GetBytes(xmlcancelamento);
                        // Only the logged copy has the exact senha element replaced with
                        // asterisks; the bytes sent still carry the real value.
                        GravaAquivo("Envio " + xmlcancelamento.Replace("<web:senha>" + Senha + "</web:senha>", "<web:senha>****</web:senha>"));
                        // When the request has a proxy, the proxy address for this URL is resolved
                        // and replaced by an explicit WebProxy that uses the process's default
                        // credentials. Passing false for bypassOnLocal routes local addresses
                        // through it too.
                        IWebProxy proxy = req.Proxy;
                        if (proxy != null)
                        {
                            string proxyURI = proxy.GetProxy(req.RequestUri).ToString();
                            req.UseDefaultCredentials = true;
                            req.Proxy = new System.Net.WebProxy(proxyURI, false);
                            req.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        // The method, ContentLength, SOAPAction header and SOAP 1.2 content type
                        // must all be set before GetRequestStream opens the body for writing.
                        req.Method = "POST";
                        req.ContentLength = bytes.Length;
                        req.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                        req.ContentType = "application/soap+xml; charset=utf-8";
                        Stream requestStream = req.GetRequestStream();
                        requestStream.Write(bytes, 0, bytes.Length);
                        requestStream.Close();
                        // On a non-success HTTP status, GetResponse throws WebException. Here that
                        // reaches the catch blocks and becomes a plain Exception carrying only
                        // text.
                        HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                        Stream responseStream = response.GetResponseStream();
                        StreamReader streamReader = new StreamReader(responseStream);
                        string result = streamReader.ReadToEnd();
                        response.Close();

                        // The raw reply is logged unchanged, before any parsing.
                        GravaAquivo("Retorno " + result);
                        XmlDocument xmlDoc = new XmlDocument();
                        XmlTextReader xmlReader = new XmlTextReader(new StringReader(result));
                        xmlReader.XmlResolver = null;
                        xmlDoc.Load(xmlReader);
                        string Tag = "ExecuteResult";
                        // GetElementsByTagName matches on the qualified Name, so a prefixed
                        // element such as "x:ExecuteResult" would not be found.
                        XmlNodeList nodeLst = xmlDoc.GetElementsByTagName(Tag);
                        // This writes to the object the field already holds, before any parsing.
                        // If no ExecuteResult is found, that object is what the method returns.
                        oVendaResponse.xmlRetorno = result;
                        //validar xml 
                        for (int i = 0; i < nodeLst.Count; i++)
                        {
                             // Scans the children of ExecuteResult's first child for a Mensagem
                             // element. ChildNodes[0] requires ExecuteResult to have at least one
                             // child.
                             for (int n = 0; n < nodeLst[i].ChildNodes[0].ChildNodes.Count; n++)
                              {
                                if (nodeLst[i].ChildNodes[0].ChildNodes[n].Name.Equals("Mensagem"))
                                {
                                    // The ExecuteResult content, with a declaration prepended, is
                                    // read as a MensagemResponse to get the response code and
                                    // text.
                                    MensagemResponse mensage = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeLst[i].InnerXml, typeof(MensagemResponse));
                                    // A missing code, or any code other than "00" or "77", is only
                                    // written to the log. Processing continues, and the reply is
                                    // still deserialized below.
                                    if (string.IsNullOrEmpty(mensage.CodigoResposta) || !(mensage.CodigoResposta.Equals("00") || mensage.CodigoResposta.Equals("77")))
                                     {
                                        Util.WriteLog("Erro Epharma - " + mensage.CodigoResposta + " - " + mensage.Mensagem + "|" + nodeLst[i].InnerXml);
                                     }
                                }
			                }
                            // The ExecuteResult content becomes the response. xmlEnvio keeps the
                            // envelope exactly as sent, without the masking used for the log file.
                            oVendaResponse = (IntegraEpharmaVendaResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeLst[i].InnerXml, typeof(IntegraEpharmaVendaResponse));
                            oVendaResponse.xmlEnvio = xmlcancelamento;
                            oVendaResponse.xmlRetorno = nodeLst[i].InnerXml;
                            // The order id is copied from the request to link the response to the
                            // order.
                            oVendaResponse.pedidoId = Venda.pedidoId;
                        }
                    }
                }
                catch(Exception excep)
                {
                    // The stack trace is appended to the message text, so it survives the outer
                    // rethrow, which keeps only Message.
                    throw new Exception(excep.Message + excep.StackTrace);
                }
            }
            catch(Exception exc)
            {
                // Only the message is kept; the original exception type and inner exception are
                // not passed on.
                throw new Exception(exc.Message);
            }
            // Returns the class field, which is null or stale when no ExecuteResult was processed
            // in this call.
            return oVendaResponse;
        }
        /// <summary>
        /// Builds one authorization request from Solicitacao and posts it. The sent and received
        /// XML are stored in xmlEnviado and xmlRetornado. The method throws when the reply's
        /// Mensagem indicates failure, and otherwise returns the last ExecuteResult deserialized.
        /// Any exception is rethrown with its message only.
        /// </summary>
        public IntegraEpharmaSolicitacaoAutorizacaoResponse SolicitacaoAutorizacaoDelivery(  
            string Login, 
            string Senha, 
            IntegraEpharmaSolicitacaoAutorizacaoDelivery Solicitacao)
        {
            try
            {
                string Url = GetParametroValue("UrlEpharma");
                HttpWebRequest req = (HttpWebRequest)
                HttpWebRequest.Create(Url);
                string Medicamento = string.Empty;
                // Empty or null fields get a fixed default: "" for TipoMedicamento and
                // CodigoMedicamento, "0" for ValorMenorPreco, and zero strings of the padded width
                // for the rest. Examples: Quantidade "5" becomes "05" and null becomes "00";
                // ValorPrecoBase "1234" becomes "0001234"; CodigoCategoriaProduto null becomes
                // "00000000".
                for (int i = 0; i < Solicitacao.InformacoesMedicamentos.Medicamento.Count; i++)
                {
                    string TipoMedicamento = (!string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].TipoMedicamento))? Solicitacao.InformacoesMedicamentos.Medicamento[i].TipoMedicamento:"";
                    string CodigoMedicamento = !string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].CodigoMedicamento)? Solicitacao.InformacoesMedicamentos.Medicamento[i].CodigoMedicamento:"";
                    string Quantidade = (!string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].Quantidade)) ?Solicitacao.InformacoesMedicamentos.Medicamento[i].Quantidade.PadLeft(2,'0'):"00";
                    string ValorPrecoBase = (!string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].ValorPrecoBase)) ?Solicitacao.InformacoesMedicamentos.Medicamento[i].ValorPrecoBase.PadLeft(7,'0'):"0000000";
                    string ValorMenorPreco = (!string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].ValorMenorPreco))? Solicitacao.InformacoesMedicamentos.Medicamento[i].ValorMenorPreco:"0";
                    string CodigoTabelaPreco = (!string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].CodigoTabelaPreco))? Solicitacao.InformacoesMedicamentos.Medicamento[i].CodigoTabelaPreco.PadLeft(7,'0'):"0000000";
                    string CodigoCategoriaProduto = (!string.IsNullOrEmpty(Solicitacao.InformacoesMedicamentos.Medicamento[i].CodigoCategoriaProduto)) ?Solicitacao.InformacoesMedicamentos.Medicamento[i].CodigoCategoriaProduto.PadLeft(8,'0'):"00000000";

                    // Fragments are appended in list order, so the medicines are sent in the order
                    // the caller supplied them.
                    Medicamento = Medicamento + @" 
                                 <Medicamento>
                                      <TipoMedicamento>" + TipoMedicamento + @"</TipoMedicamento>
                                      <CodigoMedicamento>" + CodigoMedicamento + @"</CodigoMedicamento>
                                      <Quantidade>" + Quantidade + @"</Quantidade>
                                      <ValorPrecoBase>" + ValorPrecoBase + @"</ValorPrecoBase>
                                      <ValorMenorPreco>" + ValorMenorPreco + @"</ValorMenorPreco>
                                      <CodigoTabelaPreco>" + CodigoTabelaPreco + @"</CodigoTabelaPreco>
                                      <CodigoCategoriaProduto>" + CodigoCategoriaProduto + @"</CodigoCategoriaProduto>
                                    </Medicamento>
                                    ";
                }
                // Padding: CodigoConvenioSaude to 12, NSUPos to 6, TipoConvenio to 4,
                // CodigoControle to 3 and CodigoTerminal to 8, all with zeros. CodigoFarmacia is
                // padded with spaces to 15, and IdentificadorProfissional with zeros to 9. Any
                // padded field, and the InformacaoConsultaReceita chain, must be non-null or a
                // NullReferenceException is rewrapped by the catch.
                string xmlSolicitacao = @"

                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                           <soap:Header>
                              <web:Autenticacao>
                                 <!--Optional:-->
                                 <web:nmLogin>" + Login + @"</web:nmLogin>
                                 <!--Optional:-->
                                 <web:senha>" + Senha + @"</web:senha>
                                 <!--Optional:-->
                                 <web:nmServico>WsAutorizador</web:nmServico>
                                 <!--Optional:-->
                                 <web:versao>2.0</web:versao>
                              </web:Autenticacao>
                           </soap:Header>
                           <soap:Body>
                              <web:Execute>
                                 <!--Optional:-->
                               <web:xml>
                                    <![CDATA[<Epharma xmlns='http://xsd.epharma.com.br/autorizador'>
                                                  <Transacao>" + Solicitacao.Transacao + @"</Transacao>
                                                  <NumeroCartao>" + Solicitacao.NumeroCartao + @"</NumeroCartao>
                                                  <CodigoProcessamento>" + Solicitacao.CodigoProcessamento + @"</CodigoProcessamento>
                                                  <CodigoConvenioSaude>" + Solicitacao.CodigoConvenioSaude.PadLeft(12, '0') + @"</CodigoConvenioSaude>
                                                  <NSUPos>" + Solicitacao.NSUPos.PadLeft(6, '0') + @"</NSUPos>
                                                  <TipoConvenio>" + Solicitacao.TipoConvenio.PadLeft(4, '0') + @"</TipoConvenio>
                                                  <CodigoControle>" + Solicitacao.CodigoControle.PadLeft(3, '0') + @"</CodigoControle>
                                                  <CodigoRedePBMS>" + Solicitacao.CodigoRedePBMS + @"</CodigoRedePBMS>
                                                  <VersaoLayout>" + Solicitacao.VersaoLayout + @"</VersaoLayout>
                                                  <CodigoTerminal>" + Solicitacao.CodigoTerminal.PadLeft(8, '0') + @"</CodigoTerminal>
                                                  <CodigoFarmacia>" + Solicitacao.CodigoFarmacia.PadLeft(15, ' ') + @"</CodigoFarmacia>
                                                  <InformacaoConsultaReceita>
                                                    <InformacaoConsulta>
                                                      <InformacaoReceitaNaoCadastrada>
                                                        <DataReceitaMedica>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.DataReceitaMedica + @"</DataReceitaMedica>
                                                        <TipoIdentificadorProfissional>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.TipoIdentificadorProfissional + @"</TipoIdentificadorProfissional>
                                                        <IdentificadorProfissional>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.IdentificadorProfissional.PadLeft(9, '0') + @"</IdentificadorProfissional>
                                                        <UFMedico>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.UFMedico + @"</UFMedico>
                                                      </InformacaoReceitaNaoCadastrada>
                                                    </InformacaoConsulta>
                                                  </InformacaoConsultaReceita>
                                                  <InformacoesMedicamentos>" + Medicamento + @"                                                  
                                                  </InformacoesMedicamentos>
                                                 <NumeroPedido>" + Solicitacao.NumeroPedido + @"</NumeroPedido>
                                                </Epharma>
                                     ]]>     
                            </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>

                       ";
                // Posted the same way as a cancellation, but without proxy handling and without
                // writing the envelope to the log file.
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bytes = encoding.GetBytes(xmlSolicitacao);
                req.Method = "POST";
                req.ContentLength = bytes.Length;
                req.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                req.ContentType = "application/soap+xml; charset=utf-8";
                Stream requestStream = req.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                Stream responseStream = response.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);
                string result = streamReader.ReadToEnd();
                response.Close();
                // Both are stored before the reply is checked, so they hold this exchange even
                // when the code below throws. xmlEnviado contains the unmasked password.
                xmlEnviado = xmlSolicitacao;
                xmlRetornado = result;
                XmlDocument xmlDoc = new XmlDocument();
                XmlTextReader xmlReader = new XmlTextReader(new StringReader(result));
                xmlReader.XmlResolver = null;
                xmlDoc.Load(xmlReader);
                string Tag = "ExecuteResult";
                XmlNodeList nodeLst = xmlDoc.GetElementsByTagName(Tag);
                for (int i = 0; i < nodeLst.Count; i++)
                {
                    // Looks for a Mensagem element among the children of ExecuteResult's first
                    // child. Only a reply that has one can cause a throw.
                    for (int n = 0; n < nodeLst[i].ChildNodes[0].ChildNodes.Count; n++)
                    {
                        if (nodeLst[i].ChildNodes[0].ChildNodes[n].Name.Equals("Mensagem"))
                        {
                            MensagemResponse mensage = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeLst[i].InnerXml, typeof(MensagemResponse));
                            // Codes "00" and "77" pass. Code "14" throws with the card number
                            // added. Any other code throws with the code, the text and the raw
                            // XML, for example code "05" gives "Erro Epharma - 05 - text|xml".
                            // With a null code, the method throws only when message text is
                            // present.
                            if (mensage.CodigoResposta != null)
                            {
                                if (!(mensage.CodigoResposta.Equals("00") || mensage.CodigoResposta.Equals("77")) || string.IsNullOrEmpty(mensage.CodigoResposta))
                                {
                                    if (mensage.CodigoResposta.Equals("14"))
                                    {
                                        throw new Exception("Erro Epharma - " + mensage.CodigoResposta + " - " + mensage.Mensagem + " N° " + mensage.NumeroCartao + "|" + nodeLst[i].InnerXml);
                                    }
                                    else
                                    {
                                        throw new Exception("Erro Epharma - " + mensage.CodigoResposta + " - " + mensage.Mensagem + "|" + nodeLst[i].InnerXml);
                                    }
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(mensage.Mensagem))
                                {
                                    throw new Exception("Erro Epharma - " + mensage.Mensagem);
                                }
                            }
                        }
                    }
                }
                // Reached only when no message was rejected. Each ExecuteResult replaces the
                // shared field, so the last one wins. With none found, the field's previous value
                // is returned.
                for (int i = 0; i < nodeLst.Count; i++)
                {
                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeLst[i].InnerXml, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));
                    oSolicitacaoAutorizacaoResponse.xmlEnvio = xmlSolicitacao;
                    oSolicitacaoAutorizacaoResponse.xmlRetorno = nodeLst[i].InnerXml;
                }
            }
            catch (Exception exc)
            {
                throw new Exception(exc.Message);
            }
            return oSolicitacaoAutorizacaoResponse;
        }
        /// <summary>
        /// Uploads a file for an order as base64 in the ArquivoBase64 element and returns the
        /// Arquivo entity parsed from the reply. An HTTP protocol error returns the raw error body
        /// in Mensagem instead of throwing.
        /// </summary>
        public SYDALOR.Entity.Arquivo WSStream(string Login, string Senha, string nPedido, string cnpj, string tipoPessoa, string extencao, string arquivoPdf)
        {
            try
            {
                string Url = GetParametroValue("UrlEpharma");
                HttpWebRequest req = (HttpWebRequest)
                HttpWebRequest.Create(Url);
                // Placeholders: {0} nPedido, {1} cnpj, {2} tipoPessoa, {3} extencao, {4}
                // arquivoPdf, {5} Login, {6} Senha. The inner document inside CDATA carries its
                // own XML declaration.
                string xmlEnvio = string.Format(@"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                                                   <soap:Header>
                                                      <web:Autenticacao>
                                                         <!--Optional:-->
                                                         <web:nmLogin>{5}</web:nmLogin>
                                                         <!--Optional:-->
                                                         <web:senha>{6}</web:senha>
                                                         <!--Optional:-->
                                                         <web:nmServico>WsStream</web:nmServico>
                                                         <!--Optional:-->
                                                         <web:versao>1.0</web:versao>
                                                      </web:Autenticacao>
                                                   </soap:Header>
                                                   <soap:Body>
                                                      <web:Execute>
                                                         <!--Optional:-->
                                                       <web:xml><![CDATA[<?xml version='1.0' encoding='UTF-8'?><Arquivo xmlns='http://xsd.epharma.com.br/WsStream'>
                                                                 <Acao>DL</Acao> 
                                                                 <NumeroPedido>{0}</NumeroPedido>  
                                                                 <Cnpj>{1}</Cnpj> 
                                                                 <Tipo>{2}</Tipo> 
                                                                 <Extensao>{3}</Extensao>  
                                                                 <ArquivoBase64>{4}</ArquivoBase64>  
                                                              </Arquivo>]]></web:xml> 
                                                      </web:Execute>
                                                   </soap:Body> 
                                                  </soap:Envelope>", nPedido, cnpj, tipoPessoa, extencao, arquivoPdf, Login, Senha);
                // This is the same envelope with an empty ArquivoBase64. It is only written to the
                // log, so the log file does not hold the file content.
                string xmlEnvioSemArquivo = string.Format(@"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                                                   <soap:Header>
                                                      <web:Autenticacao>
                                                         <!--Optional:-->
                                                         <web:nmLogin>{5}</web:nmLogin>
                                                         <!--Optional:-->
                                                         <web:senha>{6}</web:senha>
                                                         <!--Optional:-->
                                                         <web:nmServico>WsStream</web:nmServico>
                                                         <!--Optional:-->
                                                         <web:versao>1.0</web:versao>
                                                      </web:Autenticacao>
                                                   </soap:Header>
                                                   <soap:Body>
                                                      <web:Execute>
                                                         <!--Optional:-->
                                                       <web:xml><![CDATA[<?xml version='1.0' encoding='UTF-8'?><Arquivo xmlns='http://xsd.epharma.com.br/WsStream'>
                                                                 <Acao>DL</Acao> 
                                                                 <NumeroPedido>{0}</NumeroPedido>  
                                                                 <Cnpj>{1}</Cnpj> 
                                                                 <Tipo>{2}</Tipo> 
                                                                 <Extensao>{3}</Extensao>  
                                                                 <ArquivoBase64>{4}</ArquivoBase64>  
                                                              </Arquivo>]]></web:xml> 
                                                      </web:Execute>
                                                   </soap:Body> 
                                                  </soap:Envelope>", nPedido, cnpj, tipoPessoa, extencao, "", Login, Senha);

                
                UTF8Encoding encoding = new UTF8Encoding();
                // The full envelope, including the file content, is what is sent.
                byte[] bytes = encoding.GetBytes(xmlEnvio);

                // Senha is masked in the logged copy as in the cancellation.
                GravaAquivo("Envio WSStream" + xmlEnvioSemArquivo.Replace("<web:senha>" + Senha + "</web:senha>", "<web:senha>****</web:senha>"));
                req.Method = "POST";
                req.ContentLength = bytes.Length;
                // This request sends a fixed SOAPAction string that differs from the one the two
                // authorizer methods use.
                req.Headers.Add("SOAPAction", "http://wshomolo.pbms.com.br:8010/WsConcentrador.asmx?op=Execute");
                req.ContentType = "application/soap+xml; charset=utf-8";
                Stream requestStream = req.GetRequestStream();

                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                Stream responseStream = response.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);
                string result = streamReader.ReadToEnd();
                response.Close();

               
                XmlDocument xmlDoc = new XmlDocument();
                XmlTextReader xmlReader = new XmlTextReader(new StringReader(result));
                xmlReader.XmlResolver = null;
                xmlDoc.Load(xmlReader);
                string Tag = "ExecuteResult";
                XmlNodeList nodeLst = xmlDoc.GetElementsByTagName(Tag);
                // Takes the text of the Mensagem element's first child, which requires that child
                // to exist. The text is set on whatever object oArquivo holds before the loop
                // below reassigns the field.
                for (int i = 0; i < nodeLst.Count; i++)
                {
                    for (int n = 0; n < nodeLst[i].ChildNodes[0].ChildNodes.Count; n++)
                    {
                        if (nodeLst[i].ChildNodes[0].ChildNodes[n].Name.Equals("Mensagem"))
                        {
                            oArquivo.Mensagem = "Erro Epharma - " + nodeLst[i].ChildNodes[0].ChildNodes[n].ChildNodes[0].Value;
                        }
                    }
                }
                for (int i = 0; i < nodeLst.Count; i++)
                {
                    //retorno Executeresuult
                    oArquivo = (SYDALOR.Entity.Arquivo)Deserializar(nodeLst[i].InnerXml, typeof(SYDALOR.Entity.Arquivo));
                    oArquivo.xmlResposta = nodeLst[i].InnerXml;
                }
            }
            catch(Exception exc)
            {
                // Only a WebException with ProtocolError status, meaning the server answered with
                // an error code, is turned into a returned value. All other exceptions, including
                // ones thrown inside the try, are rethrown with their message only.
                if (exc is WebException && ((WebException)exc).Status == WebExceptionStatus.ProtocolError)
                {
                    // cast exception to WebException, check status and get the response stream, wrap in using and do something with it...
                    var httpResponse = ((WebException)exc).Response;
                    using (var stream = httpResponse.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(stream);

                        string responseXml = reader.ReadToEnd();
                        string xmlrevisao = string.Empty;

                        // Parses the error body, strips namespace declarations and prefixes
                        // through RemoveNamespacePrefix and RemoveAllXmlNamespace, and removes
                        // some literal attribute texts into xmlrevisao. If the body is not XML,
                        // Parse throws from inside this catch, and that exception leaves the
                        // method unwrapped.
                        XDocument root = XDocument.Parse(responseXml, LoadOptions.PreserveWhitespace);
                        root.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                        RemoveNamespacePrefix(root.Root);
                        xmlrevisao = RemoveAllXmlNamespace(root.ToString());
                        xmlrevisao = xmlrevisao.Replace("nil=\"true\"", "").Replace("type=\"xsd:string\"", "").Replace("type=\"xsd:int\"", "").Replace("lang=\"en\"", "");
                        xmlrevisao = "<?xml version='1.0' encoding='UTF-8'?>"+xmlrevisao;
                        // Mensagem receives the raw body as read, not the revised text built
                        // above.
                        oArquivo.Mensagem = responseXml;
                        return oArquivo;  
                    }
                }
                // otherwise just throw
                throw new Exception(exc.Message);
            }
            // When no ExecuteResult was found, this is the object the field already held before
            // the call.
            return oArquivo;
        }
    }
}
