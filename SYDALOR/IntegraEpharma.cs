/*
 * Calls a remote SOAP delivery service over HTTP: each request method builds a SOAP 1.2 envelope
 * by string concatenation, with login and password in the header and an action code inside a CDATA
 * payload. It posts the envelope to the URL stored under the UrlEpharma parameter and reads the
 * XML reply. ListaPedido turns the reply into a Pedidos object. ListaOcorrencia and
 * AcompanhaStatusPedido call Ocorrencia.Deletar and then Ocorrencia.Incluir for each occurrence
 * row, and AtualizaPedido sends one order status update. AcompanhaStatusPedido chains into
 * AtualizaStatusPedidos, which reads the stored authorization number and calls AtualizaPedido on a
 * new instance. Three methods log through LogEpharma with the password masked by OcultarSenha.
 */
using SYDALOR.Entity;
using SYDALOR.DOMINIO;
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Data;
using System.Web;
using System.Xml;

namespace SYDALOR
{
    [Serializable()]
    public partial class IntegraEpharma
    {
        /// <summary>
        /// SetInstance creates each of these once, at construction; the request methods below build
        /// their own local objects and do not read these fields.
        /// </summary>
        private IntegraEpharmaAtualizaPedido oAtualizaPedido;
        private IntegraEpharmaInicializacao oInicializacao;
        private IntegraEpharmaSolicitacaoAutorizacao oSolicitacaoAutorizacao;
        private IntegraEpharmaSolicitacaoAutorizacaoResponse oSolicitacaoAutorizacaoResponse;
        private IntegraEpharmaFechamento oFechamento;
        private IntegraEpharmaFechamentoResponse oFechamentoResponse;
        private IntegraEpharmaCancelamentoAutorizacao oCancelamento;
        private IntegraEpharmaCancelamentoVenda oCancelamentoVenda;
        private IntegraEpharmaCancelamentoVendaResponse oCancelamentoVendaResponse;
        private IntegraEpharmaVenda oVenda;
        private IntegraEpharmaConsultaAutorizacao oConsultaAutorizacao;
        private IntegraEpharmaConsultaAutorizacaoResponse oConsultaAutorizacaoResponse;
        private IntegraEpharmaVendaResponse oVendaResponse;
        private Arquivo oArquivo;

        /// <summary>
        /// Holds the last request envelope and raw reply text, set only by ListaPedido and
        /// AtualizaPedido on this instance. AtualizaStatusPedidos calls AtualizaPedido on a
        /// separate instance, so that exchange is stored there and not here.
        /// </summary>
        public string xmlEnviado = "";
        public string xmlRetornado = "";

        public IntegraEpharma()
        {
            // Runs before any other member, so every document field starts non-null.
            SetInstance();
        }
        /// <summary> 
        /// Obtém valor parâmetro.
        /// </summary> 
        protected string GetParametroValue(string Key)
        {
            // Stays empty when the filter returns a null table or no rows, so callers get an empty
            // string rather than null for a missing key.
            string retval = string.Empty;
            try
            {
                // The lookup goes through ParametrosConfig: the key is set as the filter before
                // ListarFiltro is called.
                JALLENIX.DATAENTITIES.ParametrosConfig oParam = new JALLENIX.DATAENTITIES.ParametrosConfig();
                oParam.parametroKey = Key;
                DataTable dt = oParam.ListarFiltro();
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // If several rows share the key, only the first row's parametroValue is
                        // used.
                        retval = dt.Rows[0]["parametroValue"].ToString();
                    }
                }
            }
            catch (Exception)
            {
              
                // A bare throw rethrows with the original stack trace, so any database error
                // reaches the caller unchanged.
                throw;
            }
            return retval;
        }

        /// <summary> 
        /// Oculta a senha do XML antes de gravá-lo no log.
        /// </summary> 
        private static string OcultarSenha(string xml, string senha)
        {
            // With no XML or no password there is nothing to mask, so the input is returned as is.
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(senha))
                return xml;
            // Matches only the exact element text; for example, with password abc the text
            // <web:senha>abc</web:senha> becomes <web:senha>****</web:senha>. Any other spacing or
            // prefix inside the tag is left untouched.
            return xml.Replace("<web:senha>" + senha + "</web:senha>", "<web:senha>****</web:senha>");
        }

        /// <summary> 
        /// Instanciar objeto da classe interna de documentos da Epharma.
        /// </summary> 
        private void SetInstance()
        {
            this.oAtualizaPedido = new IntegraEpharmaAtualizaPedido();
            this.oInicializacao = new IntegraEpharmaInicializacao();
            this.oSolicitacaoAutorizacao = new IntegraEpharmaSolicitacaoAutorizacao();
            this.oFechamento = new IntegraEpharmaFechamento();
            this.oCancelamento = new IntegraEpharmaCancelamentoAutorizacao();
            this.oCancelamentoVenda = new IntegraEpharmaCancelamentoVenda();
            this.oCancelamentoVendaResponse = new IntegraEpharmaCancelamentoVendaResponse();
            this.oSolicitacaoAutorizacaoResponse = new IntegraEpharmaSolicitacaoAutorizacaoResponse();
            this.oVenda = new IntegraEpharmaVenda();
            this.oConsultaAutorizacao = new IntegraEpharmaConsultaAutorizacao();
            this.oConsultaAutorizacaoResponse = new IntegraEpharmaConsultaAutorizacaoResponse();
            this.oVendaResponse = new IntegraEpharmaVendaResponse();
            this.oFechamentoResponse = new IntegraEpharmaFechamentoResponse();
            this.oArquivo = new Arquivo();
        }

        /// <summary>
        /// Requests the order list for one CNPJ with action LP and deserializes the reply into
        /// Pedidos. It never throws: on any failure it returns a Pedidos with Status "ERRO", the
        /// exception message and both XML texts.
        /// </summary>
        public Pedidos ListaPedido(string Login, string Senha, string CNPJ)
        {
            Pedidos retorno = new Pedidos();
            string line = string.Empty;
            string xmlEnvio = string.Empty;
            try
            {
                // An empty or malformed URL makes WebRequest.Create throw, which lands in the
                // catch below and comes back as an ERRO result.
                string EpharmaUrl = GetParametroValue("UrlEpharma");  

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(EpharmaUrl);

                // This request declares service version 2.0, while the other methods send 1.0. The
                // CNPJ is trimmed, and a null CNPJ throws here, giving an ERRO result with an
                // empty xmlEnvio.
                xmlEnvio = @"
                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                           <soap:Header>
                              <web:Autenticacao>
                                 <!--Optional:-->
                                 <web:nmLogin>" + Login + @"</web:nmLogin>
                                 <!--Optional:-->
                                 <web:senha>" + Senha + @"</web:senha>
                                 <!--Optional:-->
                                 <web:nmServico>WsDelivery</web:nmServico>
                                 <!--Optional:-->
                                 <web:versao>2.0</web:versao>
                              </web:Autenticacao>
                           </soap:Header>
                           <soap:Body>
                              <web:Execute>
                                 <!--Optional:-->
                               <web:xml><![CDATA[<?xml version='1.0' encoding='UTF-8'?>
                                          <Delivery xmlns='http://xsd.epharma.com.br/WsDelivery'>
                                                 <Acao>LP</Acao>
                                                 <Cnpj>" + CNPJ.Trim() + @"</Cnpj>
                                             </Delivery>
                                            ]]>
                                          </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>

                       ";

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                // ContentLength must be the UTF-8 byte count, not the character count, or any
                // non-ASCII character in the login or password would make the declared length
                // wrong.
                byte[] data = encoding.GetBytes(xmlEnvio);

                req.Method = "POST";
                req.ContentLength = data.Length;

                // The SOAPAction header and the application/soap+xml content type together mark
                // this as a SOAP 1.2 call to the Execute operation.
                req.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                req.ContentType = "application/soap+xml; charset=utf-8";

                // The body must be written and the stream closed before GetResponse; otherwise the
                // request is not complete when the response is awaited.
                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                // HttpWebRequest throws a WebException with status ProtocolError when the server
                // answers with a non-success HTTP status; that case is handled in the catch.
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                Stream RetornoXML = response.GetResponseStream();
                StreamReader reader = new StreamReader(RetornoXML);

                line = reader.ReadToEnd();
                response.Close();
                // The raw exchange is kept on the instance before parsing, so it is still there if
                // the reply turns out not to be valid XML.
                xmlEnviado = xmlEnvio;
                xmlRetornado = line;
                XmlDocument doc = new XmlDocument();
                // The reply is parsed from the string already read, because the response stream is
                // closed by this point.
                doc.Load(new XmlTextReader(new StringReader(line)));
                string element = "Delivery";
                XmlNodeList nodeListDelivery = doc.GetElementsByTagName(element);

                // Each matching Delivery element is deserialized, but each result overwrites the
                // previous one, so the last match wins. With no match the empty Pedidos created at
                // the start is returned.
                for (int x = 0; x < nodeListDelivery.Count; x++)
                {
                    retorno = (Pedidos)Deserializar(nodeListDelivery[x].InnerXml, typeof(Pedidos));
                }
                return retorno;
            }
            catch (Exception ex)
            {
                // For an HTTP error status the server's error body is read, so xmlRetorno carries
                // the fault text rather than an empty string.
                if (ex is WebException && ((WebException)ex).Status == WebExceptionStatus.ProtocolError)
                {
                    WebResponse errResp = ((WebException)ex).Response;

                    using (Stream respStream = errResp.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(respStream);
                        line = reader.ReadToEnd();

                        retorno.Status = "ERRO";
                        retorno.Mensagem = ex.Message;
                        retorno.xmlEnvio = xmlEnvio;
                        retorno.xmlRetorno = line;

                        return retorno;
                    }
                }
                // For any other failure, line holds the reply only if it was already read. For
                // example, a parse error after ReadToEnd keeps the reply text, while a connection
                // failure leaves it empty.
                retorno.Status = "ERRO";
                retorno.Mensagem = ex.Message;
                retorno.xmlEnvio = xmlEnvio;
                retorno.xmlRetorno = line;

                return retorno;
            }
        }

        /// <summary>
        /// Reports a new occurrence code for the first order row in dt. The authorization number,
        /// CNPJ and delivery date are taken from the stored order, and the filled object goes to
        /// AtualizaPedido with action AP.
        /// </summary>
        public IntegraEpharmaAtualizaPedido AtualizaStatusPedidos(DataTable dt, string Login, string Senha, string cnpj, int ocorrencia, int tipoServico)
        {

            try
            {
                // A separate instance performs the call, so xmlEnviado and xmlRetornado of this
                // instance are not changed by it.
                IntegraEpharma integra = new IntegraEpharma();
                PedidoData oPedidoData = new PedidoData();

                // This local variable hides the field of the same name; only the local is filled
                // and returned.
                IntegraEpharmaAtualizaPedido oAtualizaPedido = new IntegraEpharmaAtualizaPedido();

                //Consulta NSU da Epharma apartir do numero do pedido
                DataTable dtPedido = oPedidoData.RetonaNSUPedido(dt.Rows[0]["NumeroPedido"].ToString());
                // The stored order is found through dt.Rows[0]["NumeroPedido"], so dt must have at
                // least one row with that column, or the lookup throws before this check.
                if (dtPedido != null)
                {
                    if (dtPedido.Rows.Count > 0)
                    {


                        oAtualizaPedido.NumeroPedido = dt.Rows[0]["NumeroPedido"].ToString();
                        // A blank stored NSU is sent as "000000".
                        oAtualizaPedido.NumeroAutorizacao = (string.IsNullOrEmpty(dtPedido.Rows[0]["pedidoEpharmaNSU"].ToString()) ? "000000" : dtPedido.Rows[0]["pedidoEpharmaNSU"].ToString());
                        oAtualizaPedido.Cnpj = dtPedido.Rows[0]["CNPJ"].ToString();
                        oAtualizaPedido.CodigoOcorrencia = ocorrencia;
                        oAtualizaPedido.TipoServico = tipoServico;
                        oAtualizaPedido.NumeroServico = "";
                        oAtualizaPedido.DataPostagem = DateTime.Now;
                        // DateTime.Parse uses the current culture, so the stored delivery date
                        // must be in a form that culture accepts. A blank or unparsable value
                        // throws and is rethrown to the caller.
                        oAtualizaPedido.DataEntrega = DateTime.Parse(dtPedido.Rows[0]["pedidoDataEntrega"].ToString());
                        oAtualizaPedido.DescricaoEntrega = "";
                        oAtualizaPedido.Observacao = "";

                        oAtualizaPedido = integra.AtualizaPedido(Login, Senha, "AP", oAtualizaPedido);
                    }
                }
                // When no stored order row exists, no request is sent, and a fresh object with
                // default fields, no Codigo and no Mensagem is returned.
                return oAtualizaPedido;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Queries the tracking of one order with action AC, calls Ocorrencia.Deletar and then
        /// Ocorrencia.Incluir for each returned occurrence row, and then sends the next occurrence
        /// code based on the last one received. Every exception is caught and logged, so callers
        /// get no failure signal.
        /// </summary>
        public void AcompanhaStatusPedido(string Login, string Senha, string pedidoId, string cnpj)
        {
            try
            {
                string EpharmaUrl = GetParametroValue("UrlEpharma"); ;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(EpharmaUrl);

                // The order id goes through int.Parse and back to text, so "00123" is sent as 123.
                // A non-numeric or empty id throws a FormatException, which ends in the log below.
                string xmlEnvio = @"<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                           <soap:Header>
                              <web:Autenticacao>
                                 <!--Optional:-->
                                 <web:nmLogin>" + Login + @"</web:nmLogin>
                                 <!--Optional:-->
                                 <web:senha>" + Senha + @"</web:senha>
                                 <!--Optional:-->
                                 <web:nmServico>WsDelivery</web:nmServico>
                                 <!--Optional:-->
                                 <web:versao>1.0</web:versao>
                              </web:Autenticacao>
                           </soap:Header>
                           <soap:Body>
                              <web:Execute>
                               <web:xml>
                                   <![CDATA[<Delivery xmlns='http://xsd.epharma.com.br/WsDelivery'>
		                                <Acao>AC</Acao>
		                                <Pedidos>
		                                    <Pedido>
		                                        <NumeroPedido>" + int.Parse(pedidoId).ToString() + @"</NumeroPedido>
		                                    </Pedido>
		                                </Pedidos>
		                            </Delivery>]]>
                               </web:xml>

                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>";

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] data = encoding.GetBytes(xmlEnvio);

                req.Method = "POST";
                req.ContentLength = data.Length;

                req.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                req.ContentType = "application/soap+xml; charset=utf-8";

                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                Stream RetornoXML = response.GetResponseStream();
                StreamReader reader = new StreamReader(RetornoXML);

                string line = reader.ReadToEnd();
                response.Close();
                // Logs the envelope with the password masked and the raw reply.
                LogEpharma.SalvarLog(OcultarSenha(xmlEnvio, Senha), line);

                DataSet ds = new DataSet();
                // DataSet.ReadXml infers tables from the element nesting of the reply, so table
                // positions depend on the shape of the response.
                ds.ReadXml(new XmlTextReader(new StringReader(line)));

                // Tables are taken by position: 7 for occurrences and 5 for order rows. A reply
                // with fewer tables throws IndexOutOfRangeException, which is only logged.
                DataTable dtOcorrencia = ds.Tables[7];
                DataTable dtPedido = ds.Tables[5];
                if (dtOcorrencia != null)
                {
                    if (dtOcorrencia.Rows.Count > 0)
                    {
                        // Deletar is called once on a blank instance, before any row is inserted;
                        // a new instance is then filled and passed to Incluir for each row.
                        Ocorrencia oOcor = new Ocorrencia();
                        oOcor.Deletar();
                        for (int x = 0; x < dtOcorrencia.Rows.Count; x++)
                        {
                            oOcor = new Ocorrencia();
                            oOcor.Codigo = int.Parse(dtOcorrencia.Rows[x]["Codigo"].ToString());
                            oOcor.Descricao = dtOcorrencia.Rows[x]["Descricao"].ToString();
                            // A blank Ordem is stored as 0; a non-numeric Codigo or Ordem throws
                            // and stops the loop part-way, after Deletar has already run.
                            oOcor.Ordem = (!string.IsNullOrEmpty(dtOcorrencia.Rows[x]["Ordem"].ToString()) ? int.Parse(dtOcorrencia.Rows[x]["Ordem"].ToString()) : 0);
                            oOcor.Incluir();
                        }
                        // After the loop, oOcor holds the last row of the reply, so its Codigo
                        // alone chooses the follow-up update.
                        if (oOcor != null)
                        {
                            // Each received code maps to the next occurrence code and service type
                            // to send. For example, a last code of 1 sends occurrence 41 with
                            // service type 2, and 41 then sends 42 with type 3. Code 8 and any
                            // code not listed send nothing.
                            switch (oOcor.Codigo)
                            {
                                /// Pedido aprovado 1 -> 41
                                case 1:
                                    // dtPedido, the positional order table, is passed on;
                                    // AtualizaStatusPedidos reads its first row's NumeroPedido.
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 41, 2);
                                    break;

                                case 41:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 42, 3);
                                    break;

                                case 42:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 43, 4);
                                    break;

                                case 43:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 46, 5);
                                    break;
                                case 46:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 47, 6);
                                    break;

                                case 47:
                                    // After 47 the chain continues with 7, 6, 52, 25, 34, 48 and
                                    // 49, each sent only when the previous code is the one last
                                    // received.
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 7, 7);
                                    break;

                                case 7:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 6, 8);
                                    break;

                                case 6:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 52, 10);
                                    break;

                                case 52:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 25, 11);
                                    break;

                                case 25:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 34, 12);
                                    break;

                                case 34:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 48, 13);
                                    break;

                                case 48:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 49, 14);
                                    break;

                                case 49:
                                    this.AtualizaStatusPedidos(dtPedido, Login, Senha, cnpj, 8, 15);
                                    break;
                                // Code 8 ends the chain: no update is sent.
                                case 8:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the request, the parsing or the chained update are all written to
                // the log and not rethrown.
                Util.WriteLog(ex);
            }
        }

        /// <summary>
        /// Fetches the occurrence list for the given action and CNPJ, then calls Ocorrencia.Deletar
        /// and then Ocorrencia.Incluir for each row of the reply. Nothing is returned; failures
        /// propagate to the caller.
        /// </summary>
        public void ListaOcorrencia(string Login, string Senha, string Acao, string Cnpj)
        {
            try
            {
                string EpharmaUrl = GetParametroValue("UrlEpharma"); ;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(EpharmaUrl);

                // Acao and Cnpj are inserted exactly as given, without the trimming ListaPedido
                // applies to the CNPJ.
                string xmlEnvio = @"
                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                           <soap:Header>
                              <web:Autenticacao>
                                 <!--Optional:-->
                                 <web:nmLogin>" + Login + @"</web:nmLogin>
                                 <!--Optional:-->
                                 <web:senha>" + Senha + @"</web:senha>
                                 <!--Optional:-->
                                 <web:nmServico>WsDelivery</web:nmServico>
                                 <!--Optional:-->
                                 <web:versao>1.0</web:versao>
                              </web:Autenticacao>
                           </soap:Header>
                           <soap:Body>
                              <web:Execute>
                                 <!--Optional:-->
                               <web:xml><![CDATA[<?xml version='1.0' encoding='UTF-8'?>
                                          <Delivery xmlns='http://xsd.epharma.com.br/WsDelivery'>
                                                 <Acao>" + Acao + @"</Acao>
                                                 <Cnpj>" + Cnpj + @"</Cnpj>
                                             </Delivery>
                                            ]]>
                                          </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>

                       ";

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] data = encoding.GetBytes(xmlEnvio);

                req.Method = "POST";
                req.ContentLength = data.Length;

                req.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                req.ContentType = "application/soap+xml; charset=utf-8";

                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                Stream RetornoXML = response.GetResponseStream();
                StreamReader reader = new StreamReader(RetornoXML);

                string line = reader.ReadToEnd();
                response.Close();
                LogEpharma.SalvarLog(OcultarSenha(xmlEnvio, Senha), line);

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(line)));

                // Occurrences are read from table 5 here, while the tracking reply in
                // AcompanhaStatusPedido has them at table 7. If the table is empty, Deletar is not
                // called and the stored rows stay as they were.
                DataTable dt = ds.Tables[5];
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        Ocorrencia oOcor = new Ocorrencia();
                        oOcor.Deletar();
                        for (int x = 0; x < dt.Rows.Count; x++)
                        {
                            oOcor = new Ocorrencia();
                            oOcor.Codigo = int.Parse(dt.Rows[x]["Codigo"].ToString());
                            oOcor.Descricao = dt.Rows[x]["Descricao"].ToString();
                            // A blank Ordem becomes 0. A non-numeric Codigo throws after Deletar
                            // has run, leaving only the rows inserted so far.
                            oOcor.Ordem = (!string.IsNullOrEmpty(dt.Rows[x]["Ordem"].ToString()) ? int.Parse(dt.Rows[x]["Ordem"].ToString()) : 0);
                            oOcor.Incluir();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing table index or a parse error, is rethrown to
                // the caller.
                throw ex;
            }
        }

        /// <summary>
        /// Sends one order update with the given action and writes the server's Codigo and Mensagem
        /// back into the same object it received. That object is returned, so the caller's instance
        /// is the one that changes.
        /// </summary>
        public IntegraEpharmaAtualizaPedido AtualizaPedido(string Login, string Senha, string Acao, IntegraEpharmaAtualizaPedido AtualizaPedido)
        {
            try
            {
                string EpharmaUrl = GetParametroValue("UrlEpharma"); ;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(EpharmaUrl);

                // Every field is inserted as text. Both dates use dd/MM/yyyy HH:mm:ss, so the day
                // and month are two digits and the time is 24-hour. In a .NET custom format the
                // "/" is the current culture's date separator, so the output follows that culture.
                string xmlEnvio = @"
                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>
                           <soap:Header>
                              <web:Autenticacao>
                                 <!--Optional:-->
                                 <web:nmLogin>" + Login + @"</web:nmLogin>
                                 <!--Optional:-->
                                 <web:senha>" + Senha + @"</web:senha>
                                 <!--Optional:-->
                                 <web:nmServico>WsDelivery</web:nmServico>
                                 <!--Optional:-->
                                 <web:versao>1.0</web:versao>
                              </web:Autenticacao>
                           </soap:Header>
                           <soap:Body>
                              <web:Execute>
                                 <!--Optional:-->
                               <web:xml><![CDATA[<?xml version='1.0' encoding='UTF-8'?>
                                            <Delivery xmlns='http://xsd.epharma.com.br/WsDelivery'>
                                              <Acao>" + Acao + @"</Acao>
                                              <Pedidos>
                                                <Pedido>
                                                  <NumeroPedido>" + AtualizaPedido.NumeroPedido + @"</NumeroPedido>
                                                  <NumeroAutorizacao>" + AtualizaPedido.NumeroAutorizacao + @"</NumeroAutorizacao>
                                                  <Cnpj>" + AtualizaPedido.Cnpj + @"</Cnpj>
                                                  <CodigoOcorrencia>" + AtualizaPedido.CodigoOcorrencia.ToString() + @"</CodigoOcorrencia>
                                                  <TipoServico>" + AtualizaPedido.TipoServico.ToString() + @"</TipoServico>
                                                  <NumeroServico>" + AtualizaPedido.NumeroServico + @"</NumeroServico>
                                                  <DataPostagem>" + AtualizaPedido.DataPostagem.ToString("dd/MM/yyyy HH:mm:ss") + @"</DataPostagem>
                                                  <DataEntrega>" + AtualizaPedido.DataEntrega.ToString("dd/MM/yyyy HH:mm:ss") + @"</DataEntrega>
                                                  <DescricaoEntrega>" + AtualizaPedido.DescricaoEntrega + @"</DescricaoEntrega>
                                                  <Observacao>" + AtualizaPedido.Observacao + @"</Observacao>
                                                </Pedido>
                                              </Pedidos>
                                            </Delivery>
                                            ]]>
                                          </web:xml>
                              </web:Execute>
                           </soap:Body>
                        </soap:Envelope>

                       ";

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] data = encoding.GetBytes(xmlEnvio);

                req.Method = "POST";
                req.ContentLength = data.Length;

                req.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                req.ContentType = "application/soap+xml; charset=utf-8";

                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                Stream RetornoXML = response.GetResponseStream();
                StreamReader reader = new StreamReader(RetornoXML);

                string line = reader.ReadToEnd();
                response.Close();
                // The raw exchange is stored on this instance before the reply is parsed.
                xmlEnviado = xmlEnvio;
                xmlRetornado = line;
                // The log copy has the password masked by OcultarSenha.
                LogEpharma.SalvarLog(OcultarSenha(xmlEnvio, Senha), line);

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(line)));

                // The Status table is looked up by name, so its position in the reply does not
                // matter. A reply without it leaves Codigo and Mensagem unchanged.
                DataTable dt = ds.Tables["Status"];
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Only the first Status row is used.
                        AtualizaPedido.Codigo = dt.Rows[0]["Codigo"].ToString();
                        AtualizaPedido.Mensagem = dt.Rows[0]["Mensagem"].ToString();
                    }
                }

                // The returned object is the parameter itself, now carrying any Codigo and
                // Mensagem from the reply.
                return AtualizaPedido;
            }
            catch (Exception ex)
            {
                // Network, parsing and column errors all propagate to the caller, for example to
                // AtualizaStatusPedidos, which rethrows them in turn.
                throw ex;
            }
        }
    }
}
