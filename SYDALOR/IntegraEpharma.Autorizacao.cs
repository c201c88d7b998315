/*
 * Sends four kinds of request to a remote SOAP 1.2 authorization service: initialization,
 * authorization, authorization for a dependent, and cancellation. Each public method follows the
 * same path: it reads the endpoint from the "UrlEpharma" parameter and builds the envelope by
 * joining strings, with the credentials in the header and the operation's fields in a CDATA block.
 * It then posts the UTF-8 bytes, reads the whole reply and finds every ExecuteResult element. The
 * reply is checked for error shapes before it is deserialized into the method's result type. The
 * methods place results in shared instance fields and return those fields rather than locals.
 */
using SYDALOR.DOMINIO;
using System;
using System.Text;

namespace SYDALOR
{
    public partial class IntegraEpharma
    {
        #region - Métodos -

        /// <summary>
        /// Sends the initialization transaction and returns the deserialized reply in the
        /// oInicializacao field. If the reply carries a Mensagem element, the call throws instead
        /// of returning. This method does not set ServicePointManager.SecurityProtocol itself, so
        /// it uses whatever process-wide protocol setting is in effect when it runs. That may be a
        /// setting left by an earlier call to one of the other methods.
        /// </summary>
        public IntegraEpharmaInicializacao Inicializacao(string Login, string Senha, IntegraEpharmaInicializacao Inicializacao)
        {
            try
            {
                // The parameter value is used as the request URI as it stands. If it is null or
                // not a valid URI, WebRequest.Create throws, and the catch below turns that into a
                // plain Exception.
                string strUrlEpharma = GetParametroValue("UrlEpharma");

                System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(strUrlEpharma);

                // The Inicializacao fields go into the CDATA payload exactly as given, with no
                // Trim or PadLeft, unlike the other methods. Their formatting must already match
                // what the service expects. Login and Senha are the same header pair that every
                // method in this class sends.
                string Body = "\r\n\r\n                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>\r\n                           <soap:Header>\r\n                              <web:Autenticacao>\r\n                                 <!--Optional:-->\r\n                                 <web:nmLogin>" + Login + "</web:nmLogin>\r\n                                 <!--Optional:-->\r\n                                 <web:senha>" + Senha + "</web:senha>\r\n                                 <!--Optional:-->\r\n                                 <web:nmServico>WsAutorizador</web:nmServico>\r\n                                 <!--Optional:-->\r\n                                 <web:versao>2.0</web:versao>\r\n                              </web:Autenticacao>\r\n                           </soap:Header>\r\n                           <soap:Body>\r\n                              <web:Execute>\r\n                                 <!--Optional:-->\r\n                               <web:xml>\r\n                                    <![CDATA[<Epharma xmlns='http://xsd.epharma.com.br/autorizador'>         \r\n                                    <Transacao>" + Inicializacao.Transacao + "</Transacao>          \r\n                                    <CNPJLojaTerminal>" + Inicializacao.CNPJLojaTerminal + "</CNPJLojaTerminal>         \r\n                                    <Data>" + Inicializacao.Data + "</Data>         \r\n                                    <NSUPos>" + Inicializacao.NSUPos + "</NSUPos>         \r\n                                    <CodigoTerminal>" + Inicializacao.CodigoTerminal + "</CodigoTerminal>         \r\n                                    <CodigoFarmacia>" + Inicializacao.CodigoFarmacia + "</CodigoFarmacia>         \r\n                                    </Epharma>\r\n                                     ]]>     \r\n                            </web:xml>\r\n                              </web:Execute>\r\n                           </soap:Body>\r\n                        </soap:Envelope>\r\n\r\n                       ";
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                // The body is sent as UTF-8 bytes, and the header below declares charset=utf-8 to
                // match, so the two must stay in step.
                byte[] bodyBytes = encoding.GetBytes(Body);

                httpWebRequest.Method = "POST";
                // ContentLength must be the byte count, not the character count, because non-ASCII
                // text takes more than one byte in UTF-8. For example, "ção" is 3 characters but 5
                // bytes. HttpWebRequest requires Method, ContentLength and the headers to be set
                // before GetRequestStream is called.
                httpWebRequest.ContentLength = bodyBytes.Length;

                // The SOAPAction header and the application/soap+xml content type go with the SOAP
                // 1.2 envelope namespace used in the body. All four methods send the same action,
                // and the operation is chosen by the Transacao value inside the payload.
                httpWebRequest.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                httpWebRequest.ContentType = "application/soap+xml; charset=utf-8";

                //Pega stream de dados de requisição
                System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
                //Grava bytes do SOAP na Stream:
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                // Closing the request stream completes the upload. It must happen after every byte
                // has been written and before GetResponse is called.
                requestStream.Close();

                //Busca resposta:

                System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

                // If the server answers with an error HTTP status, GetResponse throws WebException
                // and this line is never reached. Such a failure reaches the caller only as the
                // text of a plain Exception.
                System.IO.Stream responseStream = webResponse.GetResponseStream();

                System.IO.StreamReader sr = new System.IO.StreamReader(responseStream);

                // The whole reply is read into memory as a string before the response is closed,
                // because the stream cannot be read once the response is closed.
                string result = sr.ReadToEnd();
                webResponse.Close();

                System.Xml.XmlDocument documento = new System.Xml.XmlDocument();
                // Loading from a StringReader parses the text that was already read, so a
                // malformed reply throws XmlException here and the catch below turns it into a
                // plain Exception.
                documento.Load(new System.Xml.XmlTextReader(new System.IO.StringReader(result)));

                string name = "ExecuteResult";
                // GetElementsByTagName matches the qualified name at any depth. The reply must
                // therefore contain an element named exactly ExecuteResult with no prefix, or the
                // node list is empty.
                System.Xml.XmlNodeList nodes = documento.GetElementsByTagName(name);

                // The first pass only looks for errors, so nothing is deserialized if any
                // ExecuteResult node carries a Mensagem. The first match stops the call.
                for (int j = 0; j < nodes.Count; j++)
                {
                    // Only the children of the first child of each ExecuteResult are checked. A
                    // Mensagem element nested more deeply, or one under a later child, is not
                    // seen.
                    for (int k = 0; k < nodes[j].ChildNodes[0].ChildNodes.Count; k++)
                    {
                        if (nodes[j].ChildNodes[0].ChildNodes[k].Name.Equals("Mensagem"))
                        {
                            // The exception text is the fixed prefix plus the value of the
                            // Mensagem element's first child node, which is normally its text
                            // node.
                            throw new Exception("Erro Epharma - " + nodes[j].ChildNodes[0].ChildNodes[k].ChildNodes[0].Value);
                        }

                    }
                }

                // Each ExecuteResult overwrites the same field, so with several nodes the last one
                // is returned. With none, the field keeps whatever value it held before this call.
                for (int j = 0; j < nodes.Count; j++)
                {

                    // Unlike the other methods, no XML declaration is prepended here. The inner
                    // XML is passed to Deserializar as it stands, and the result is cast to
                    // IntegraEpharmaInicializacao.
                    oInicializacao = (IntegraEpharmaInicializacao)Deserializar(nodes[j].InnerXml, typeof(IntegraEpharmaInicializacao));
                    // The raw inner XML of the node is kept on the result so callers can log or
                    // inspect exactly what the service returned.
                    oInicializacao.xmlResposta = nodes[j].InnerXml;
                }

                // The returned object is the shared field itself, so a later call on the same
                // instance replaces it.
                return oInicializacao;
            }
            catch (Exception ex)
            {
                // Every failure reaches the caller as a plain Exception that holds only the
                // original message. This includes network, XML and service errors, as well as the
                // error thrown in the first pass. Callers must go by the message text, not the
                // exception type.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends an authorization request for a dependent. It differs from SolicitacaoAutorizacao
        /// in three ways: it pads NumeroCartao, it adds a DadosPacientes block with the patient
        /// name, and it sends TipoIdentificadorProfissional without a default. The raw request and
        /// reply are kept in xmlEnviado and xmlRetornado. Response codes "00" and "77" count as
        /// success. Any other code, or an empty one, throws.
        /// </summary>
        public IntegraEpharmaSolicitacaoAutorizacaoResponse SolicitacaoAutorizacaoDependente(string Login, string Senha, IntegraEpharmaSolicitacaoAutorizacaoDependente Solicitacao)
        {
            try
            {
                // SecurityProtocol is a process-wide static, so this assignment affects every
                // later HttpWebRequest in the process, not only this call. It must run before the
                // connection is opened.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                string strUrlEpharma = GetParametroValue("UrlEpharma");

                System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(strUrlEpharma);

                string strMedicamento = string.Empty;

                // Each medicine adds one Medicamento element, in list order. An empty list leaves
                // InformacoesMedicamentos empty, and a null list or InformacoesMedicamentos object
                // throws before anything is sent.
                for (int p = 0; p < Solicitacao.InformacoesMedicamentos.Medicamento.Count; p++)
                {
                    // Values are trimmed and then left-padded with zeros to fixed widths. For
                    // example, Quantidade " 3 " becomes "03" and ValorPrecoBase "1250" becomes
                    // "0001250". PadLeft never truncates, so "123" for Quantidade stays "123".
                    // ValorMenorPreco, TipoMedicamento and CodigoMedicamento are only trimmed. A
                    // null value makes Trim throw.
                    strMedicamento += " \r\n                                 <Medicamento>" +
                   "\r\n                                      <TipoMedicamento>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].TipoMedicamento.Trim() + "</TipoMedicamento>" +
                   "\r\n                                      <CodigoMedicamento>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].CodigoMedicamento.Trim() + "</CodigoMedicamento>" +
                   "\r\n                                      <Quantidade>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].Quantidade.Trim().PadLeft(2, '0') + "</Quantidade>" +
                   "\r\n                                      <ValorPrecoBase>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].ValorPrecoBase.Trim().PadLeft(7, '0') + "</ValorPrecoBase>" +
                   "\r\n                                      <ValorMenorPreco>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].ValorMenorPreco.Trim() + "</ValorMenorPreco>" +
                   "\r\n                                      <CodigoTabelaPreco>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].CodigoTabelaPreco.Trim().PadLeft(7, '0') + "</CodigoTabelaPreco>" +
                   "\r\n                                      <CodigoCategoriaProduto>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].CodigoCategoriaProduto.Trim().PadLeft(8, '0') + "</CodigoCategoriaProduto>"
                   + "\r\n                                    </Medicamento>\r\n                                    ";
                }

                // The header fields are zero-padded but not trimmed, so surrounding spaces count
                // toward the width. NumeroCartao is padded to 18 here, so "12345" becomes thirteen
                // zeros followed by 12345. NSUPos "42" becomes "000042", and TipoConvenio "7"
                // becomes "0007". Any null field that is padded, or any null link in the
                // InformacaoConsultaReceita or DadosPacientes chain, throws NullReferenceException
                // before the request is built.
                string Body = "\r\n\r\n                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>\r\n                           <soap:Header>\r\n                              <web:Autenticacao>\r\n                                 <!--Optional:-->\r\n                                 <web:nmLogin>" + Login + "</web:nmLogin>\r\n                                 <!--Optional:-->\r\n                                 <web:senha>" + Senha + "</web:senha>\r\n                                 <!--Optional:-->\r\n                                 <web:nmServico>WsAutorizador</web:nmServico>\r\n                                 <!--Optional:-->\r\n                                 <web:versao>2.0</web:versao>\r\n                              </web:Autenticacao>\r\n                           </soap:Header>\r\n                           <soap:Body>\r\n                              <web:Execute>\r\n                                 <!--Optional:-->\r\n                               <web:xml>\r\n                                    <![CDATA[<Epharma xmlns='http://xsd.epharma.com.br/autorizador'>" +
                                               "\r\n                                                  <Transacao>" + Solicitacao.Transacao + "</Transacao>" +
                                               "\r\n                                                  <NumeroCartao>" + Solicitacao.NumeroCartao.PadLeft(18, '0') + "</NumeroCartao>" +
                                               "\r\n                                                  <CodigoProcessamento>" + Solicitacao.CodigoProcessamento + "</CodigoProcessamento>" +
                                               "\r\n                                                  <CodigoConvenioSaude>" + Solicitacao.CodigoConvenioSaude.PadLeft(12, '0') + "</CodigoConvenioSaude>" +
                                               "\r\n                                                  <NSUPos>" + Solicitacao.NSUPos.PadLeft(6, '0') + "</NSUPos>" +
                                               "\r\n                                                  <TipoConvenio>" + Solicitacao.TipoConvenio.PadLeft(4, '0') + "</TipoConvenio>" +
                                               "\r\n                                                  <CodigoControle>" + Solicitacao.CodigoControle.PadLeft(3, '0') + "</CodigoControle>" +
                                               "\r\n                                                  <CodigoRedePBMS>" + Solicitacao.CodigoRedePBMS + "</CodigoRedePBMS>" +
                                               "\r\n                                                  <VersaoLayout>" + Solicitacao.VersaoLayout + "</VersaoLayout>" +
                                               "\r\n                                                  <CodigoTerminal>" + Solicitacao.CodigoTerminal.PadLeft(8, '0') + "</CodigoTerminal>" +
                                               "\r\n                                                  <CodigoFarmacia>" + Solicitacao.CodigoFarmacia.PadLeft(15, '0') + "</CodigoFarmacia>" +
                                               "\r\n                                                  <InformacaoConsultaReceita>" +
                                               "\r\n                                                    <InformacaoConsulta>" +
                                               "\r\n                                                      <InformacaoReceitaNaoCadastrada>" +
                                               "\r\n                                                        <DataReceitaMedica>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.DataReceitaMedica + "</DataReceitaMedica>" +
                                               "\r\n                                                        <TipoIdentificadorProfissional>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.TipoIdentificadorProfissional + "</TipoIdentificadorProfissional>" +
                                               "\r\n                                                        <IdentificadorProfissional>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.IdentificadorProfissional.PadLeft(9, '0') + "</IdentificadorProfissional>" +
                                               "\r\n                                                        <UFMedico>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.UFMedico + "</UFMedico>" +
                                               "\r\n                                                      </InformacaoReceitaNaoCadastrada>" +
                                               "\r\n                                                    </InformacaoConsulta>" +
                                               "\r\n                                                  </InformacaoConsultaReceita>" +
                                               "\r\n                                                  <InformacoesMedicamentos>" + strMedicamento + "                                                  " +
                                               "\r\n                                                  </InformacoesMedicamentos>" +
                                               "\r\n                                                 <DadosPacientes>" +
                                               "\r\n                                                    <Paciente>" +
                                               "\r\n                                                      <Nome>" + Solicitacao.DadosPacientes.Paciente.Nome + "</Nome>" +
                                               "\r\n                                                    </Paciente>" +
                                               "\r\n                                                  </DadosPacientes>" +
                                               "\r\n" +
                                               "\r\n                                                </Epharma>" +
                                               "\r\n                                     ]]>     \r\n                            </web:xml>\r\n                              </web:Execute>\r\n                           </soap:Body>\r\n                        </soap:Envelope>\r\n\r\n                       ";
                // The same UTF-8 encoding and byte-count rule as in Inicializacao applies here.
                // The declared charset and ContentLength both depend on these bytes.
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                byte[] bodyBytes = encoding.GetBytes(Body);

                httpWebRequest.Method = "POST";
                // This must be the byte length computed above. A patient name with accented
                // letters makes the byte count larger than Body.Length.
                httpWebRequest.ContentLength = bodyBytes.Length;

                httpWebRequest.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                // All four methods send the same header pair, and the service tells the operations
                // apart by the Transacao value in the payload.
                httpWebRequest.ContentType = "application/soap+xml; charset=utf-8";

                //Pega stream de dados de requisição
                System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
                //Grava bytes do SOAP na Stream:
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                // The upload is complete once the stream is closed, and only then may GetResponse
                // be called.
                requestStream.Close();

                //Busca resposta:
                System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

                System.IO.Stream responseStream = webResponse.GetResponseStream();

                System.IO.StreamReader sr = new System.IO.StreamReader(responseStream);

                // The reply is read in full, and the response is then closed to release the
                // connection.
                string result = sr.ReadToEnd();
                webResponse.Close();

                // These fields are set before the reply is parsed or checked. They therefore hold
                // this call's exchange even when parsing or the response-code check below throws,
                // which leaves them available for diagnosis.
                xmlEnviado = Body;
                xmlRetornado = result;

                System.Xml.XmlDocument documento = new System.Xml.XmlDocument();

                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(result));

                // Parsing happens after the raw text has been saved, so a malformed reply still
                // leaves xmlRetornado filled.
                documento.Load(reader);

                string name = "ExecuteResult";
                // This matches the unprefixed ExecuteResult element at any depth, as in
                // Inicializacao.
                System.Xml.XmlNodeList nodes = documento.GetElementsByTagName(name);

                // The error pass finishes over all ExecuteResult nodes before any result is
                // deserialized.
                for (int j = 0; j < nodes.Count; j++)
                {
                    for (int k = 0; k < nodes[j].ChildNodes[0].ChildNodes.Count; k++)
                    {
                        if (nodes[j].ChildNodes[0].ChildNodes[k].Name.Equals("Mensagem"))
                        {
                            // When a Mensagem child is present, the whole inner XML of
                            // ExecuteResult is deserialized as a MensagemResponse. An XML
                            // declaration is prepended first. This reads the code and text instead
                            // of the raw node value that Inicializacao uses.
                            SYDALOR.DOMINIO.MensagemResponse objMessageResponse = (SYDALOR.DOMINIO.MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(SYDALOR.DOMINIO.MensagemResponse));

                            // Only "00" and "77" let the call continue. For example, "05" throws,
                            // an empty or missing code throws, and "77" falls through to normal
                            // deserialization as a successful reply.
                            if (string.IsNullOrEmpty(objMessageResponse.CodigoResposta) || !(objMessageResponse.CodigoResposta.Equals("00") || objMessageResponse.CodigoResposta.Equals("77")))
                            {
                                // The message joins the code, the text and, after a "|", the raw
                                // inner XML. Callers that split on "|" get the readable part
                                // first.
                                throw new Exception("Erro Epharma - " + objMessageResponse.CodigoResposta + " - " + objMessageResponse.Mensagem + "|" + nodes[j].InnerXml);
                            }
                        }

                    }
                }

                for (int j = 0; j < nodes.Count; j++)
                {


                    // As in Inicializacao, the last ExecuteResult wins. If there are none, the
                    // field from an earlier call is returned unchanged.
                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));
                    // Only xmlRetorno is filled on the result. The sent body is available through
                    // the xmlEnviado field instead.
                    oSolicitacaoAutorizacaoResponse.xmlRetorno = nodes[j].InnerXml;

                }

                // The shared field is returned, so a later call on this instance replaces it.
                return oSolicitacaoAutorizacaoResponse;
            }
            catch (Exception ex)
            {
                // Failures reach the caller as a plain Exception that holds only the message text.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends a standard authorization request and returns the deserialized reply, with both the
        /// sent body and the raw reply attached. It checks for two error shapes: a top-level
        /// Retorno element, which always throws, and a Mensagem element whose code is not "00" or
        /// "77". It sends no DadosPacientes block, and it does not pad NumeroCartao.
        /// </summary>
        public IntegraEpharmaSolicitacaoAutorizacaoResponse SolicitacaoAutorizacao(string Login, string Senha, IntegraEpharmaSolicitacaoAutorizacao Solicitacao)
        {
            try
            {
                string strUrlEpharma = GetParametroValue("UrlEpharma");

                // This is process-wide, as in the dependent variant. It is set before the request
                // object is created, so this call already uses it.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(strUrlEpharma);

                string strMedicamento = string.Empty;

                // Medicine elements are built exactly as in SolicitacaoAutorizacaoDependente, with
                // the same trimming, padding widths and null behavior.
                for (int p = 0; p < Solicitacao.InformacoesMedicamentos.Medicamento.Count; p++)
                {
                    strMedicamento += " \r\n                                 <Medicamento>" +
                   "\r\n                                      <TipoMedicamento>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].TipoMedicamento.Trim() + "</TipoMedicamento>" +
                   "\r\n                                      <CodigoMedicamento>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].CodigoMedicamento.Trim() + "</CodigoMedicamento>" +
                   "\r\n                                      <Quantidade>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].Quantidade.Trim().PadLeft(2, '0') + "</Quantidade>" +
                   "\r\n                                      <ValorPrecoBase>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].ValorPrecoBase.Trim().PadLeft(7, '0') + "</ValorPrecoBase>" +
                   "\r\n                                      <ValorMenorPreco>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].ValorMenorPreco.Trim() + "</ValorMenorPreco>" +
                   "\r\n                                      <CodigoTabelaPreco>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].CodigoTabelaPreco.Trim().PadLeft(7, '0') + "</CodigoTabelaPreco>" +
                   "\r\n                                      <CodigoCategoriaProduto>" + Solicitacao.InformacoesMedicamentos.Medicamento[p].CodigoCategoriaProduto.Trim().PadLeft(8, '0') + "</CodigoCategoriaProduto>"
                   + "\r\n                                    </Medicamento>\r\n                                    ";
                }

                // A null or empty professional identifier type is sent as "1". Any other value is
                // passed through untrimmed.
                string TipoIdentificadorProfissional = !string.IsNullOrEmpty(Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.TipoIdentificadorProfissional) ?
                        Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.TipoIdentificadorProfissional : "1";

                // NumeroCartao is sent as given, with no padding, while the other codes are padded
                // as in the dependent variant. For example, CodigoFarmacia "123" becomes twelve
                // zeros followed by 123.
                string Body = "\r\n\r\n                        <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>\r\n                           <soap:Header>\r\n                              <web:Autenticacao>\r\n                                 <!--Optional:-->\r\n                                 <web:nmLogin>" + Login + "</web:nmLogin>\r\n                                 <!--Optional:-->\r\n                                 <web:senha>" + Senha + "</web:senha>\r\n                                 <!--Optional:-->\r\n                                 <web:nmServico>WsAutorizador</web:nmServico>\r\n                                 <!--Optional:-->\r\n                                 <web:versao>2.0</web:versao>\r\n                              </web:Autenticacao>\r\n                           </soap:Header>\r\n                           <soap:Body>\r\n                              <web:Execute>\r\n                                 <!--Optional:-->\r\n                               <web:xml>\r\n                                    <![CDATA[<Epharma xmlns='http://xsd.epharma.com.br/autorizador'>" +
                                               "\r\n                                                  <Transacao>" + Solicitacao.Transacao + "</Transacao>" +
                                               "\r\n                                                  <NumeroCartao>" + Solicitacao.NumeroCartao + "</NumeroCartao>" +
                                               "\r\n                                                  <CodigoProcessamento>" + Solicitacao.CodigoProcessamento + "</CodigoProcessamento>" +
                                               "\r\n                                                  <CodigoConvenioSaude>" + Solicitacao.CodigoConvenioSaude.PadLeft(12, '0') + "</CodigoConvenioSaude>" +
                                               "\r\n                                                  <NSUPos>" + Solicitacao.NSUPos.PadLeft(6, '0') + "</NSUPos>" +
                                               "\r\n                                                  <TipoConvenio>" + Solicitacao.TipoConvenio.PadLeft(4, '0') + "</TipoConvenio>" +
                                               "\r\n                                                  <CodigoControle>" + Solicitacao.CodigoControle.PadLeft(3, '0') + "</CodigoControle>" +
                                               "\r\n                                                  <CodigoRedePBMS>" + Solicitacao.CodigoRedePBMS + "</CodigoRedePBMS>" +
                                               "\r\n                                                  <VersaoLayout>" + Solicitacao.VersaoLayout + "</VersaoLayout>" +
                                               "\r\n                                                  <CodigoTerminal>" + Solicitacao.CodigoTerminal.PadLeft(8, '0') + "</CodigoTerminal>" +
                                               "\r\n                                                  <CodigoFarmacia>" + Solicitacao.CodigoFarmacia.PadLeft(15, '0') + "</CodigoFarmacia>" +
                                               "\r\n                                                  <InformacaoConsultaReceita>" +
                                               "\r\n                                                    <InformacaoConsulta>" +
                                               "\r\n                                                      <InformacaoReceitaNaoCadastrada>" +
                                               "\r\n                                                        <DataReceitaMedica>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.DataReceitaMedica + "</DataReceitaMedica>" +
                                               "\r\n                                                        <TipoIdentificadorProfissional>" + TipoIdentificadorProfissional + "</TipoIdentificadorProfissional>" +
                                               "\r\n                                                        <IdentificadorProfissional>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.IdentificadorProfissional.PadLeft(9, '0') + "</IdentificadorProfissional>" +
                                               "\r\n                                                        <UFMedico>" + Solicitacao.InformacaoConsultaReceita.InformacaoConsulta.InformacaoReceitaNaoCadastrada.UFMedico + "</UFMedico>" +
                                               "\r\n                                                      </InformacaoReceitaNaoCadastrada>" +
                                               "\r\n                                                    </InformacaoConsulta>" +
                                               "\r\n                                                  </InformacaoConsultaReceita>" +
                                               "\r\n                                                  <InformacoesMedicamentos>" + strMedicamento + "                                                  " +
                                               "\r\n                                                  </InformacoesMedicamentos>" +
                                               "\r\n                                                </Epharma>" +
                                               "\r\n                                     ]]>     \r\n                            </web:xml>\r\n                              </web:Execute>\r\n                           </soap:Body>\r\n                        </soap:Envelope>\r\n\r\n                       ";
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                // The ContentLength below must be taken from these bytes, not from Body.Length.
                byte[] bodyBytes = encoding.GetBytes(Body);

                httpWebRequest.Method = "POST";
                httpWebRequest.ContentLength = bodyBytes.Length;

                httpWebRequest.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                httpWebRequest.ContentType = "application/soap+xml; charset=utf-8";

                //Pega stream de dados de requisição
                System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
                //Grava bytes do SOAP na Stream:
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                // Closing the stream sends the body, which must happen before the response is
                // requested.
                requestStream.Close();

                //Busca resposta:
                System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

                System.IO.Stream responseStream = webResponse.GetResponseStream();

                System.IO.StreamReader sr = new System.IO.StreamReader(responseStream);

                string result = sr.ReadToEnd();
                // The connection is released only after the whole reply has been read into the
                // string.
                webResponse.Close();

                // These are saved before parsing, so they survive a parse failure or a thrown
                // service error.
                xmlEnviado = Body;
                xmlRetornado = result;

                System.Xml.XmlDocument documento = new System.Xml.XmlDocument();

                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(result));

                documento.Load(reader);

                string name = "ExecuteResult";
                // An empty list skips both passes, and the method then returns the field's
                // previous value.
                System.Xml.XmlNodeList nodes = documento.GetElementsByTagName(name);


                for (int j = 0; j < nodes.Count; j++)
                {
                    // A first child named Retorno is a separate error shape. It is deserialized as
                    // a RetornoMensagem, and only its Mensagem text is thrown, with no code and no
                    // raw XML.
                    if (nodes[j].ChildNodes[0].Name.Equals("Retorno"))
                    {
                        RetornoMensagem objRetornoMensagem = (RetornoMensagem)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(RetornoMensagem));
                        throw new Exception(objRetornoMensagem.Mensagem);
                    }

                    // Otherwise the children of that first child are scanned for Mensagem, as in
                    // the dependent variant.
                    for (int k = 0; k < nodes[j].ChildNodes[0].ChildNodes.Count; k++)
                    {
                        if (nodes[j].ChildNodes[0].ChildNodes[k].Name.Equals("Mensagem"))
                        {
                            SYDALOR.DOMINIO.MensagemResponse objMessageResponse = (SYDALOR.DOMINIO.MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(SYDALOR.DOMINIO.MensagemResponse));

                            // Success codes are "00" and "77". Anything else, including an empty
                            // code, stops the call.
                            if (string.IsNullOrEmpty(objMessageResponse.CodigoResposta) || !(objMessageResponse.CodigoResposta.Equals("00") || objMessageResponse.CodigoResposta.Equals("77")))
                            {
                                throw new Exception("Erro Epharma - " + objMessageResponse.CodigoResposta + " - " + objMessageResponse.Mensagem + "|" + nodes[j].InnerXml);
                            }
                        }

                    }
                }

                for (int j = 0; j < nodes.Count; j++)
                {


                    // The last ExecuteResult overwrites the field, and the XML declaration is
                    // prepended before deserializing.
                    oSolicitacaoAutorizacaoResponse = (IntegraEpharmaSolicitacaoAutorizacaoResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(IntegraEpharmaSolicitacaoAutorizacaoResponse));
                    // Unlike the dependent variant, the sent body is also attached to the result,
                    // so callers get both sides of the exchange from the returned object.
                    oSolicitacaoAutorizacaoResponse.xmlEnvio = Body;
                    oSolicitacaoAutorizacaoResponse.xmlRetorno = nodes[j].InnerXml;

                }

                return oSolicitacaoAutorizacaoResponse;
            }
            catch (Exception ex)
            {
                // Failures reach the caller as a plain Exception with only the message text.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends a cancellation and returns the deserialized reply with the sent body and the raw
        /// reply attached. Unlike the other methods, it checks and deserializes each ExecuteResult
        /// in a single loop, and it rethrows the original exception object. It does not write to
        /// the xmlEnviado or xmlRetornado fields.
        /// </summary>
        public IntegraEpharmaCancelamentoAutorizacao CancelamentoAutorizacao(string Login, string Senha, IntegraEpharmaCancelamentoAutorizacao Cancelamento)
        {
            try
            {
                // This sets the process-wide protocol before the request is created, as the
                // authorization methods do.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                string strUrlEpharma = GetParametroValue("UrlEpharma");
                System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(strUrlEpharma);

                // A null or empty InformacaoFiscal is sent as an empty InformacaoFiscal element.
                // Any other value goes through unchanged.
                string strInformacaoFiscal = !string.IsNullOrEmpty(Cancelamento.InformacaoFiscal) ? Cancelamento.InformacaoFiscal : string.Empty;

                // NSUPos and NSUHost are sent unpadded here, while TipoConvenio, CodigoControle,
                // CodigoTerminal and CodigoFarmacia use the same widths as in the authorization
                // requests. For example, CodigoTerminal "55" becomes "00000055". There are no
                // medicine or prescription blocks.
                string Body = "\r\n                            <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:web='http://webservice.epharma.com.br/'>\r\n                           <soap:Header>\r\n                              <web:Autenticacao>\r\n                                 <!--Optional:-->\r\n                                 <web:nmLogin>" + Login + "</web:nmLogin>\r\n                                 <!--Optional:-->\r\n                                 <web:senha>" + Senha + "</web:senha>\r\n                                 <!--Optional:-->\r\n                                 <web:nmServico>WsAutorizador</web:nmServico>\r\n                                 <!--Optional:-->\r\n                                 <web:versao>2.0</web:versao>\r\n                              </web:Autenticacao>\r\n                           </soap:Header>\r\n                           <soap:Body>\r\n                              <web:Execute>\r\n                                 <!--Optional:-->\r\n                               <web:xml>\r\n                                    <![CDATA[<Epharma xmlns='http://xsd.epharma.com.br/autorizador'>\r\n\t\t\t\t\t\t\t  <Transacao>" + Cancelamento.Transacao + "</Transacao>\r\n\t\t\t\t\t\t\t  <CodigoProcessamento>" + Cancelamento.CodigoProcessamento + "</CodigoProcessamento>\r\n\t\t\t\t\t\t\t  <NSUPos>" + Cancelamento.NSUPos + "</NSUPos>\r\n\t\t\t\t\t\t\t  <TipoConvenio>" + Cancelamento.TipoConvenio.PadLeft(4, '0') + "</TipoConvenio>\r\n\t\t\t\t\t\t\t  <CodigoControle>" + Cancelamento.CodigoControle.PadLeft(3, '0') + "</CodigoControle>\r\n\t\t\t\t\t\t\t  <CodigoRedePBMS>" + Cancelamento.CodigoRedePBMS + "</CodigoRedePBMS>\r\n\t\t\t\t\t\t\t  <VersaoLayout>" + Cancelamento.VersaoLayout + "</VersaoLayout>\r\n\t\t\t\t\t\t\t  <CodigoTerminal>" + Cancelamento.CodigoTerminal.PadLeft(8, '0') + "</CodigoTerminal>\r\n\t\t\t\t\t\t\t  <CodigoFarmacia>" + Cancelamento.CodigoFarmacia.PadLeft(15, '0') + "</CodigoFarmacia>\r\n\t\t\t\t\t\t\t  <NSUHost>" + Cancelamento.NSUHost + "</NSUHost>\r\n\t\t\t\t\t\t\t  <InformacaoFiscal>" + strInformacaoFiscal + "</InformacaoFiscal>\r\n\t\t\t\t\t\t\t</Epharma>                                 \r\n                     \r\n" +
                                                "                                     ]]>     \r\n" +
                                                "                            </web:xml>\r\n" +
                                                "                              </web:Execute>\r\n                           </soap:Body>\r\n                        </soap:Envelope>\r\n\r\n                       \r\n\r\n                       ";
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                byte[] bodyBytes = encoding.GetBytes(Body);

                httpWebRequest.Method = "POST";
                // The byte count is the one that matters, as in the other methods. A null
                // TipoConvenio or any other padded field would already have thrown while Body was
                // being built.
                httpWebRequest.ContentLength = bodyBytes.Length;

                httpWebRequest.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                httpWebRequest.ContentType = "application/soap+xml; charset=utf-8";

                //Pega stream de dados de requisição
                System.IO.Stream requestStream = httpWebRequest.GetRequestStream();
                //Grava bytes do SOAP na Stream:
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                // The upload completes on close, and it must come before GetResponse.
                requestStream.Close();

                //Busca resposta:
                System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();

                System.IO.Stream responseStream = webResponse.GetResponseStream();

                System.IO.StreamReader sr = new System.IO.StreamReader(responseStream);

                string result = sr.ReadToEnd();
                // The response is closed only after its text has been read into result.
                webResponse.Close();

                System.Xml.XmlDocument documento = new System.Xml.XmlDocument();
                // The reply is parsed from the saved string, and malformed XML throws
                // XmlException.
                documento.Load(new System.Xml.XmlTextReader(new System.IO.StringReader(result)));

                string name = "ExecuteResult";
                System.Xml.XmlNodeList nodes = documento.GetElementsByTagName(name);

                // Checking and deserializing share one loop. With several ExecuteResult nodes, an
                // error in a later node throws after earlier nodes have already been written into
                // oCancelamento.
                for (int j = 0; j < nodes.Count; j++)
                {
                    for (int k = 0; k < nodes[j].ChildNodes[0].ChildNodes.Count; k++)
                    {
                        if (nodes[j].ChildNodes[0].ChildNodes[k].Name.Equals("Mensagem"))
                        {
                            // Error replies are read as a MensagemResponse, with the XML
                            // declaration prepended, exactly as in the authorization methods.
                            SYDALOR.DOMINIO.MensagemResponse objMessageResponse = (SYDALOR.DOMINIO.MensagemResponse)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(SYDALOR.DOMINIO.MensagemResponse));

                            // The same accepted codes apply. "00" and "77" continue, and any other
                            // code or an empty one throws.
                            if (string.IsNullOrEmpty(objMessageResponse.CodigoResposta) || !(objMessageResponse.CodigoResposta.Equals("00") || objMessageResponse.CodigoResposta.Equals("77")))
                            {
                                throw new Exception("Erro Epharma - " + objMessageResponse.CodigoResposta + " - " + objMessageResponse.Mensagem + "|" + nodes[j].InnerXml);
                            }
                        }
                    }

                    // Each node overwrites the field, so the last ExecuteResult is the one
                    // returned.
                    oCancelamento = (IntegraEpharmaCancelamentoAutorizacao)Deserializar("<?xml version='1.0' encoding='utf-8'?>" + nodes[j].InnerXml, typeof(IntegraEpharmaCancelamentoAutorizacao));
                    // Both the sent envelope and the raw inner XML of the node are attached, so
                    // the caller has the full exchange on the result.
                    oCancelamento.xmlEnvio = Body;
                    oCancelamento.xmlRetorno = nodes[j].InnerXml;
                }

                // If no ExecuteResult was found, the field keeps its value from an earlier call
                // and that value is returned.
                return oCancelamento;
            }
            catch (Exception ex)
            {
                // "throw ex" rethrows the same exception object, so callers see its original type.
                // For example, a WebException from GetResponse on an HTTP error status reaches
                // them as a WebException, whereas the other three methods wrap it in a plain
                // Exception.
                throw ex;
            }
        }

        #endregion

    }
}
