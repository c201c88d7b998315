/*
 * Writes and reads transaction log rows in garroNoLogTransacao. Incluir binds all 25 logged fields
 * itself and inserts one row on its own connection from "defaultConnection". ListarLog and
 * ListarLogVenda read through DataBaseAccess and build their WHERE clause from whichever filter
 * properties are set. pedidoId goes into the SQL text as a number, while the string filters stay
 * as @ placeholders, and this object is passed along with the query. ListarLog returns only the
 * newest match plus the joined order number; ListarLogVenda returns every match, newest first.
 */
using System;
using System.Data.SqlClient;
using DataBaseAccessLib;

namespace SYDALOR
{
    [System.Serializable]
    public class LogIntegracao
    {
        /// <summary>
        /// Key of the log row; the insert does not write it.
        /// </summary>
        public int epharmaLogId { get; set; }
        /// <summary>
        /// ListarLog matches this against ksPedidoEpharma.pedidoIdGerado. In both list methods, a
        /// value of 0 or less drops the pedidoId filter.
        /// </summary>
        public int pedidoId { get; set; }
        public int pedidoIdDelivery { get; set; }
        public string TipoTransacao { get; set; }
        public string Transacao { get; set; }
        public string NumeroCartao { get; set; }
        public string CodigoProcessamento { get; set; }
        public string NSUPos { get; set; }
        public string CopiaReceita { get; set; }
        public string CodigoControle { get; set; }
        public string CodigoRedePBMS { get; set; }
        public string VersaoLayout { get; set; }
        public string CodigoTerminal { get; set; }
        public string CodigoFarmacia { get; set; }
        public string CodigoResposta { get; set; }
        public string Mensagem { get; set; }
        /// <summary>
        /// ListarLog filters on this when it is non-empty.
        /// </summary>
        public string NSUHost { get; set; }
        public string xmlResposta { get; set; }
        public string itemId { get; set; }
        public decimal PrecoVendaEnviado { get; set; }
        public string usuarioId { get; set; }
        /// <summary>
        /// Both list methods sort on this, newest first. Incluir takes it from this property, so
        /// the caller sets it before inserting.
        /// </summary>
        public DateTime DataInclusao { get; set; }
        public string CupomImpresso { get; set; }
        public string xmlEnvio { get; set; }        
        /// <summary>
        /// Filter for ListarLogVenda when non-empty. ListarLog returns the joined order's value
        /// separately as NumeroPedido2.
        /// </summary>
        public string NumeroPedido { get; set; }

        public string Action { get; set; }


        public SQLAutomator sa = null;

        /// <summary>
        /// Construtor
        /// </summary>
        public LogIntegracao()
        {
            // Every instance gets sa at construction, tied to garroNoLogTransacao with
            // epharmaLogId as the key.
            CreateSA();
        }

        private void CreateSA()
        {
            sa = new SQLAutomator(this, "garroNoLogTransacao", "epharmaLogId", null);
        }


        /// <summary>
        /// Incluir o objeto
        /// </summary>
        public void Incluir()
        {
            // The connection and command are created per call. Nothing is shared with the list
            // methods, which go through DataBaseAccess.
            System.Data.SqlClient.SqlConnection sqlConnection = null;
            System.Data.SqlClient.SqlCommand _comm = null;
            #region try catch
            try
            {
                // Each column in the list pairs by position with the @ name in VALUES. Adding a
                // field needs an entry in both lists and a matching AddWithValue below.
                string txtSqlInsert = @"
                         INSERT INTO garroNoLogTransacao
                                   (pedidoId
                                   ,pedidoIdDelivery
                                   ,TipoTransacao
                                   ,Transacao
                                   ,NumeroCartao
                                   ,CodigoProcessamento
                                   ,NSUPos
                                   ,CopiaReceita
                                   ,CodigoControle
                                   ,CodigoRedePBMS
                                   ,VersaoLayout
                                   ,CodigoTerminal
                                   ,CodigoFarmacia
                                   ,CodigoResposta
                                   ,Mensagem
                                   ,NSUHost
                                   ,xmlEnvio
                                   ,xmlResposta
                                   ,itemId
                                   ,PrecoVendaEnviado
                                   ,usuarioId
                                   ,DataInclusao
                                   ,CupomImpresso
                                   ,NumeroPedido 
                                   ,Action)
                             VALUES
                                   (@pedidoId
                                   ,@pedidoIdDelivery
                                   ,@TipoTransacao
                                   ,@Transacao
                                   ,@NumeroCartao
                                   ,@CodigoProcessamento
                                   ,@NSUPos
                                   ,@CopiaReceita
                                   ,@CodigoControle
                                   ,@CodigoRedePBMS
                                   ,@VersaoLayout
                                   ,@CodigoTerminal
                                   ,@CodigoFarmacia
                                   ,@CodigoResposta
                                   ,@Mensagem
                                   ,@NSUHost
                                   ,@xmlEnvio
                                   ,@xmlResposta
                                   ,@itemId
                                   ,@PrecoVendaEnviado
                                   ,@usuarioId
                                   ,@DataInclusao
                                   ,@CupomImpresso
                                   ,@NumeroPedido
                                   ,@Action)
                          ";

                using (sqlConnection = new System.Data.SqlClient.SqlConnection())
                {
                    // If the "defaultConnection" entry is missing, the indexer returns null and
                    // this line throws before anything is logged.
                    sqlConnection.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;
                    _comm = new System.Data.SqlClient.SqlCommand();
                    _comm.CommandType = System.Data.CommandType.Text;
                    _comm.CommandText = txtSqlInsert;
                    _comm.Connection = sqlConnection;

                
                _comm.Parameters.Clear();
                // Every value goes through Util.GetDataValue and gets an explicit DbType, so the
                // SQL types are fixed here rather than inferred by AddWithValue.
                _comm.Parameters.AddWithValue("@pedidoId", Util.GetDataValue(pedidoId)).DbType = System.Data.DbType.Int32;
                _comm.Parameters.AddWithValue("@pedidoIdDelivery", Util.GetDataValue(pedidoIdDelivery)).DbType = System.Data.DbType.Int32;
                _comm.Parameters.AddWithValue("@TipoTransacao", Util.GetDataValue(TipoTransacao)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Transacao", Util.GetDataValue(Transacao)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@NumeroCartao", Util.GetDataValue(NumeroCartao)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CodigoProcessamento", Util.GetDataValue(CodigoProcessamento)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@NSUPos", Util.GetDataValue(NSUPos)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CopiaReceita", Util.GetDataValue(CopiaReceita)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CodigoControle", Util.GetDataValue(CodigoControle)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CodigoRedePBMS", Util.GetDataValue(CodigoRedePBMS)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@VersaoLayout", Util.GetDataValue(VersaoLayout)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CodigoTerminal", Util.GetDataValue(CodigoTerminal)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CodigoFarmacia", Util.GetDataValue(CodigoFarmacia)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@CodigoResposta", Util.GetDataValue(CodigoResposta)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Mensagem", Util.GetDataValue(Mensagem)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@NSUHost", Util.GetDataValue(NSUHost)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@xmlEnvio", Util.GetDataValue(xmlEnvio)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@xmlResposta", Util.GetDataValue(xmlResposta)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@itemId", Util.GetDataValue(itemId)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@PrecoVendaEnviado", Util.GetDataValue(PrecoVendaEnviado)).DbType = System.Data.DbType.Decimal;
                _comm.Parameters.AddWithValue("@usuarioId", Util.GetDataValue(usuarioId)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@DataInclusao", Util.GetDataValue(DataInclusao)).DbType = System.Data.DbType.DateTime;
                _comm.Parameters.AddWithValue("@CupomImpresso", Util.GetDataValue(CupomImpresso)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@NumeroPedido", Util.GetDataValue(NumeroPedido)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Action", Util.GetDataValue(Action)).DbType = System.Data.DbType.String;
                // Opening after every parameter is added keeps the connection open only for the
                // insert itself. The using block disposes it afterwards.
                sqlConnection.Open();
                _comm.ExecuteNonQuery();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                sqlConnection.Close();
            }
        }
        #endregion





        /// <summary>
        /// Consultar objeto com filtro
        /// </summary>
        public System.Data.DataTable ListarLog()
        {
            DataBaseAccess axD = new DataBaseAccess();
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // Example: pedidoId 42, NSUHost set and TipoTransacao empty gives "where 1=1 AND
                // lt.pedidoId=42 AND lt.NSUHost=@NSUHost ORDER BY lt.DataInclusao DESC". The order
                // number is aliased NumeroPedido2 because lt.* already returns the log's own
                // NumeroPedido. The LEFT JOIN keeps log rows with no matching order, leaving
                // NumeroPedido2 null. TOP 1 keeps only the latest row by DataInclusao.
                string txtSql = string.Format(@"SELECT top 1 lt.*, pe.NumeroPedido As NumeroPedido2
                                              FROM garroNoLogTransacao lt (nolock)
                                              LEFT JOIN ksPedidoEpharma pe (nolock) ON pe.pedidoIdGerado = lt.pedidoId
                                              where 1=1  {0}  {1} {2}   ORDER BY lt.DataInclusao DESC ", (pedidoId > 0 ? "AND lt.pedidoId=" + pedidoId.ToString() : string.Empty), (!string.IsNullOrEmpty(NSUHost) ? "AND lt.NSUHost=@NSUHost" : string.Empty), (!string.IsNullOrEmpty(TipoTransacao) ? "AND lt.TipoTransacao=@TipoTransacao" : string.Empty));
                // Passing this supplies @NSUHost and @TipoTransacao, which appear in the text only
                // when those properties are non-empty.
                System.Data.DataTable dtTemp = axD.getDataTable(txtSql, this);
                return dtTemp;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                // The connection is closed even when the query throws.
                axD.close();
            }
        }

        /// <summary>
        /// Consultar objeto com filtro
        /// </summary>
        public System.Data.DataTable ListarLogVenda()
        {
            DataBaseAccess axD = new DataBaseAccess();
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // Uses the same filter scheme as ListarLog but with no TOP and no join. With
                // NumeroPedido set and Transacao empty, the text gets "AND
                // NumeroPedido=@NumeroPedido", and all of that order's log rows come back newest
                // first. With no filter set, every log row is returned.
                string txtSql = string.Format(@"SELECT *
                                              FROM garroNoLogTransacao  WITH(NOLOCK)
                                              where 1=1  {0}  {1} {2}
	                                          ORDER BY DataInclusao DESC ", (pedidoId > 0 ? "AND pedidoId=" + pedidoId.ToString() : string.Empty), (!string.IsNullOrEmpty(NumeroPedido) ? "AND NumeroPedido=@NumeroPedido" : string.Empty), (!string.IsNullOrEmpty(Transacao) ? "AND Transacao=@Transacao" : string.Empty));
                // This object is passed so @NumeroPedido and @Transacao can take its property
                // values when they appear.
                System.Data.DataTable dtTemp = axD.getDataTable(txtSql, this);
                return dtTemp;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                // Closes the connection whether the query succeeded or threw.
                axD.close();
            }
        }
    }

}
