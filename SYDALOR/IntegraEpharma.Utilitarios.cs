/*
 * Helpers for an integration partial class. They write a log row to a SQL Server table, ask a
 * remote AppServer program to produce a DANFE file for an invoice, and turn XML into dynamic or
 * typed objects. They also append timestamped entries to per-day track files and strip namespaces
 * from XML text or element trees. The three static path templates TRACK, TRACKDIRECTORY and
 * TRACKDIRECTORYDATE are read once from app settings and shared by GravaAquivo, which fills each
 * {0} with the current date. The XML helpers need no prior setup and do not depend on one another.
 */
using SYDALOR.DOMINIO;
using JALLENIX.DATAENTITIES;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity.Design.PluralizationServices;
using System.Data.SqlClient;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using AppServerLibrary;

namespace SYDALOR
{
    public partial class IntegraEpharma
    {
        /// <summary>
        /// Inserts one row into KSPharmasystemLog with the order id and the four texts. The
        /// inclusion timestamp comes from the database's getdate(), not from the caller's clock.
        /// Any failure is rethrown as a plain Exception that carries only the original message, so
        /// the original exception type and stack trace do not reach the caller.
        /// </summary>
        private static void _SEM_USO_GravaLog(int intPedidoId, string strlogXML, string strlogOrigem, string strlogWSChamado, string strlogMensagemRetorno)
        {
            SqlConnection connection = null;
            var _comando = new SqlCommand();

            try
            {
                var query = @"
                          INSERT into KSPharmasystemLog(
                             pedidoId
                            ,logXML
                            ,logOrigem
                            ,logWSChamado
                            ,logMensagemRetorno
                            ,logDataInclusao)
                            Values (
                             @pedidoId
                            ,@logXML
                            ,@logOrigem
                            ,@logWSChamado
                            ,@logMensagemRetorno
                            ,getdate())";

                using (connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString))
                {
                    connection.Open();

                    _comando = new SqlCommand
                    {
                        CommandType = CommandType.Text,
                        CommandText = query,
                        Connection = connection
                    };
                    _comando.Parameters.AddWithValue("@pedidoId", intPedidoId);
                    // The (object) cast lets ?? swap a null argument for an empty string, so every
                    // text column always receives a value.
                    _comando.Parameters.AddWithValue("@logXML", (object)strlogXML ?? string.Empty);
                    _comando.Parameters.AddWithValue("@logOrigem", (object)strlogOrigem ?? string.Empty);
                    _comando.Parameters.AddWithValue("@logWSChamado", (object)strlogWSChamado ?? string.Empty);
                    _comando.Parameters.AddWithValue("@logMensagemRetorno", (object)strlogMensagemRetorno ?? string.Empty);
                    _comando.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Connects to the AppServer and runs the program named by the "programaDanfe" parameter,
        /// passing the establishment, series and invoice number. It returns the RAW output
        /// "p-arquivo" read as a string. The result stays empty when connect or execute return
        /// false. Exceptions propagate unchanged, and disconnect runs in every case.
        /// </summary>
        public string GerarDanfe(string estabelecimentoId, string NotaFiscal, string Serie)
        {
            AppServer _AppServer = new AppServer();
            String retorno = string.Empty;

            try
            {
                _AppServer.appServerName = GetParametroValue("appServerName");
                _AppServer.appServerURL = GetParametroValue("appServerURL");
                // int.Parse throws when operationMode is absent or not an integer, and that
                // happens before any connection is attempted.
                _AppServer.operationMode = int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["operationMode"]);
                _AppServer.userName = System.Web.Configuration.WebConfigurationManager.AppSettings["userName"];
                _AppServer.password = System.Web.Configuration.WebConfigurationManager.AppSettings["password"];
                string programa = GetParametroValue("programaDanfe");

                if (_AppServer.connect())
                {
                    var parameters = new AppServerParameterCollection();

                    // The three inputs come from the arguments. p-retorno and p-arquivo are
                    // created without values as outputs for execute to fill, and only p-arquivo is
                    // read afterwards.
                    parameters.createParameter("p-cod-estabel", AppServerParameterDataType.Character, AppServerParameterType.Input).asString = estabelecimentoId;
                    parameters.createParameter("p-serie", AppServerParameterDataType.Character, AppServerParameterType.Input).asString = Serie;
                    parameters.createParameter("p-nr-nota-fis", AppServerParameterDataType.Character, AppServerParameterType.Input).asString = NotaFiscal;
                    parameters.createParameter("p-retorno", AppServerParameterDataType.Character, AppServerParameterType.Output);
                    parameters.createParameter("p-arquivo", AppServerParameterDataType.RAW, AppServerParameterType.Output);

                    try
                    {
                        if (_AppServer.execute(programa, parameters))
                        {
                            retorno = parameters["p-arquivo"].asString;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            { _AppServer.disconnect(); }

            return retorno;
        }

        /// <summary>
        /// Recursively converts XML into an ExpandoObject keyed by child element local names. It
        /// accepts XML text, whose root is used, or an already parsed element when the text is null
        /// or whitespace. The text wins when both are given, and the method returns null when
        /// neither is.
        /// </summary>
        private static object getXMLToObject(string file, XElement node = null)
        {
            if (String.IsNullOrWhiteSpace(file) && node == null) return null;

            node = !String.IsNullOrWhiteSpace(file) ?
                                                        XDocument.Load(new StringReader(file)).Root :
                                                        node;

            var result = (IDictionary<string, object>)new ExpandoObject();

            var pluralization = PluralizationService.CreateService(CultureInfo.CreateSpecificCulture("en-us"));

            node.Elements().ToList().ForEach(gn =>
            {

                // A child becomes a list when it has more than one child and all share one name
                // ignoring case, or when its own name equals the English plural of its first
                // child's name. For example, <Orders> holding a single <Order> still yields a
                // one-item list, because "orders" equals Pluralize("Order") lowered.
                var useList = gn.HasElements && ((gn.Elements().Count() > 1 &&
                                                gn.Elements().All(e => e.Name.LocalName.ToLower() ==
                                                                        gn.Elements().First().Name.LocalName.ToLower()))

                                        ||
                                        gn.Name.LocalName.ToLower() ==
                                        pluralization.Pluralize(gn.Elements().First().Name.LocalName).ToLower());


                var gns = useList ? gn.Elements().ToList() : new List<XElement> { gn };

                var values = new List<object>();

                // Elements with children recurse with the element passed as node. Leaves
                // contribute their trimmed text, and attributes are not read at any level.
                gns.ForEach(i => { values.Add(i.HasElements ? (dynamic)getXMLToObject(null, i) : (dynamic)i.Value.Trim()); });


                // When siblings share a name outside the list case, each assignment overwrites the
                // key, so the last sibling's value is kept. In the non-list case values holds
                // exactly one entry.
                result[gn.Name.LocalName] = useList ?
                                                        values :
                                                        values.FirstOrDefault();
            });

            return result;
        }

        /// <summary>
        /// Deserializes xml into an instance of tipo, which the caller must cast. DTDs are ignored
        /// and the resolver is null, so a DOCTYPE does not stop parsing and external resources are
        /// not resolved.
        /// </summary>
        public static object Deserializar(string xml, Type tipo)
        {
            StringReader stringReader = new StringReader(xml);

            XmlSerializer xs = new XmlSerializer(tipo);

            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

            using (XmlReader reader = XmlReader.Create(stringReader, settings))
            {
                return xs.Deserialize(reader);
            }
        }

        /// <summary>
        /// Template for the daily track file, where {0} is both the folder and part of the file
        /// name, filled with the day as dd-MM-yyyy. With TRACK missing or empty, it falls back to a
        /// Track folder beside the assembly. There, Path.GetDirectoryName leaves the CodeBase URI
        /// as a string starting with "file:\", which Replace removes.
        /// </summary>
        public static string TRACK = ConfigurationManager.AppSettings["TRACK"] != null ? !string.IsNullOrEmpty(ConfigurationManager.AppSettings["TRACK"].ToString()) ? Path.Combine(ConfigurationManager.AppSettings["TRACK"].ToString(), "{0}", "Track_{0}.txt") : string.Concat(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), @"\Track\{0}\Track_{0}.txt").Replace("file:\\", string.Empty) : string.Concat(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), @"\Track\{0}\Track_{0}.txt").Replace("file:\\", string.Empty);
        /// <summary>
        /// Root folder for track output, using the same setting-or-assembly-folder fallback as
        /// TRACK but without a date placeholder.
        /// </summary>
        public static string TRACKDIRECTORY = ConfigurationManager.AppSettings["TRACKDIRECTORY"] != null ? !string.IsNullOrEmpty(ConfigurationManager.AppSettings["TRACKDIRECTORY"].ToString()) ? ConfigurationManager.AppSettings["TRACKDIRECTORY"].ToString() : string.Concat(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), @"\Track").Replace("file:\\", string.Empty) : string.Concat(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), @"\Track").Replace("file:\\", string.Empty);
        /// <summary>
        /// Per-day folder template whose {0} receives the date. It must point to the same folder
        /// that TRACK builds, or the writer in GravaAquivo opens a path whose folder was never
        /// created.
        /// </summary>
        public static string TRACKDIRECTORYDATE = ConfigurationManager.AppSettings["TRACKDIRECTORYDATE"] != null ? !string.IsNullOrEmpty(ConfigurationManager.AppSettings["TRACKDIRECTORYDATE"].ToString()) ? Path.Combine(ConfigurationManager.AppSettings["TRACKDIRECTORYDATE"].ToString(), "{0}") : string.Concat(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), @"\Track\{0}").Replace("file:\\", string.Empty) : string.Concat(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), @"\Track\{0}").Replace("file:\\", string.Empty);

        /// <summary>
        /// Appends one entry to today's track file, creating the root and day folders first so the
        /// StreamWriter can open the path. Append mode keeps earlier entries from the same day.
        /// Each entry is an asterisk separator, the time, and the given text labelled Json, written
        /// in Encoding.Default.
        /// </summary>
        public void GravaAquivo(string Arquivo)
        {
            try
            {
                if (!(Directory.Exists(TRACKDIRECTORY)))
                    Directory.CreateDirectory(TRACKDIRECTORY);
                if (!(Directory.Exists(string.Format(TRACKDIRECTORYDATE, DateTime.Now.ToString("dd-MM-yyyy")))))
                    Directory.CreateDirectory(string.Format(TRACKDIRECTORYDATE, DateTime.Now.ToString("dd-MM-yyyy")));

                // Abre o arquivo
                using (StreamWriter Log = new StreamWriter(string.Format(TRACK, DateTime.Now.ToString("dd-MM-yyyy")), true, Encoding.Default))
                {
                    // The separator plus embedded CRLFs leave blank lines between entries, so a
                    // file holding several calls can be split by eye.
                    Log.WriteLine(string.Format("********************\r\n\r\nHora: [{0:HH:mm:ss}]", DateTime.Now));
                    Log.WriteLine(string.Format("\r\nJson: [{0}]\r\n", Arquivo));

                    Log.Flush();
                    Log.Close();
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Função responsável por remover os XMLns do xml
        /// </summary>
        /// <param name="xmlData">xml em string sem tipagem</param>
        /// <returns></returns>
        public static string RemoveAllXmlNamespace(string xmlData)
        {
            // Matches whitespace, xmlns, an optional :prefix, then = and a double-quoted value.
            // The match includes its leading whitespace, so removing it leaves no gap.
            // Single-quoted declarations are not matched, and element prefixes stay, so <a:x
            // xmlns:a="u"> becomes <a:x>.
            string xmlnsPattern = "\\s+xmlns\\s*(:\\w+)?\\s*=\\s*\\\"(?<url>[^\\\"]*)\\\"";
            var matchCol = Regex.Matches(xmlData, xmlnsPattern);
            foreach (Match m in matchCol)
            {
                // Replace removes every occurrence of the matched text at once, so a declaration
                // repeated on several elements is gone after its first match.
                xmlData = xmlData.Replace(m.ToString(), "");
            }

            return xmlData;
        }

        /// <summary>
        /// Renames this element and its attributes to their local names in place, so the tree keeps
        /// its shape and only the names change. It then calls itself on every descendant, which
        /// means nested elements are revisited once per ancestor, though repeat visits change
        /// nothing.
        /// </summary>
        public static void RemoveNamespacePrefix(XElement element)
        {
            // Strip namespace
            if (element.Name.Namespace != XNamespace.None)
                element.Name = element.Name.LocalName;

            // Cache attributes, strip namespace, and re-add (bad form to remove/update in same loop)
            var attributes = element.Attributes().ToArray();
            // Re-adding the cached attributes one by one keeps their original order. Only
            // attributes in a namespace are rebuilt; the rest are re-added as the same objects.
            element.RemoveAttributes();
            foreach (var attribute in attributes)
            {
                var localAttribute = attribute;

                if (attribute.Name.Namespace != XNamespace.None)
                    localAttribute = new XAttribute(attribute.Name.LocalName, attribute.Value);

                element.Add(localAttribute);
            }

            // Recurse
            foreach (var el in element.Descendants())
                RemoveNamespacePrefix(el);
        }
    }
}
