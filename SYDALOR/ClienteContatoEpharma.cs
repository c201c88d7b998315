/*
 * Stores and reads a client's contact phone numbers in the ksClienteContatoEpharma table. The
 * Incluir that takes a command writes through the caller's command and whatever connection it
 * holds. The parameterless Incluir opens and closes its own connection from the
 * "defaultConnection" setting. ListarFiltro reads through DataBaseAccess instead and filters only
 * on clienteId. Each call uses the object's current property values, so they must be set before
 * the call.
 */
using DataBaseAccessLib;
using System;
using System.Linq;

namespace SYDALOR
{
    [Serializable]
    public class ClienteContatoEpharma
    {
        /// <summary>
        /// Neither insert writes this column; it only comes back as a column of ListarFiltro's
        /// result.
        /// </summary>
        public int clienteContatoId { get; set; }

        /// <summary>
        /// Links the contact to its client. A value of 0 or less makes ListarFiltro return every
        /// contact instead of one client's.
        /// </summary>
        public int clienteId { get; set; }

        public string DDD { get; set; }

        public string Numero { get; set; }

        public int Tipo { get; set; }

        public SQLAutomator sa = null;

        private void CreateSA()
        {
            sa = new SQLAutomator(this, "ksClienteContatoEpharma", "clienteId", null);
        }

        /// <summary>
        /// The caller owns _comm and must have given it an open connection. Its earlier text and
        /// parameters are replaced, so one command can insert several contacts in a row.
        /// </summary>
        public void Incluir(System.Data.SqlClient.SqlCommand _comm)
        {
            try
            {
                _comm.CommandText = @"                               
                     INSERT INTO ksClienteContatoEpharma
                                   (clienteId
                                   ,DDD
                                   ,Numero
                                   ,Tipo)
                             VALUES
                                   (@clienteId
                                   ,@DDD
                                   ,@Numero
                                   ,@Tipo)
                  
                                    ";
                // Without this, a reused command would still hold the previous call's parameters,
                // and adding the same names again would fail.
                _comm.Parameters.Clear();
                // Setting DbType after AddWithValue fixes the SQL type here, so it is not inferred
                // from whatever GetDataValue returns.
                _comm.Parameters.AddWithValue("@clienteId", Util.GetDataValue(clienteId)).DbType = System.Data.DbType.Int32;
                _comm.Parameters.AddWithValue("@DDD", Util.GetDataValue(DDD)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Numero", Util.GetDataValue(Numero)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Tipo", Util.GetDataValue(Tipo)).DbType = System.Data.DbType.Int32;
                _comm.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Incluir o objeto
        /// </summary>
        public void Incluir()
        {
            System.Data.SqlClient.SqlConnection sqlConnection = null;
            System.Data.SqlClient.SqlCommand _comm = null;
            #region try catch
            try
            {
                string txtSql = @"
                                                             
                      INSERT INTO ksClienteContatoEpharma
                                   (clienteId
                                   ,DDD
                                   ,Numero
                                   ,Tipo)
                             VALUES
                                   (@clienteId
                                   ,@DDD
                                   ,@Numero
                                   ,@Tipo)
                  ";

                using (sqlConnection = new System.Data.SqlClient.SqlConnection())
                {
                    // If the "defaultConnection" entry is missing, the indexer returns null and
                    // this line throws before any SQL runs.
                    sqlConnection.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;
                    _comm = new System.Data.SqlClient.SqlCommand();
                    _comm.CommandType = System.Data.CommandType.Text;
                    _comm.CommandText = txtSql;
                    _comm.Connection = sqlConnection;
                
                _comm.Parameters.Clear();
                _comm.Parameters.AddWithValue("@clienteId", Util.GetDataValue(clienteId)).DbType = System.Data.DbType.Int32;
                _comm.Parameters.AddWithValue("@DDD", Util.GetDataValue(DDD)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Numero", Util.GetDataValue(Numero)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Tipo", Util.GetDataValue(Tipo)).DbType = System.Data.DbType.Int32;
                // The connection opens only once the command is fully built. The using block
                // disposes it whether the insert succeeds or fails.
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
        public System.Data.DataTable ListarFiltro()
        {
            DataBaseAccess axD = new DataBaseAccess();
            #region try catch
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // With clienteId 0 or less the WHERE stays 1=1 and every row comes back; with
                // clienteId 7 the text ends in "WHERE 1=1 AND clienteId=7". NOLOCK reads without
                // waiting on locks, so rows from unfinished transactions can appear.
                string txtSql = string.Format(@"SELECT PJ.clienteContatoId, PJ.clienteId, PJ.DDD, PJ.Numero, PJ.Tipo from ksClienteContatoEpharma PJ  WITH (NOLOCK)  WHERE 1=1 {0} ", (clienteId > 0 ? "AND clienteId=" + clienteId.ToString() : string.Empty));
                System.Data.DataTable dtTemp = axD.getDataTable(txtSql, this);
                return dtTemp;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                // Closes the DataBaseAccess connection whether the query succeeded or threw.
                axD.close();
            }
        }
        #endregion
    }
}
