/*
 * Builds and posts the Epharma sale SOAP request for a delivery order in two variants.
 * VendaDelivery sends an NF-e access key in the fiscal block, and VendaDeliveryCupom sends a
 * coupon number instead. Both read the order's items through PedidoItemData and rebuild the
 * medication list from the authorization response stored in LogIntegracao. Both also collect the
 * item NSUs and take CodigoControle from the log row for NumeroPedido. The envelope is written to
 * file with the password masked and posted with HttpWebRequest, and each ExecuteResult element of
 * the reply is deserialized into IntegraEpharmaVendaResponse. Each call overwrites the instance
 * fields oVendaResponse, oSolicitacaoAutorizacaoResponse, xmlEnviado and xmlRetornado, so they
 * hold the values of the latest call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Web;
using System.Xml;
using System.Net;
using System.Data;
using SYDALOR.DOMINIO;
using KraftSalesBusiness;

namespace SYDALOR
{
    public partial class IntegraEpharma
    {
        /// <summary>
        /// Returns a fresh empty response when the order has no items, and a response with
        /// CodigoResposta 99 naming the item when an item has no pedidoEpharmaNSU. Otherwise it
        /// returns the response deserialized from the last ExecuteResult node. Venda is changed in
        /// place: fixed header codes, NSU list, terminal, pharmacy and control codes are all
        /// written into it.
        /// </summary>
        public IntegraEpharmaVendaResponse VendaDelivery(string Login, string Senha, IntegraEpharmaVenda Venda)
        {
            try
            {
                // Reset at the start so that a reply with no ExecuteResult element still returns
                // this object, carrying the xmlEnvio and xmlRetorno set further down, instead of
                // an earlier call's result.
                oVendaResponse = new IntegraEpharmaVendaResponse();

                // The request object is created here but its method, headers and proxy are
                // configured only after the body is built, just before the stream is opened.
                string URLEpharma = GetParametroValue("UrlEpharma");

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(URLEpharma);
                string chaveNfe = string.Empty;
                try
                {

                    //Buscando a NFE
                    KraftSalesBusiness.IntegracoesExternasBusiness oIntegracoes = new KraftSalesBusiness.IntegracoesExternasBusiness();
                    // Fetches the stored NF-e XML for the note number, series and establishment of
                    // this sale. Its result only feeds chaveNfe.
                    KraftSalesBusiness.RetornoNota oRetorno = oIntegracoes.RetornoXMLNotas(Venda.InformacaoFiscal.DocumentoFiscalNFe.NumeroNota, Venda.InformacaoFiscal.DocumentoFiscalNFe.SerieNota, Venda.estabelecimentoId);
                    if (!oRetorno.Status.Equals("ERRO"))
                    {
                        string xmlResposta = oRetorno.XML;
                        // Only text containing this exact single-quoted UTF-8 declaration is
                        // parsed. An ERRO status or any other text leaves chaveNfe empty, and the
                        // sale is then sent with an empty NumeroChaveNfe element.
                        if (xmlResposta.Contains("<?xml version='1.0' encoding='UTF-8'?>"))
                        {
                            DataSet dsRetornoA = new DataSet();
                            // DataSet.ReadXml maps repeated elements to tables, so the infProt
                            // element becomes a table whose columns include chNFe. Setting
                            // XmlResolver to null stops the reader from resolving external
                            // resources.
                            dsRetornoA.ReadXml(new XmlTextReader(new StringReader(xmlResposta)) { XmlResolver = null });
                            System.Data.DataTable dtInfProt = dsRetornoA.Tables["infProt"];
                            if (dtInfProt != null)
                            {

                                if (dtInfProt.Rows.Count > 0)
                                {
                                    // Only the first infProt row is used. If the table has no
                                    // rows, chaveNfe stays empty.
                                    chaveNfe = dtInfProt.Rows[0]["chNFe"].ToString();
                                }
                            }
                        }
                    }
                    oSolicitacaoAutorizacaoResponse = new IntegraEpharmaSolicitacaoAutorizacaoResponse();
                    string xml = string.Empty;
                    PedidoItemData oItemPedido = new PedidoItemData();
                    oItemPedido.pedidoId = Venda.pedidoId;
                    // Each row is one order item. The pedidoEpharmaNSU and itemId columns are read
                    // below.
                    DataTable dtItens = oItemPedido.ListaItensPedido();
                    if (dtItens != null)
                        if (dtItens.Rows.Count == 0) return new IntegraEpharmaVendaResponse();

                    // Fixed header values for the sale message. Transacao, CodigoProcessamento,
                    // NSUPos and TipoConvenio are left-padded again when placed in the envelope,
                    // e.g. TipoConvenio 2 becomes 0002.
                    Venda.CodigoProcessamento = "000000";
                    Venda.Transacao = "0200";
                    Venda.CodigoRedePBMS = "009";
                    Venda.VersaoLayout = "007";
                    Venda.TipoDocFiscal = "200";
                    Venda.TipoConvenio = "2";
                    // Starts empty on each call, so NSUs from an earlier call on the same Venda
                    // are not carried over.
                    Venda.NSUHosts = new List<NSUHosts>();
                    Venda.NSUPos = "000001"; //temporario

                    // Walks the items in order. Each item's NSU is added, and the loop stops at
                    // the first item whose log produced medication XML. Example: with three items
                    // where the first item's log holds medications, xml is filled at i = 0, the
                    // loop breaks, and only that one NSU is sent. If the first item has no log,
                    // the loop goes on to the second and adds both NSUs.
                    for (int i = 0; i < dtItens.Rows.Count; i++)
                    {
                        LogIntegracao log = new LogIntegracao();
                        log.pedidoId = Venda.pedidoId;
                        log.NSUHost = dtItens.Rows[i]["pedidoEpharmaNSU"].ToString();
                        // One item without an NSU aborts the whole sale before anything is sent,
                        // with code 99 and the item id in the message.
                        if (string.IsNullOrEmpty(dtItens.Rows[i]["pedidoEpharmaNSU"].ToString()))
                            return
                    new IntegraEpharmaVendaResponse()
                    {
                        Mensagem = "Item  " + dtItens.Rows[i]["itemId"].ToString() + " sem  NSU",
                        CodigoResposta = "99"
                    };
                        DataTable dtP;

                        if (!string.IsNullOrEmpty(dtItens.Rows[i]["pedidoEpharmaNSU"].ToString()))
                        {
                            // The first lookup uses the order id plus this item's NSU.
                            dtP = log.ListarLog();
                            if (dtP != null)
                            {
                                // Fallback chain: if nothing is found, a fresh log carrying only
                                // pedidoId is tried, then one carrying NumeroPedido. The first
                                // non-empty result is used.
                                if (dtP.Rows.Count == 0)
                                {
                                    log = new LogIntegracao();
                                    log.pedidoId = Venda.pedidoId;
                                    dtP = log.ListarLog();
                                }
                                if (dtP.Rows.Count == 0)
                                {
                                    log = new LogIntegracao();
                                    log.pedidoId = Venda.NumeroPedido;
                                    dtP = log.ListarLog();
                                }

                                // Only the first log row is used, both for the medication list and
                                // for terminal and pharmacy codes.
                                if (dtP.Rows.Count > 0)
                                {
                                    //Retornando o xml da scrits
                                    var xmlAutorizacao = dtP.Rows[0]["xmlResposta"].ToString();
                                    XmlDocument xmlDoc = new XmlDocument();
                                    XmlTextReader reader = new XmlTextReader(new StringReader(xmlAutorizacao)) { XmlResolver = null };
                                    xmlDoc.Load(reader);

                                    // The stored authorization reply is prefixed with a UTF-8 XML
                                    // declaration and deserialized. Its medication list, not the
                                    // order table, decides which medications are reported.
                                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + xmlAutorizacao, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));
                                    // Each authorized medication becomes one Medicamento element.
                                    // The quantity is looked up from the order by the medication
                                    // code used as EAN.
                                    for (int j = 0; j < oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento.Count; j++)
                                    {
                                        oItemPedido.Ean = oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[j].CodigoMedicamento;
                                        // Reuses oItemPedido with the Ean set, so the query
                                        // returns the order item for this code, and its first row
                                        // supplies the quantity.
                                        DataTable dt = oItemPedido.ListaItensPedidoEan();
                                        // Quantity is parsed as decimal, converted to int with
                                        // Convert.ToInt32 (which rounds to the nearest even on a
                                        // .5 tie), then padded to two digits. Example: "3" gives
                                        // 03, "12" stays 12, and 2.5 gives 02.
                                        xml = xml +
                                        @"<Medicamento>
                                            <TipoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[j].TipoMedicamento + @"</TipoMedicamento>
                                            <CodigoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[j].CodigoMedicamento + @"</CodigoMedicamento>
                                            <QuantidadeSolicitada>" + Convert.ToInt32(decimal.Parse(dt.Rows[0]["pedidoItemQuantidade"].ToString())).ToString().PadLeft(2, '0') + @"</QuantidadeSolicitada>
                                        </Medicamento>                             
                                    ";
                                    }
                                }
                            }
                            // The NSU is added even when no log row was found, so every item
                            // visited before the break is reported.
                            NSUHosts oNsu = new NSUHosts();
                            oNsu.NSU = dtItens.Rows[i]["pedidoEpharmaNSU"].ToString();
                            Venda.NSUHosts.Add(oNsu);
                            if (dtP.Rows.Count > 0)
                            {
                                // Later items that reach this point overwrite these values. An
                                // empty CodigoTerminal column becomes an empty string.
                                Venda.CodigoTerminal = !string.IsNullOrEmpty(dtP.Rows[0]["CodigoTerminal"].ToString()) ? dtP.Rows[0]["CodigoTerminal"].ToString() : string.Empty;
                                Venda.CodigoFarmacia = dtP.Rows[0]["CodigoFarmacia"].ToString();
                            }
                        }
                        // Stops after the first item that produced medication XML. Items after it
                        // are neither checked for NSU nor added.
                        if (!string.IsNullOrEmpty(xml))
                            break;
                    }
                    // The control code always comes from the log keyed by NumeroPedido,
                    // independent of which lookup fed the medications.
                    LogIntegracao logCont = new LogIntegracao();
                    logCont.pedidoId = Venda.NumeroPedido;
                    DataTable dtControle = logCont.ListarLog();
                    if (dtControle != null)
                    {
                        if (dtControle.Rows.Count > 0)
                        {
                            // Taken from the first row. An empty value is replaced with 000.
                            Venda.CodigoControle = dtControle.Rows[0]["CodigoControle"].ToString();
                            if (string.IsNullOrEmpty(Venda.CodigoControle))
                                Venda.CodigoControle = "000";
                        }
                        else
                        {
                            // No log row gives 000. A null table leaves whatever CodigoControle
                            // Venda already had.
                            Venda.CodigoControle = "000";
                        }
                    }
                    //Preenche a lista de NSU's
                    string xmlNSUHosts = string.Empty;
                    // NSUs are concatenated without separators, e.g. two NSUs give
                    // <NSU>a</NSU><NSU>b</NSU>.
                    for (int j = 0; j < Venda.NSUHosts.Count; j++)
                    {
                        xmlNSUHosts = xmlNSUHosts + "<NSU>" + Venda.NSUHosts[j].NSU + "</NSU>";
                    }


                    //Envia o XML de Venda
                    string xmlStr = @"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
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
                                                            " + xml + @"
                                                          </InformacoesMedicamentos>
                                                          <NSUHosts>
                                                          " + xmlNSUHosts + @"
                                                          </NSUHosts>
                                                          <InformacaoFiscal>
                                                            <ChaveNFe>
                                                              <NumeroChaveNfe>" + chaveNfe + @"</NumeroChaveNfe>
                                                            </ChaveNFe>
                                                          </InformacaoFiscal>
                                                        </Epharma>
                                                        ]]>     
                                                    </web:xml>
                                                      </web:Execute>
                                                   </soap:Body>
                                                </soap:Envelope>";
                    // The envelope above carries the Epharma message as CDATA text inside web:xml,
                    // so the service receives it as a string rather than as child elements.
                    // CodigoFarmacia is padded to 15 digits, e.g. 1234 becomes 000000000001234.
                    oVendaResponse.xmlEnvio = xmlStr;

                    UTF8Encoding encoding = new UTF8Encoding();
                    // The body is encoded to UTF-8 bytes first so that ContentLength matches the
                    // byte count, which is larger than the character count when accented text is
                    // present.
                    byte[] data = encoding.GetBytes(xmlStr);
                    // Every occurrence of the password text in the envelope is replaced before
                    // logging. With an empty password the envelope is logged unchanged, because
                    // Replace does not accept an empty search string.
                    GravaAquivo("Envio " + (string.IsNullOrEmpty(Senha) ? xmlStr : xmlStr.Replace(Senha, "******")));
                    // When a proxy is configured for the request, the proxy address for this URL
                    // is resolved. It is then replaced with an explicit WebProxy that uses the
                    // process's default credentials.
                    IWebProxy wprox = webReq.Proxy;
                    if (wprox != null)
                    {
                        string sUri = wprox.GetProxy(webReq.RequestUri).ToString();
                        webReq.UseDefaultCredentials = true;
                        webReq.Proxy = new WebProxy(sUri, false); //Se true bypassa as regras para URI's locais
                        webReq.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    }
                    webReq.Method = "POST";
                    // HttpWebRequest rejects changes to method, length and headers once the
                    // request stream is opened, so these are all set before GetRequestStream.
                    webReq.ContentLength = data.Length;
                    webReq.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                    webReq.ContentType = "application/soap+xml; charset=utf-8";
                    Stream stream = webReq.GetRequestStream();
                    stream.Write(data, 0, data.Length);
                    stream.Close();

                    // GetResponse throws WebException for error HTTP statuses. That exception
                    // reaches the inner catch and is rewrapped there.
                    HttpWebResponse webResponse = (HttpWebResponse)webReq.GetResponse();
                    Stream streamRes = webResponse.GetResponseStream();

                    StreamReader sr = new StreamReader(streamRes);
                    string returnString = sr.ReadToEnd();
                    webResponse.Close();

                    // Kept on the instance as well, so other members of the class can read the
                    // last exchange.
                    this.xmlEnviado = xmlStr;
                    this.xmlRetornado = returnString;
                    XmlDocument myXmlDocument = new XmlDocument();
                    // Parsed with XmlResolver null, as for the NF-e XML.
                    myXmlDocument.Load(new XmlTextReader(new StringReader(returnString)) { XmlResolver = null });
                    string tagRespostaVenda = "ExecuteResult";
                    // ExecuteResult is matched by element name in any namespace position. Zero
                    // matches leaves oVendaResponse as built above.
                    XmlNodeList nodeListLoaded = myXmlDocument.GetElementsByTagName(tagRespostaVenda);

                    oVendaResponse.xmlRetorno = returnString;
                    // Each ExecuteResult node is processed. The response returned is the one from
                    // the last node.
                    for (int i = 0; i < nodeListLoaded.Count; i++)
                    {
                        // Only the children of the first child of ExecuteResult are scanned,
                        // looking for a Mensagem element.
                        for (int j = 0; j < nodeListLoaded[i].ChildNodes[0].ChildNodes.Count; j++)
                        {
                            if (nodeListLoaded[i].ChildNodes[0].ChildNodes[j].Name.Equals("Mensagem"))
                            {
                                // The whole ExecuteResult content is deserialized as
                                // MensagemResponse just to read the code and message for logging.
                                MensagemResponse oResp = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeListLoaded[i].InnerXml, typeof(MensagemResponse));
                                // An empty code, or any code other than 00 or 77, is logged with
                                // the NSUs, the order id and the raw reply. The method still
                                // continues and returns the deserialized response.
                                if (string.IsNullOrEmpty(oResp.CodigoResposta) || (!oResp.CodigoResposta.Equals("00") && !oResp.CodigoResposta.Equals("77")))
                                {
                                    Util.WriteLog("Erro Epharma - " + oResp.CodigoResposta + " - " + oResp.Mensagem + "| NSU- " + xmlNSUHosts + "|Pedido " + oItemPedido.pedidoId.ToString() + "|" + nodeListLoaded[i].InnerXml);

                                }
                            }
                        }
                        // Replaces the response object, so the xmlEnvio and xmlRetorno set earlier
                        // must be written again on it.
                        oVendaResponse = (IntegraEpharmaVendaResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeListLoaded[i].InnerXml, typeof(IntegraEpharmaVendaResponse));
                        
                        oVendaResponse.xmlEnvio = xmlStr;
                        oVendaResponse.xmlRetorno = returnString;
                        oVendaResponse.pedidoId = Venda.pedidoId;
                    }
                }
                catch (Exception ex)
                {
                    // The inner catch puts the stack trace text into the message of a new plain
                    // Exception.
                    throw new Exception(ex.Message + ex.StackTrace);
                }
            }
            catch (Exception ex)
            {
                // Wraps again with only the message, so callers get a plain Exception whose text
                // holds the inner message and stack trace, while the original exception type is
                // not kept.
                throw new Exception(ex.Message);
            }
            return oVendaResponse;

        }

        /// <summary>
        /// Coupon variant of the sale. It sends TipoDocFiscal 100 and a DocumentoFiscal block with
        /// the coupon number instead of an NF-e key. It returns an empty response when there are no
        /// items or when an item lacks an NSU, and it reads logs only by NumeroPedido, with no
        /// fallback chain.
        /// </summary>
        public IntegraEpharmaVendaResponse VendaDeliveryCupom(string Login, string Senha, IntegraEpharmaVenda Venda)
        {
            try
            {
                // Same setup as VendaDelivery, but no NF-e lookup is done, and chaveNfe is not
                // placed in this envelope.
                string URLEpharma = GetParametroValue("UrlEpharma");

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(URLEpharma);


                string chaveNfe = string.Empty;
                try
                {

                    oSolicitacaoAutorizacaoResponse = new IntegraEpharmaSolicitacaoAutorizacaoResponse();
                    string xml = string.Empty;
                    PedidoItemData oItemPedido = new PedidoItemData();
                    oItemPedido.pedidoId = Venda.pedidoId;
                    // The item query and the early return for an empty order match VendaDelivery.
                    DataTable dtItens = oItemPedido.ListaItensPedido();
                    if (dtItens != null)
                        if (dtItens.Rows.Count == 0) return new IntegraEpharmaVendaResponse();

                    Venda.CodigoProcessamento = "000000";
                    Venda.Transacao = "0200";
                    Venda.CodigoRedePBMS = "009";
                    Venda.VersaoLayout = "007";
                    // The other fixed values match VendaDelivery. Only this document type differs.
                    Venda.TipoDocFiscal = "100";
                    Venda.TipoConvenio = "2";
                    Venda.NSUHosts = new List<NSUHosts>();
                    // The note number must parse as int. Non-numeric text or a value beyond int
                    // range throws, and the exception passes through both catches.
                    int notaCupom = int.Parse(Venda.InformacaoFiscal.DocumentoFiscalNFe.NumeroNota);
                    int.TryParse(Venda.InformacaoFiscal.DocumentoFiscalNFe.SerieNota, out int serieCupom);
                    // Keeps only the first six digits of a longer number. Example: 12345678 has 8
                    // digits, so it becomes 123456. Shorter numbers are left-padded in the
                    // envelope, e.g. 42 becomes 000042.
                    if (notaCupom.ToString().Length > 6)
                        notaCupom = int.Parse(notaCupom.ToString().Substring(0, 6));
                    Venda.NSUPos = "000001"; //temporario

                    for (int i = 0; i < dtItens.Rows.Count; i++)
                    {
                        LogIntegracao log = new LogIntegracao();
                        // The log is keyed by NumeroPedido plus the item's NSU, unlike the
                        // pedidoId key tried first in VendaDelivery.
                        log.pedidoId = Venda.NumeroPedido;
                        log.NSUHost = dtItens.Rows[i]["pedidoEpharmaNSU"].ToString();
                        // Here a missing NSU returns an empty response with no message or code.
                        if (string.IsNullOrEmpty(dtItens.Rows[i]["pedidoEpharmaNSU"].ToString()))
                            return new IntegraEpharmaVendaResponse();
                        if (!string.IsNullOrEmpty(dtItens.Rows[i]["pedidoEpharmaNSU"].ToString()))
                        {
                            DataTable dtP;
                            dtP = log.ListarLog();
                            // Without this guard branch, a null table simply skips the medication
                            // list for this item.
                            if (dtP != null)

                                if (dtP.Rows.Count > 0)
                                {
                                    //Retornando o xml da scrits
                                    var xmlAutorizacao = dtP.Rows[0]["xmlResposta"].ToString();
                                    XmlDocument xmlDoc = new XmlDocument();
                                    XmlTextReader reader = new XmlTextReader(new StringReader(xmlAutorizacao)) { XmlResolver = null };
                                    xmlDoc.Load(reader);

                                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + xmlAutorizacao, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));
                                    // The medication list and quantities are built exactly as in
                                    // VendaDelivery, including the two-digit quantity padding.
                                    for (int j = 0; j < oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento.Count; j++)
                                    {
                                        oItemPedido.Ean = oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[j].CodigoMedicamento;
                                        DataTable dt = oItemPedido.ListaItensPedidoEan();
                                        xml = xml +
                                        @"<Medicamento>
                                            <TipoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[j].TipoMedicamento + @"</TipoMedicamento>
                                            <CodigoMedicamento>" + oSolicitacaoAutorizacaoResponse.InformacoesMedicamentos.Medicamento[j].CodigoMedicamento + @"</CodigoMedicamento>
                                            <QuantidadeSolicitada>" + Convert.ToInt32(decimal.Parse(dt.Rows[0]["pedidoItemQuantidade"].ToString())).ToString().PadLeft(2, '0') + @"</QuantidadeSolicitada>
                                        </Medicamento>                             
                                    ";
                                    }
                                }
                            NSUHosts oNsu = new NSUHosts();
                            oNsu.NSU = dtItens.Rows[i]["pedidoEpharmaNSU"].ToString();
                            Venda.NSUHosts.Add(oNsu);
                            // Guarded against a null table. The terminal code is copied as is,
                            // without the empty-string fallback used in VendaDelivery.
                            if (dtP != null && dtP.Rows.Count > 0)
                            {
                                Venda.CodigoTerminal = dtP.Rows[0]["CodigoTerminal"].ToString();
                                Venda.CodigoFarmacia = dtP.Rows[0]["CodigoFarmacia"].ToString();
                            }
                        }
                        // Same early stop as in VendaDelivery, after the first item that yields
                        // medication XML.
                        if (!string.IsNullOrEmpty(xml))
                            break;
                    }
                    // Control code rules match VendaDelivery: the first row's value, else 000.
                    LogIntegracao logCont = new LogIntegracao();
                    logCont.pedidoId = Venda.NumeroPedido;
                    DataTable dtControle = logCont.ListarLog();
                    if (dtControle != null)
                    {
                        if (dtControle.Rows.Count > 0)
                        {
                            Venda.CodigoControle = dtControle.Rows[0]["CodigoControle"].ToString();
                            if (string.IsNullOrEmpty(Venda.CodigoControle))
                                Venda.CodigoControle = "000";
                        }
                        else
                        {
                            Venda.CodigoControle = "000";
                        }
                    }
                    //Preenche a lista de NSU's
                    string xmlNSUHosts = string.Empty;
                    // Same NSU concatenation as in VendaDelivery.
                    for (int j = 0; j < Venda.NSUHosts.Count; j++)
                    {
                        xmlNSUHosts = xmlNSUHosts + "<NSU>" + Venda.NSUHosts[j].NSU + "</NSU>";
                    }


                    //Envia o XML de Venda
                    string xmlStr = @"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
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
                                                            " + xml + @"
                                                          </InformacoesMedicamentos>
                                                          <NSUHosts>
                                                          " + xmlNSUHosts + @"
                                                          </NSUHosts>
                                                    <InformacaoFiscal>
                                                        <DocumentoFiscal>
                                                        <NumeroPDVLoja>0001</NumeroPDVLoja>
                                                        <NumeroCupomFiscalPDV>" + notaCupom.ToString().PadLeft(6, '0') + @"</NumeroCupomFiscalPDV>
                                                        </DocumentoFiscal>
                                                        </InformacaoFiscal>
                                                          </Epharma>
                                                        ]]>     
                                                    </web:xml>
                                                      </web:Execute>
                                                   </soap:Body>
                                                </soap:Envelope>";

                    // Encoding, masked logging, proxy handling and request order match
                    // VendaDelivery. Unlike there, the envelope is not stored in xmlEnvio before
                    // sending.
                    UTF8Encoding encoding = new UTF8Encoding();
                    byte[] data = encoding.GetBytes(xmlStr);
                    GravaAquivo("Envio " + (string.IsNullOrEmpty(Senha) ? xmlStr : xmlStr.Replace(Senha, "******")));
                    IWebProxy wprox = webReq.Proxy;
                    if (wprox != null)
                    {
                        string sUri = wprox.GetProxy(webReq.RequestUri).ToString();
                        webReq.UseDefaultCredentials = true;
                        webReq.Proxy = new WebProxy(sUri, false); //Se true bypassa as regras para URI's locais
                        webReq.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    }
                    webReq.Method = "POST";
                    webReq.ContentLength = data.Length;
                    webReq.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                    webReq.ContentType = "application/soap+xml; charset=utf-8";
                    // The stream is opened only after method, length and headers are set.
                    Stream stream = webReq.GetRequestStream();
                    stream.Write(data, 0, data.Length);
                    stream.Close();

                    HttpWebResponse webResponse = (HttpWebResponse)webReq.GetResponse();
                    Stream streamRes = webResponse.GetResponseStream();

                    StreamReader sr = new StreamReader(streamRes);
                    string returnString = sr.ReadToEnd();
                    webResponse.Close();

                    this.xmlEnviado = xmlStr;
                    this.xmlRetornado = returnString;
                    XmlDocument myXmlDocument = new XmlDocument();
                    myXmlDocument.Load(new XmlTextReader(new StringReader(returnString)) { XmlResolver = null });
                    string tagRespostaVenda = "ExecuteResult";
                    XmlNodeList nodeListLoaded = myXmlDocument.GetElementsByTagName(tagRespostaVenda);

                    // This method does not create a new oVendaResponse first, so this writes into
                    // the object left in the field by an earlier call on the instance.
                    oVendaResponse.xmlRetorno = returnString;
                    for (int i = 0; i < nodeListLoaded.Count; i++)
                    {
                        for (int j = 0; j < nodeListLoaded[i].ChildNodes[0].ChildNodes.Count; j++)
                        {
                            if (nodeListLoaded[i].ChildNodes[0].ChildNodes[j].Name.Equals("Mensagem"))
                            {
                                MensagemResponse oResp = (MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeListLoaded[i].InnerXml, typeof(MensagemResponse));
                                if (string.IsNullOrEmpty(oResp.CodigoResposta) || (!oResp.CodigoResposta.Equals("00") && !oResp.CodigoResposta.Equals("77")))
                                {
                                    // The log line here carries only the code, the message and the
                                    // raw node, without the NSUs or order id.
                                    Util.WriteLog("Erro Epharma - " + oResp.CodigoResposta + " - " + oResp.Mensagem + "|" + nodeListLoaded[i].InnerXml);

                                }
                            }
                        }
                        oVendaResponse = (IntegraEpharmaVendaResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodeListLoaded[i].InnerXml, typeof(IntegraEpharmaVendaResponse));
                        oVendaResponse.xmlEnvio = xmlStr;
                        // Unlike VendaDelivery, xmlRetorno keeps only the inner XML of this
                        // ExecuteResult node, not the whole SOAP reply.
                        oVendaResponse.xmlRetorno = nodeListLoaded[i].InnerXml;
                        oVendaResponse.pedidoId = Venda.pedidoId;

                    }
                }
                catch (Exception)
                {
                    // Rethrows with the original stack. The outer catch then wraps it in a plain
                    // Exception with only the message.
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // Returns the field, which holds the last deserialized ExecuteResult or the object it
            // held before this call.
            return oVendaResponse;

        }
    }
}
