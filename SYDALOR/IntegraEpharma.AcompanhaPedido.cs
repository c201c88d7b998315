/*
 * Sends an order-tracking request to the ePharma delivery web service and turns the reply into an
 * IntegraEpharmaAcompanhaPedido. AcompanhaPedido reads the endpoint from the UrlEpharma parameter.
 * It puts the credentials in a SOAP 1.2 header, and the action plus order number in an XML
 * document wrapped in CDATA, then posts it synchronously. The request, with its password masked,
 * and the raw reply are passed to LogEpharma. The reply is then parsed by getXMLToObject into a
 * dynamic tree, whose order fields and occurrence list are copied into the result.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.IO;
using SYDALOR.Entity;
using SYDALOR.DOMINIO;
namespace SYDALOR
{
    public partial class IntegraEpharma
    {

        /// <summary>
        /// Login, Senha and Acao are concatenated into the envelope text as given. NumeroPedido is
        /// written with ToString, so 12345 becomes &lt;NumeroPedido&gt;12345&lt;/NumeroPedido&gt;.
        /// </summary>
        public IntegraEpharmaAcompanhaPedido AcompanhaPedido(string Login, string Senha, string Acao, int NumeroPedido)
        {
            try
            {
                string url = GetParametroValue("UrlEpharma");
                System.Net.HttpWebRequest c_Http = (HttpWebRequest)WebRequest.Create(url);
                string postData = @"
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
                                                      <NumeroPedido>" + NumeroPedido.ToString() + @"</NumeroPedido>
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
                byte[] data = encoding.GetBytes(postData);

                c_Http.Method = "POST";
                // ContentLength must be the UTF-8 byte count, not the string length, and it must
                // be set before GetRequestStream. A character such as ç takes two bytes, so
                // postData.Length would undercount it.
                c_Http.ContentLength = data.Length;
                c_Http.Headers.Add("SOAPAction", "http://webservice.epharma.com.br/Execute");
                c_Http.ContentType = "application/soap+xml; charset=utf-8";

                // Writing and closing the request stream completes the body, so GetResponse is
                // called only after this.
                System.IO.Stream stream = c_Http.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close(); // Faz o request

                // GetResponse throws a WebException for an unsuccessful HTTP status, which goes to
                // the catch below. Logging and parsing therefore run only for a successful reply.
                System.Net.HttpWebResponse retorno = (HttpWebResponse)c_Http.GetResponse();
                System.IO.Stream responseDataStream = retorno.GetResponseStream();

                System.IO.StreamReader tr = new System.IO.StreamReader(responseDataStream);

                string xmlRetorno = tr.ReadToEnd();
                retorno.Close();
                // The password is masked only in the logged copy. The service already received the
                // real password in the request sent above.
                LogEpharma.SalvarLog(postData.Replace("<web:senha>" + Senha + "</web:senha>", "<web:senha>***</web:senha>"), xmlRetorno);

                dynamic response = getXMLToObject(xmlRetorno, null);

                IntegraEpharmaAcompanhaPedido _response = new IntegraEpharmaAcompanhaPedido();

                // int.Parse throws if the order number text is not numeric. DateTime.Parse reads
                // the date using the current culture.
                _response.NumeroPedido = int.Parse(response.Body.ExecuteResponse.ExecuteResult.Delivery.Pedidos.Pedido.NumeroPedido.ToString());
                _response.NomeBeneficiario = response.Body.ExecuteResponse.ExecuteResult.Delivery.Pedidos.Pedido.NomeBeneficiario.ToString();
                _response.DataHoraPedido = DateTime.Parse(response.Body.ExecuteResponse.ExecuteResult.Delivery.Pedidos.Pedido.DataHoraPedido.ToString());
                dynamic ocorrencias = response.Body.ExecuteResponse.ExecuteResult.Delivery.Pedidos.Pedido.Ocorrencias;

                Ocorrencia _ocorrencia = new Ocorrencia();
                _response.Ocorrencias = new List<Ocorrencia>();
                // Each enumerated item becomes a new Ocorrencia with Codigo, Descricao and Ordem
                // parsed. Items are added in enumeration order, and Ordem is stored without being
                // used for sorting.
                foreach (dynamic ocorrencia in ocorrencias)
                {
                    _ocorrencia = new Ocorrencia();
                    _ocorrencia.Codigo = int.Parse(ocorrencia.Codigo.ToString());
                    _ocorrencia.Descricao = ocorrencia.Descricao.ToString();
                    _ocorrencia.Ordem = int.Parse(ocorrencia.Ordem.ToString());
                    _response.Ocorrencias.Add(_ocorrencia);
                }

                return _response;
            }
            catch (Exception ex)
            {
                // Any failure from the request, the log call or parsing reaches the caller, and no
                // partial result is returned.
                throw ex;
            }
        }
    }
}
