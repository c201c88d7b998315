/*
 * Sends sales, sale cancellations, closing and authorization-query messages to the Epharma SOAP
 * web service and turns each XML reply into a typed response object. Each public call follows the
 * same path: it builds a SOAP 1.2 envelope as a string with login and password in the header, puts
 * the transaction XML inside a CDATA block, POSTs it as UTF-8, parses the reply and then looks at
 * every ExecuteResult element. A reply whose Mensagem code is missing or is anything other than
 * "00" or "77" throws an exception, except in Venda, which only writes it to the log. The results
 * go into class-level fields (oCancelamentoVendaResponse, oVendaResponse, oFechamentoResponse,
 * oConsultaAutorizacaoResponse, oSolicitacaoAutorizacaoResponse, xmlEnviado, xmlRetornado), so
 * these values are shared across calls on one instance. Venda expects earlier authorization and
 * ConsultaAutorizacao log rows for the order, because it rebuilds the medicine list, terminal,
 * pharmacy and control code from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Data;
using DataBaseAccessLib;
using SYDALOR.DOMINIO;
using SYDALOR.Concentrador;
using KraftSalesBusiness;
using AppServerLibrary;
using System.Net.Mail;

namespace SYDALOR
{
    public partial class IntegraEpharma
    {
        /// <summary>
        /// Sends one cancellation request and returns the deserialized reply. The caller fills in
        /// every field of CancelamentoVenda, because the method sets no defaults. Null fields that
        /// get padded (TipoConvenio, CodigoControle, CodigoTerminal, CodigoFarmacia, SerieNota,
        /// NumeroNota) raise NullReferenceException before any network call is made.
        /// </summary>
        public IntegraEpharmaCancelamentoVendaResponse CancelamentoVenda(string Login, string Senha, IntegraEpharmaCancelamentoVenda CancelamentoVenda)
        {
            try
            {
                // The endpoint comes from the stored parameter "UrlEpharma", unlike Fechamento and
                // ConsultaAutorizacao, which read the configured Concentrador client address.
                string endpointAddress = GetParametroValue("UrlEpharma");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpointAddress);
                // Fixed-width fields are left-padded with zeros, and PadLeft never truncates. For
                // example, CodigoFarmacia "12345" becomes "000000000012345", NumeroNota "987"
                // becomes "000000987", and a 10-digit NumeroNota is sent unchanged. Values are
                // concatenated as they are, with no XML escaping.
                string body = @"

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
                                        <Transacao>" + CancelamentoVenda.Transacao + @"</Transacao>
                                        <CodigoProcessamento>" + CancelamentoVenda.CodigoProcessamento + @"</CodigoProcessamento>
                                        <NSUPos>" + CancelamentoVenda.NSUPos + @"</NSUPos>
                                        <TipoConvenio>" + CancelamentoVenda.TipoConvenio.PadLeft(4, '0') + @"</TipoConvenio>
                                        <TipoDocFiscal>" + CancelamentoVenda.TipoDocFiscal+ @"</TipoDocFiscal>
                                        <CodigoControle>" + CancelamentoVenda.CodigoControle.PadLeft(3, '0')  + @"</CodigoControle>
                                        <CodigoRedePBMS>" + CancelamentoVenda.CodigoRedePBMS+ @"</CodigoRedePBMS>
                                        <VersaoLayout>" + CancelamentoVenda.VersaoLayout + @"</VersaoLayout>
                                        <CodigoTerminal>" + CancelamentoVenda.CodigoTerminal.PadLeft(8,'0') + @"</CodigoTerminal>
                                        <CodigoFarmacia>" + CancelamentoVenda.CodigoFarmacia.PadLeft(15,'0') + @"</CodigoFarmacia>
                                        <NSUHost>" + CancelamentoVenda.NSUHost + @"</NSUHost>
                                        <InformacaoFiscal>
                                        <DocumentoFiscalNFe>
                                            <SerieNota>" + CancelamentoVenda.InformacaoFiscal.DocumentoFiscalNFe.SerieNota.PadLeft(3, '0') + @"</SerieNota>
                                            <NumeroNota>" + CancelamentoVenda.InformacaoFiscal.DocumentoFiscalNFe.NumeroNota.PadLeft(9, '0') + @"</NumeroNota>
                                        </DocumentoFiscalNFe>
                                        </InformacaoFiscal>
                                    </Epharma>

                                     ]]>     
                            </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>

                       ";

                // The byte count, not the string length, goes into ContentLength. A name with "ç"
                // adds 2 bytes in UTF-8 but only 1 char, so using body.Length would declare a body
                // that is too short.
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] data = encoding.GetBytes(body);
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                request.ContentType = "application/soap+xml; charset=utf-8";

                // The request stream must be written and closed before GetResponse, otherwise the
                // POST body is not complete when the reply is requested.
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                // GetResponse throws WebException on HTTP error statuses, and the catch below
                // passes it on to the caller.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                response.Close();

                var xmlDoc = new XmlDocument();
                XmlTextReader xtr = new XmlTextReader(new StringReader(responseFromServer));
                // With no resolver, the parser does not fetch external DTDs or entities that the
                // reply might reference.
                xtr.XmlResolver = null;
                xmlDoc.Load(xtr);
                string tagToSearchFor = "ExecuteResult";
                // GetElementsByTagName matches the element name across the whole document,
                // whatever its namespace prefix, so every ExecuteResult in the envelope is
                // visited.
                XmlNodeList responseElements = xmlDoc.GetElementsByTagName(tagToSearchFor);
                for (int i = 0; i < responseElements.Count; i++)
                {
                    // Only the children of the first child node of ExecuteResult are checked for a
                    // Mensagem element. If that element exists, the whole ExecuteResult content is
                    // also read as a MensagemResponse to get the code.
                    for (int x = 0; x < responseElements[i].ChildNodes[0].ChildNodes.Count; x++)
                    {
                        if (responseElements[i].ChildNodes[0].ChildNodes[x].Name.Equals("Mensagem"))
                        {
                            MensagemResponse resposta = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(MensagemResponse));
                            // Only "00" and "77" pass. For example, "05" or an empty code throws
                            // here, and the message carries the code, the text and the raw reply
                            // XML.
                            if (string.IsNullOrEmpty(resposta.CodigoResposta) || (!resposta.CodigoResposta.Equals("00") && !resposta.CodigoResposta.Equals("77")))
                            {
                                throw new Exception("Erro Epharma - " + resposta.CodigoResposta + " - " + resposta.Mensagem + "|" + responseElements[i].InnerXml);
                            }
                        }
                    }
                }
                // The second pass runs only after every ExecuteResult has passed validation. Each
                // pass overwrites the field, so with several results the last one is returned, and
                // with none the field keeps whatever an earlier call left in it.
                for (int i = 0; i < responseElements.Count; i++)
                {
                    oCancelamentoVendaResponse = (IntegraEpharmaCancelamentoVendaResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(IntegraEpharmaCancelamentoVendaResponse));
                    // The sent envelope, which includes the login and password, and the inner
                    // reply XML are attached to the response for the caller to store.
                    oCancelamentoVendaResponse.xmlEnvio = body;
                    oCancelamentoVendaResponse.xmlRetorno = responseElements[i].InnerXml;
                }

                return oCancelamentoVendaResponse;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds and sends a sale for an order whose items were authorized before. It fetches the
        /// NF-e access key, reads each item's stored authorization reply to rebuild the medicine
        /// list, fills fixed header values and the NSU list, then posts and deserializes the reply.
        /// Reply error codes are only logged here, not thrown.
        /// </summary>
        public IntegraEpharmaVendaResponse Venda(string Login, string Senha, IntegraEpharmaVenda Venda)
        {
            try
            {
                // Uses the same "UrlEpharma" parameter as CancelamentoVenda. The request object is
                // created now but only configured and sent after the body is built.
                string endpointAddress = GetParametroValue("UrlEpharma");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpointAddress);
                
                // Stays empty unless the invoice XML has the exact declaration checked below and
                // an infProt row, and in that case the sale goes out with an empty NumeroChaveNfe.
                string chNfe = string.Empty;

                try
                {
                    IntegracoesExternasBusiness integracoes = new IntegracoesExternasBusiness();
                    // Looks up the invoice by number, series and establishment. A Status other
                    // than "OK" skips the whole service call and returns a response with
                    // CodigoResposta "99" and the returned XML text as Mensagem.
                    RetornoNota ret = integracoes.RetornoXMLNotas(Venda.InformacaoFiscal.DocumentoFiscalNFe.NumeroNota, Venda.InformacaoFiscal.DocumentoFiscalNFe.SerieNota, Venda.estabelecimentoId);

                    if (ret.Status.Equals("OK"))
                    {
                        string xmlDados = ret.XML;
                        // The match is exact and case-sensitive. A declaration written with double
                        // quotes or "utf-8" in lowercase fails it, and the key stays empty.
                        if (xmlDados.Contains("<?xml version='1.0' encoding='UTF-8'?>"))
                        {
                            DataSet xNF = new DataSet();
                            XmlTextReader xtrNota = new XmlTextReader(new StringReader(xmlDados));
                            xtrNota.XmlResolver = null;
                            // DataSet.ReadXml infers one table per repeated or complex element, so
                            // the protocol block shows up as a table named infProt with a chNFe
                            // column.
                            xNF.ReadXml(xtrNota);

                            // The key is taken from the first infProt row only.
                            DataTable infProt = xNF.Tables["infProt"];
                            if (infProt != null)
                            {
                                if (infProt.Rows.Count > 0)
                                {
                                    chNfe = infProt.Rows[0]["chNFe"].ToString();
                                }
                            }
                        }

                        // Resets the shared authorization field, so a deserialized item overwrites
                        // it, and items without a log row leave it as a fresh empty object.
                        oSolicitacaoAutorizacaoResponse = new IntegraEpharmaSolicitacaoAutorizacaoResponse();

                        string Medicamento = string.Empty;
                        PedidoItemData piLogica = new PedidoItemData();
                        piLogica.pedidoId = Venda.pedidoId;
                        // Loads every item of the order identified by Venda.pedidoId, one row per
                        // item with its pedidoEpharmaNSU and pedidoItemQuantidade.
                        DataTable dtItens = piLogica.ListaItensPedido();
                        // These fixed codes overwrite whatever the caller put in these fields, so
                        // only pedidoId, estabelecimentoId, the invoice data and the values read
                        // from the logs shape the request.
                        Venda.CodigoProcessamento = "000000";
                        Venda.Transacao = "0200";
                        Venda.CodigoRedePBMS = "009";
                        Venda.VersaoLayout = "007";
                        Venda.TipoDocFiscal = "200";
                        Venda.TipoConvenio = "2";

                        // A new list on each call, so NSUs from an earlier Venda on the same
                        // object are not carried over.
                        Venda.NSUHosts = new List<NSUHosts>();

                        // A fixed value, padded later to six digits, which leaves it as "000001".
                        Venda.NSUPos = "000001";

                        // One pass per order item. Each pass adds one NSU. A Medicamento entry is
                        // added only when a log row exists for that item's NSU.
                        for (int i = 0; i < dtItens.Rows.Count; i++)
                        {
                            LogIntegracao log = new LogIntegracao();
                            log.pedidoId = int.Parse(dtItens.Rows[i]["pedidoId"].ToString());
                            log.NSUHost = dtItens.Rows[i]["pedidoEpharmaNSU"].ToString();

                            // Cleared on every pass, so the values sent are those of the last
                            // item. If the last item has no log row, both are sent empty, and
                            // CodigoFarmacia becomes fifteen zeros after padding.
                            Venda.CodigoTerminal = "";
                            Venda.CodigoFarmacia = "";
                            // Finds log rows by order id and NSU, and only the first row returned
                            // is used.
                            DataTable dtLog = log.ListarLog();
                            if (dtLog != null)
                            {
                                if (dtLog.Rows.Count > 0)
                                {
                                    string xmlResposta = dtLog.Rows[0]["xmlResposta"].ToString();
                                    XmlDocument xmlDocLog = new XmlDocument();
                                    XmlTextReader xtrLog = new XmlTextReader(new StringReader(xmlResposta));
                                    xtrLog.XmlResolver = null;
                                    xmlDocLog.Load(xtrLog);

                                    // The stored reply XML is read as an authorization response to
                                    // recover the medicine data. Only Medicamento[0] is used, so
                                    // each item contributes exactly one entry.
                                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + xmlResposta, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));

                                    // The stored quantity is parsed as a decimal, converted to int
                                    // (Convert.ToInt32 rounds to the nearest even number, so 2.5
                                    // becomes 2) and padded to two digits, so 3 becomes "03". A
                                    // value of 100 keeps all three digits.
                                    Medicamento += @"<Medicamento>
                                            <TipoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[0].TipoMedicamento + @"</TipoMedicamento>
                                            <CodigoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[0].CodigoMedicamento + @"</CodigoMedicamento>
                                            <QuantidadeSolicitada>" + System.Convert.ToInt32(decimal.Parse(dtItens.Rows[i]["pedidoItemQuantidade"].ToString())).ToString().PadLeft(2, '0') + @"</QuantidadeSolicitada>
                                        </Medicamento>                             
                                    ";

                                    // Terminal and pharmacy codes come from the log row and not
                                    // from the establishment table.
                                    Venda.CodigoTerminal = dtLog.Rows[0]["CodigoTerminal"].ToString();
                                    Venda.CodigoFarmacia = dtLog.Rows[0]["CodigoFarmacia"].ToString();
                                }
                            }

                            // The item's NSU is added even when no log row was found, so the NSU
                            // list can have more entries than the medicine list.
                            NSUHosts nsuHosts = new NSUHosts();
                            nsuHosts.NSU = dtItens.Rows[i]["pedidoEpharmaNSU"].ToString();
                            Venda.NSUHosts.Add(nsuHosts);
                        }

                        // Reads the logged ConsultaAutorizacao for the order to reuse its control
                        // code.
                        LogIntegracao logDetalheConsulta = new LogIntegracao();
                        logDetalheConsulta.pedidoId = Venda.pedidoId;
                        logDetalheConsulta.TipoTransacao = "ConsultaAutorizacao";
                        DataTable dtLogDetalheConsulta = logDetalheConsulta.ListarLog();
                        if (dtLogDetalheConsulta != null)
                        {
                            if (dtLogDetalheConsulta.Rows.Count > 0)
                            {
                                // Takes the first logged row's code. With no rows it falls back to
                                // "000". If ListarLog returns null, the field keeps the caller's
                                // value.
                                Venda.CodigoControle = dtLogDetalheConsulta.Rows[0]["CodigoControle"].ToString();
                            }
                            else
                            {
                                Venda.CodigoControle = "000";
                            }

                        }
                        // For example, NSUs "123" and "456" give "<NSU>123</NSU><NSU>456</NSU>".
                        string strNSUHosts = string.Empty;
                        for (int i = 0; i < Venda.NSUHosts.Count; i++)
                        {
                            strNSUHosts = strNSUHosts + "<NSU>" + Venda.NSUHosts[i].NSU + "</NSU>";
                        }

                        // Unlike ConsultaAutorizacao, CodigoTerminal and CodigoControle are not
                        // padded here, so they are sent exactly as read from the logs or as set
                        // above.
                        string body = @"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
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
                                                          <TipoDocFiscal>" + Venda.TipoDocFiscal + @"</TipoDocFiscal>
                                                          <CodigoControle>" + Venda.CodigoControle + @"</CodigoControle>
                                                          <CodigoRedePBMS>" + Venda.CodigoRedePBMS + @"</CodigoRedePBMS>
                                                          <VersaoLayout>" + Venda.VersaoLayout + @"</VersaoLayout>
                                                          <CodigoTerminal>" + Venda.CodigoTerminal + @"</CodigoTerminal>
                                                          <CodigoFarmacia>" + Venda.CodigoFarmacia.PadLeft(15, '0') + @"</CodigoFarmacia>
                                                          <InformacoesMedicamentos>
                                                            " + Medicamento + @"
                                                          </InformacoesMedicamentos>
                                                          <NSUHosts>
                                                          " + strNSUHosts + @"
                                                          </NSUHosts>
                                                          <InformacaoFiscal>
                                                            <ChaveNFe>
                                                              <NumeroChaveNfe>" + chNfe + @"</NumeroChaveNfe>
                                                            </ChaveNFe>
                                                          </InformacaoFiscal>
                                                        </Epharma>
                                                        ]]>     
                                                    </web:xml>
                                                      </web:Execute>
                                                   </soap:Body>
                                                </soap:Envelope>";

                        UTF8Encoding encoding = new UTF8Encoding();
                        byte[] data = encoding.GetBytes(body);
                        // When a proxy is configured, its address for this endpoint replaces it
                        // with an explicit WebProxy that uses the process's default credentials,
                        // and the request also sends default credentials.
                        IWebProxy proxy = request.Proxy;
                        if (proxy != null)
                        {
                            string proxyURI = proxy.GetProxy(request.RequestUri).ToString();
                            request.UseDefaultCredentials = true;
                            request.Proxy = new WebProxy(proxyURI, false);
                            request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        request.Method = "POST";
                        request.ContentLength = data.Length;
                        request.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                        request.ContentType = "application/soap+xml; charset=utf-8";

                        Stream stream = request.GetRequestStream();
                        stream.Write(data, 0, data.Length);
                        stream.Close();

                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        Stream dataStream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(dataStream);
                        string responseFromServer = reader.ReadToEnd();
                        response.Close();

                        // Keeps the full sent and received text on the instance in addition to the
                        // response object.
                        this.xmlEnviado = body;
                        this.xmlRetornado = responseFromServer;

                        var xmlDoc = new XmlDocument();
                        XmlTextReader xtr = new XmlTextReader(new StringReader(responseFromServer));
                        xtr.XmlResolver = null;
                        xmlDoc.Load(xtr);
                        string tagToSearchFor = "ExecuteResult";
                        XmlNodeList responseElements = xmlDoc.GetElementsByTagName(tagToSearchFor);

                        // This writes the full raw reply onto whatever object the field already
                        // holds. Each ExecuteResult pass below replaces that object with one
                        // holding only the inner reply XML.
                        oVendaResponse.xmlRetorno = responseFromServer;
                        // Every ExecuteResult is checked and then deserialized in the same pass,
                        // so the last one wins. With none, the previous field value is returned.
                        for (int i = 0; i < responseElements.Count; i++)
                        {
                            for (int x = 0; x < responseElements[i].ChildNodes[0].ChildNodes.Count; x++)
                            {
                                if (responseElements[i].ChildNodes[0].ChildNodes[x].Name.Equals("Mensagem"))
                                {
                                    MensagemResponse resposta = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(MensagemResponse));
                                    if (string.IsNullOrEmpty(resposta.CodigoResposta) || (!resposta.CodigoResposta.Equals("00") && !resposta.CodigoResposta.Equals("77")))
                                    {
                                        // A rejected code only writes a log line with the NSU list
                                        // and order id, and the deserialized response is still
                                        // returned so the caller can inspect CodigoResposta.
                                        Util.WriteLog("Erro Epharma - " + resposta.CodigoResposta + " - " + resposta.Mensagem + "| NSU- " + strNSUHosts + "|Pedido " + piLogica.pedidoId.ToString() + "|" + responseElements[i].InnerXml);
                                    }
                                }
                            }
                            oVendaResponse = (IntegraEpharmaVendaResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(IntegraEpharmaVendaResponse));
                            oVendaResponse.xmlEnvio = body;
                            oVendaResponse.xmlRetorno = responseElements[i].InnerXml;
                            // The order id is copied from the request, so the caller can match the
                            // response to the order.
                            oVendaResponse.pedidoId = Venda.pedidoId;
                        }
                    }
                    else
                        return new IntegraEpharmaVendaResponse() { Mensagem = ret.XML, CodigoResposta = "99" };
                    return oVendaResponse;
                }
                catch (Exception err)
                {
                    // Errors from any step after the endpoint lookup reach the outer catch.
                    throw err;
                }
            }
            catch (Exception e)
            {
                // Rewraps as a plain Exception carrying only the message text, so callers cannot
                // tell a WebException from an XML or data error by type.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Sends a closing transaction built from the caller's fields and returns the last
        /// deserialized ExecuteResult. A Mensagem code other than "00" or "77" throws.
        /// </summary>
        public IntegraEpharmaFechamentoResponse Fechamento(string Login, string Senha, IntegraEpharmaFechamento Fechamento)
        {
            try
            {
                string endpointAddress = string.Empty;

                // The SOAP client is created only to read its configured endpoint address and is
                // closed right away, without making any call through it.
                SYDALOR.Concentrador.WsConcentradorSoapClient wsClient = new SYDALOR.Concentrador.WsConcentradorSoapClient();
                endpointAddress = wsClient.Endpoint.Address.Uri.OriginalString;
                wsClient.Close();

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpointAddress);
                // Transacao is written as "0500" no matter what the request object holds.
                // CodigoControle, CodigoRedePBMS and VersaoLayout go unpadded, while the other
                // fields are zero-padded, for example CodigoTerminal "42" becomes "00000042".
                string body = @"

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
                                              <Transacao>0500</Transacao>
                                              <CodigoProcessamento>" + Fechamento.CodigoProcessamento.PadLeft(6, '0') + @"</CodigoProcessamento>
                                              <NSUPos>" + Fechamento.NSUPos.PadLeft(6, '0') + @"</NSUPos>
                                              <CodigoControle>" + Fechamento.CodigoControle + @"</CodigoControle>
                                              <CodigoRedePBMS>" + Fechamento.CodigoRedePBMS + @"</CodigoRedePBMS>
                                              <VersaoLayout>" + Fechamento.VersaoLayout + @"</VersaoLayout>
                                              <CodigoTerminal>" + Fechamento.CodigoTerminal.PadLeft(8, '0') + @"</CodigoTerminal>
                                              <CodigoFarmacia>" + Fechamento.CodigoFarmacia.PadLeft(15, '0') + @"</CodigoFarmacia>
                                            </Epharma>
                                     ]]>     
                            </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>

                       ";

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] data = encoding.GetBytes(body);
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                request.ContentType = "application/soap+xml; charset=utf-8";

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                response.Close();

                // As in Venda, the sent and received text is also stored on the instance fields.
                xmlEnviado = body;
                xmlRetornado = responseFromServer;

                var xmlDoc = new XmlDocument();
                XmlTextReader xtr = new XmlTextReader(new StringReader(responseFromServer));
                xtr.XmlResolver = null;
                xmlDoc.Load(xtr);
                string tagToSearchFor = "ExecuteResult";
                XmlNodeList responseElements = xmlDoc.GetElementsByTagName(tagToSearchFor);
                // The validation pass runs over every result before any deserialization, so one
                // bad code throws before the response field changes.
                for (int i = 0; i < responseElements.Count; i++)
                {
                    for (int x = 0; x < responseElements[i].ChildNodes[0].ChildNodes.Count; x++)
                    {
                        if (responseElements[i].ChildNodes[0].ChildNodes[x].Name.Equals("Mensagem"))
                        {
                            MensagemResponse resposta = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(MensagemResponse));
                            if (string.IsNullOrEmpty(resposta.CodigoResposta) || (!resposta.CodigoResposta.Equals("00") && !resposta.CodigoResposta.Equals("77")))
                            {
                                throw new Exception("Erro Epharma - " + resposta.CodigoResposta + " - " + resposta.Mensagem + "|" + responseElements[i].InnerXml);
                            }
                        }
                    }
                }
                // The last ExecuteResult wins. If there are none, the field from an earlier call
                // is returned.
                for (int i = 0; i < responseElements.Count; i++)
                {
                    oFechamentoResponse = (IntegraEpharmaFechamentoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(IntegraEpharmaFechamentoResponse));
                    oFechamentoResponse.xmlEnvio = body;
                    oFechamentoResponse.xmlRetorno = responseElements[i].InnerXml;
                }

                return oFechamentoResponse;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Queries the status of an earlier authorization by its host NSU and returns the
        /// deserialized reply. This method's result is what Venda later reads back from the log as
        /// the CodigoControle.
        /// </summary>
        public IntegraEpharmaConsultaAutorizacaoResponse ConsultaAutorizacao(string Login, string Senha, IntegraEpharmaConsultaAutorizacao ConsultaAutorizacao)
        {
            try
            {
                // The endpoint is the configured Concentrador client address, as in Fechamento.
                string endpointAddress = string.Empty;
                SYDALOR.Concentrador.WsConcentradorSoapClient wsClient = new SYDALOR.Concentrador.WsConcentradorSoapClient();
                endpointAddress = wsClient.Endpoint.Address.Uri.OriginalString;
                wsClient.Close();

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpointAddress);
                // Every coded field except VersaoLayout is zero-padded, for example NumeroCartao
                // to 19 digits and CodigoConvenioSaude to 12. Null values raise
                // NullReferenceException before sending.
                string body = @"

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
                                          <Transacao>" + ConsultaAutorizacao.Transacao.PadLeft(4, '0') + @"</Transacao>
                                          <NumeroCartao>" + ConsultaAutorizacao.NumeroCartao.PadLeft(19, '0') + @"</NumeroCartao>
                                          <CodigoProcessamento>" + ConsultaAutorizacao.CodigoProcessamento.PadLeft(6, '0') + @"</CodigoProcessamento>
                                          <CodigoConvenioSaude>" + ConsultaAutorizacao.CodigoConvenioSaude.PadLeft(12, '0') + @"</CodigoConvenioSaude>
                                          <NSUPos>" + ConsultaAutorizacao.NSUPos.PadLeft(6, '0') + @"</NSUPos>
                                          <TipoConvenio>" + ConsultaAutorizacao.TipoConvenio.PadLeft(4, '0') + @"</TipoConvenio>
                                          <CodigoControle>" + ConsultaAutorizacao.CodigoControle.PadLeft(3, '0') + @"</CodigoControle>
                                          <CodigoRedePBMS>" + ConsultaAutorizacao.CodigoRedePBMS.PadLeft(3, '0') + @"</CodigoRedePBMS>
                                          <VersaoLayout>" + ConsultaAutorizacao.VersaoLayout + @"</VersaoLayout>
                                          <CodigoTerminal>" + ConsultaAutorizacao.CodigoTerminal.PadLeft(8, '0') + @"</CodigoTerminal>
                                          <CodigoFarmacia>" + ConsultaAutorizacao.CodigoFarmacia.PadLeft(15, '0') + @"</CodigoFarmacia>
                                          <InformacaoConsultaReceita>
                                            <InformacaoConsulta>
                                              <NSUHost>" + ConsultaAutorizacao.InformacaoConsultaReceita.InformacaoConsulta.NSUHost + @"</NSUHost>
                                            </InformacaoConsulta>
                                          </InformacaoConsultaReceita>
                                        </Epharma>

                                     ]]>     
                            </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>";

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] data = encoding.GetBytes(body);

                request.Method = "POST";
                request.ContentLength = data.Length;
                request.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                request.ContentType = "application/soap+xml; charset=utf-8";

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                response.Close();

                var xmlDoc = new XmlDocument();
                XmlTextReader xtr = new XmlTextReader(new StringReader(responseFromServer));
                xtr.XmlResolver = null;
                xmlDoc.Load(xtr);
                string tagToSearchFor = "ExecuteResult";
                XmlNodeList responseElements = xmlDoc.GetElementsByTagName(tagToSearchFor);
                // Validation and deserialization share one pass, so a rejected code in a later
                // result throws after earlier results have already been assigned to the field.
                for (int i = 0; i < responseElements.Count; i++)
                {
                    for (int x = 0; x < responseElements[i].ChildNodes[0].ChildNodes.Count; x++)
                    {
                        if (responseElements[i].ChildNodes[0].ChildNodes[x].Name.Equals("Mensagem"))
                        {
                            MensagemResponse resposta = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(MensagemResponse));
                            if (string.IsNullOrEmpty(resposta.CodigoResposta) || (!resposta.CodigoResposta.Equals("00") && !resposta.CodigoResposta.Equals("77")))
                            {
                                throw new Exception("Erro Epharma - " + resposta.CodigoResposta + " - " + resposta.Mensagem + "|" + responseElements[i].InnerXml);
                            }
                        }
                    }
                    oConsultaAutorizacaoResponse = (IntegraEpharmaConsultaAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + responseElements[i].InnerXml, typeof(IntegraEpharmaConsultaAutorizacaoResponse));
                    oConsultaAutorizacaoResponse.xmlEnvio = body;
                    oConsultaAutorizacaoResponse.xmlRetorno = responseElements[i].InnerXml;
                }
                return oConsultaAutorizacaoResponse;
            }
            catch (Exception e)
            {
                // As in Venda, callers get a plain Exception with only the message.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Returns true when the product query for ItemId returns at least one row. A null table or
        /// an empty table gives false.
        /// </summary>
        public bool ProdutoIntegraEPharma(string ItemId)
        {
            bool ProdutoIntegraEPharma = false;
            try
            {
                PedidoItemData pi = new PedidoItemData();
                pi.itemId = ItemId;
                // The query runs through the PedidoItemData object with only itemId set.
                DataTable dtProdutos = pi.ValidaProdutoIntegraEPharma();
                if (dtProdutos != null)
                {
                    if (dtProdutos.Rows.Count > 0)
                    {
                        ProdutoIntegraEPharma = true;
                    }
                }
                return ProdutoIntegraEPharma;
            }
            catch (Exception er)
            {
                // Only the message of any failure is passed on, wrapped in a new Exception.
                throw new Exception(er.Message);
            }
        }

        /// <summary>
        /// Returns the Epharma credentials and codes per establishment: all rows when
        /// estabelecimentoId is null or empty, otherwise only the matching one.
        /// </summary>
        public DataTable RetornaEstabelecimentosEpharma(string estabelecimentoId)
        {
            DataBaseAccess bd = new DataBaseAccess();
            try
            {
                // A failed open throws with the driver's last message, and the finally block still
                // calls close.
                if (!bd.open())
                {
                    throw new System.Exception(bd.LastMessage);
                }
                // int.Parse lets only integer text into the SQL. For example, "42" gives "where
                // 1=1 and estabelecimentoId=42", while "4a" throws FormatException before the
                // query runs. The constant 1=1 lets the optional clause be appended with "and".
                // NOLOCK reads without shared locks, so uncommitted rows can appear.
                string query = string.Format("SELECT kee.estabelecimentoId, kee.CNPJ, kee.CodigoTerminal, kee.CodigoFarmacia, kee.LoginEpharma, kee.SenhaEpharma FROM dbo.GarroNoEstab kee WITH(NOLOCK) where 1=1 {0}", !string.IsNullOrEmpty(estabelecimentoId) ? "and estabelecimentoId=" + int.Parse(estabelecimentoId) : string.Empty);
                DataTable dt = bd.getDataTable(query, this);
                return dt;
            }
            catch (Exception er)
            {
                throw er;
            }
            finally
            {
                // Runs on success, on exception and on a failed open.
                bd.close();
            }
        }

        /// <summary>
        /// Writes one operations log entry with the portal order code, action, protocol and request
        /// and response text. An empty order code writes nothing.
        /// </summary>
        protected void _SEM_USO_GravarLog(string pCodPedidoPortal, string pAction, string pProtocolo, string pRequest, string pResponse)
        {
            try
            {
                // Only an empty string returns early. A null code goes on to build the entry.
                if (pCodPedidoPortal == "")
                {
                    return;
                }
                SYDALOR.Entity.LogOperacoes log = new SYDALOR.Entity.LogOperacoes();
                log.CodPedidoPortal = pCodPedidoPortal;
                log.Action = pAction;
                log.Protocolo = pProtocolo;
                log.Request = pRequest;
                log.Response = pResponse;
                // Any exception thrown while building or saving the entry is caught and discarded,
                // so callers never see a logging failure.
                log.GravarLog();
            }
            catch (Exception)
            {
            }
        }
    }
}
