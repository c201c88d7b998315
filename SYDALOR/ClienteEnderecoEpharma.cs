/*
 * Saves and lists client delivery addresses in the ksClienteEnderecoEpharma table. The Incluir
 * that takes a command writes through the caller's command, and the parameterless one opens its
 * own connection from "defaultConnection". ListarFiltro reads through DataBaseAccess. Both inserts
 * write nine columns (clienteId, Bairro, Cep, Cidade, Complemento, Logradouro, Numero, Referencia
 * and Uf) from the object's current properties. ListarFiltro returns those columns plus
 * clienteEnderecoId, filtered by clienteId when it is positive.
 */
using DataBaseAccessLib;
using System;

namespace SYDALOR
{
    [Serializable]
    public class ClienteEnderecoEpharma
    {
        /// <summary>
        /// Neither insert writes this column; it only appears as a column of ListarFiltro's result.
        /// </summary>
        public int clienteEnderecoId { get; set; }
        /// <summary>
        /// Must hold the owning client's key before Incluir. ListarFiltro treats 0 or less as no
        /// filter at all.
        /// </summary>
        public int clienteId { get; set; }
        public string Bairro { get; set; }
        public string Cep { get; set; }
        public string Cidade { get; set; }
        public string Complemento { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Referencia { get; set; }
        public string Uf { get; set; }
        public int pedidoId { get; set; }

        public string Produto { get; set; }

        public string Ean { get; set; }

        public string Termolabil { get; set; }

        public int quantidade { get; set; }

        public SQLAutomator sa = null;

        private void CreateSA()
        {
            sa = new SQLAutomator(this, "ksClienteEnderecoEpharma", "clienteId", null);
        }

        /// <summary>
        /// _comm must already have an open connection, and the insert runs under whatever
        /// transaction the caller attached to it. Its previous text and parameters are discarded,
        /// so one command can insert several addresses.
        /// </summary>
        public void Incluir(System.Data.SqlClient.SqlCommand _comm)
        {
            try
            {
                _comm.CommandText = @"                               
                      INSERT INTO ksClienteEnderecoEpharma
                           (clienteId
                           ,Bairro
                           ,Cep
                           ,Cidade
                           ,Complemento
                           ,Logradouro
                           ,Numero
                           ,Referencia
                           ,Uf)
                     VALUES
                           (@clienteId
                           ,@Bairro
                           ,@Cep
                           ,@Cidade
                           ,@Complemento
                           ,@Logradouro
                           ,@Numero
                           ,@Referencia
                           ,@Uf)
                                    ";
                // Clearing matters when the command is reused; otherwise a second call would add
                // @clienteId again next to the old one and fail.
                _comm.Parameters.Clear();
                // Each value passes through Util.GetDataValue and then gets an explicit DbType, so
                // the SQL type is fixed here rather than inferred by AddWithValue.
                _comm.Parameters.AddWithValue("@clienteId", Util.GetDataValue(clienteId)).DbType = System.Data.DbType.Int32;
                _comm.Parameters.AddWithValue("@Bairro", Util.GetDataValue(Bairro)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Cep", Util.GetDataValue(Cep)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Cidade", Util.GetDataValue(Cidade)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Complemento", Util.GetDataValue(Complemento)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Logradouro", Util.GetDataValue(Logradouro)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Numero", Util.GetDataValue(Numero)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Referencia", Util.GetDataValue(Referencia)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Uf", Util.GetDataValue(Uf)).DbType = System.Data.DbType.String;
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
        public  int Incluir()
        {
            // Builds its own command on a fresh connection from "defaultConnection", binds the
            // nine address fields and runs one insert. Any error is rethrown to the caller.
            System.Data.SqlClient.SqlConnection sqlConnection = null;
            System.Data.SqlClient.SqlCommand _comm = null;
            #region try catch
            try
            {
                int retorno = 0;
                string txtSql = @"
                                                             
                       INSERT INTO ksClienteEnderecoEpharma
                           (clienteId
                           ,Bairro
                           ,Cep
                           ,Cidade
                           ,Complemento
                           ,Logradouro
                           ,Numero
                           ,Referencia
                           ,Uf)
                     VALUES
                           (@clienteId
                           ,@Bairro
                           ,@Cep
                           ,@Cidade
                           ,@Complemento
                           ,@Logradouro
                           ,@Numero
                           ,@Referencia
                           ,@Uf)";

                using (sqlConnection = new System.Data.SqlClient.SqlConnection())
                {
                    // If the "defaultConnection" entry is missing, the indexer returns null and
                    // this throws before the insert.
                    sqlConnection.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;
                    _comm = new System.Data.SqlClient.SqlCommand();
                    _comm.CommandType = System.Data.CommandType.Text;
                    _comm.CommandText = txtSql;
                    _comm.Connection = sqlConnection;
                
                _comm.Parameters.Clear();
                _comm.Parameters.AddWithValue("@clienteId", Util.GetDataValue(clienteId)).DbType = System.Data.DbType.Int32;
                _comm.Parameters.AddWithValue("@Bairro", Util.GetDataValue(Bairro)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Cep", Util.GetDataValue(Cep)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Cidade", Util.GetDataValue(Cidade)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Complemento", Util.GetDataValue(Complemento)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Logradouro", Util.GetDataValue(Logradouro)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Numero", Util.GetDataValue(Numero)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Referencia", Util.GetDataValue(Referencia)).DbType = System.Data.DbType.String;
                _comm.Parameters.AddWithValue("@Uf", Util.GetDataValue(Uf)).DbType = System.Data.DbType.String;
                // The connection opens only after all nine parameters are bound. The using block
                // disposes it on both success and failure.
                sqlConnection.Open();
                _comm.ExecuteNonQuery();
                }
                return retorno;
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
                // A positive clienteId adds a literal filter: 12 gives "WHERE 1=1 AND
                // clienteId=12". A value of 0 leaves WHERE 1=1 and returns every address. NOLOCK
                // lets the read see uncommitted rows instead of waiting on locks.
                string txtSql = string.Format(@"SELECT PJ.clienteEnderecoId, 
       PJ.clienteId, 
       PJ.Bairro, 
       PJ.Cep, 
       PJ.Cidade, 
       PJ.Complemento, 
       PJ.Logradouro, 
       PJ.Numero, 
       PJ.Referencia, 
       PJ.Uf
FROM ksClienteEnderecoEpharma PJ WITH(NOLOCK)  WHERE 1=1 {0} ", (clienteId > 0 ? "AND clienteId=" + clienteId.ToString() : string.Empty));
                System.Data.DataTable dtTemp = axD.getDataTable(txtSql, this);
                return dtTemp;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                // The DataBaseAccess connection is closed even when getDataTable throws.
                axD.close();
            }
        }
        #endregion
    }
}
