/*
 * Keeps rows of ksConvenioEpharma, each keyed by CodigoConvenio and grouped by estabelecimentoId.
 * ListarFiltro and Deletar build the same estabelecimentoId filter. A positive value limits both
 * to one establishment, while 0 or less makes them act on the whole table. Incluir inserts a
 * single row whose values come from the object itself. InsertBulkCopy writes a whole DataTable
 * inside one transaction.
 */
using System;
using DataBaseAccessLib;

namespace SYDALOR
{
   [System.Serializable]
    
    public class ConvenioEpharma
    {
         
        public SQLAutomator sa = null;

        public int CodigoConvenio { get; set; }
        public string NomeConvenio { get; set; }
        public int TipoReceita { get; set; }
        public int TipoConvenio { get; set; }
        public int TipoTabelaPreco { get; set; }
        /// <summary>
        /// Filter shared by ListarFiltro and Deletar; 0 or less means every establishment.
        /// </summary>
        public int estabelecimentoId { get; set; }


        private void CreateSA()
        {
            sa = new SQLAutomator(this, "ksConvenioEpharma", "CodigoConvenio", null);
        }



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
                // The id is wrapped in quotes, so 5 gives "AND estabelecimentoId='5'". With 0 or
                // less the filter is dropped and every establishment's rows are returned.
                string txtSql = string.Format(@"SELECT kce.CodigoConvenio, 
                                                       kce.NomeConvenio, 
                                                       kce.TipoReceita, 
                                                       kce.TipoConvenio, 
                                                       kce.TipoTabelaPreco, 
                                                       kce.estabelecimentoId
                                                FROM dbo.ksConvenioEpharma kce WITH(NOLOCK) 
                                              where 1=1  {0} ", (estabelecimentoId > 0 ? "AND estabelecimentoId='" + estabelecimentoId.ToString() + "'" : string.Empty));
                System.Data.DataTable dtTemp = axD.getDataTable(txtSql, this);
                return dtTemp;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                axD.close();
            }
        }
        #endregion

        /// <summary>
        /// Incluir o objeto
        /// </summary>
        public bool Incluir()
        {
            DataBaseAccess axD = new DataBaseAccess();
            #region try catch
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // The @ placeholders are not bound in this method. The only other argument
                // executeNonQuery receives is this object, so their values have to come from its
                // properties.
                string txtSql = @"INSERT INTO ksConvenioEpharma
                                   (CodigoConvenio
                                   ,NomeConvenio
                                   ,TipoReceita
                                   ,TipoConvenio
                                   ,TipoTabelaPreco
                                   ,estabelecimentoId)
                             VALUES
                                   (@CodigoConvenio
                                   ,@NomeConvenio
                                   ,@TipoReceita
                                   ,@TipoConvenio
                                   ,@TipoTabelaPreco
                                   ,@estabelecimentoId)";

                // A false result becomes an exception carrying LastMessage, so the caller sees
                // either true or an exception, never false.
                if (!axD.executeNonQuery(txtSql, this))
                    throw new Exception(axD.LastMessage);
                else
                    return true;
            }
            catch (Exception erro)
            {
                throw erro;
            }
            finally
            {
                axD.close();
            }
        }
        #endregion

        /// <summary>
        /// Deletar o objeto
        /// </summary>
        public bool Deletar()
        {
            DataBaseAccess axD = new DataBaseAccess();
            #region try catch
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // With estabelecimentoId 0 or less the statement becomes "delete FROM
                // ksConvenioEpharma where 1=1" and empties the table. Set it first to remove only
                // one establishment's rows.
                string txtSql = string.Format(@"delete  FROM ksConvenioEpharma
                                              where 1=1 {0} ", (estabelecimentoId > 0 ? "AND estabelecimentoId='" + estabelecimentoId.ToString() + "'" : string.Empty));
                if (!axD.executeNonQuery(txtSql, this))
                    throw new Exception(axD.LastMessage);
                else
                    return true;
            }
            catch (Exception erro)
            {
                throw erro;
            }
            finally
            {
                axD.close();
            }
        }
        #endregion


        /// <summary>
        /// Copies every row of dt into the table named by Tabela in one transaction, so either all
        /// rows land or none do. With no column mappings set, SqlBulkCopy matches dt's columns to
        /// the table by position.
        /// </summary>
        public bool InsertBulkCopy(System.Data.DataTable dt, string Tabela)
        {
            System.Data.SqlClient.SqlConnection sqlConnection = null;
            System.Data.SqlClient.SqlTransaction trans = null;

            try
            {

                Util.SetStringToUpper(this);
                using (sqlConnection = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString))
                {
                    sqlConnection.Open();
                    trans = sqlConnection.BeginTransaction();
                    // KeepIdentity writes the identity values that dt carries instead of letting
                    // the server generate new ones.
                    System.Data.SqlClient.SqlBulkCopy bulkCopy = new System.Data.SqlClient.SqlBulkCopy(sqlConnection, System.Data.SqlClient.SqlBulkCopyOptions.KeepIdentity, trans);
                    bulkCopy.DestinationTableName = Tabela;
                    bulkCopy.WriteToServer(dt);
                    trans.Commit();
                }

                return true;
            }
            catch (Exception erro)
            {
                // After a successful Commit the transaction's Connection is null, so this rolls
                // back only when the failure came before the commit.
                if (trans != null && trans.Connection != null)
                    trans.Rollback();
                // The original error is kept as InnerException; the outer message is empty.
                throw new Exception("",erro);
            }
            finally
            {
                if (sqlConnection != null)
                    sqlConnection.Close();
            }
        }

        

    }

    }
