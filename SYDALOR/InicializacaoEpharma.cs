/*
 * Records rows of ksInicializacaoEpharma per establishment and reads back the most recent one. The
 * constructor builds the SQLAutomator for that table, keyed by iniciaId, so every instance has sa
 * set. Incluir writes one row from the object's properties. ListarFiltro returns only the newest
 * row by DataLogOn, and Deletar empties the table.
 */
using System;
using DataBaseAccessLib;

namespace SYDALOR
{
    [System.Serializable]
    public class InicializacaoEpharma
    {
        public int iniciaId { get; set; }
        public string Transacao { get; set; }
        public string CodigoProcessamento { get; set; }
        public string NSUPos { get; set; }
        public string CodigoRedePBMS { get; set; }
        public string VersaoLayout { get; set; }
        public string CodigoTerminal { get; set; }
        public string DataTransmissao { get; set; }
        public string CodigoFarmacia { get; set; }
        public string CodigoResposta { get; set; }
        public string EnderecoUploadFTP56 { get; set; }
        public string EnderecoUploadFTP57 { get; set; }
        /// <summary>
        /// ListarFiltro orders on this column, so the row with the latest DataLogOn is the one it
        /// returns.
        /// </summary>
        public DateTime DataLogOn { get; set; }
        public string xmlResposta { get; set; }


        /// <summary>
        /// Filter for ListarFiltro, where 0 or less means any establishment. Deletar ignores it.
        /// </summary>
        public int estabelecimentoId { get; set; }


        public SQLAutomator sa = null;

        /// <summary>
        /// Construtor
        /// </summary>
        public InicializacaoEpharma()
        {
            CreateSA();
        }

        private void CreateSA()
        {
            sa = new SQLAutomator(this, "ksInicializacaoEpharma", "iniciaId", null);
        }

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
                // There is no WHERE clause, so every establishment's rows are removed regardless
                // of estabelecimentoId.
                string txtSql = @"DELETE FROM ksInicializacaoEpharma";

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
        /// Incluir o objeto
        /// </summary>
        public bool Incluir()
        {
            DataBaseAccess axD = new DataBaseAccess();
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // The placeholders are not bound here. executeNonQuery gets this object as its
                // only other argument, so the values are drawn from its properties. iniciaId is
                // not in the column list.
                string txtSql = @"INSERT INTO ksInicializacaoEpharma
                               (Transacao
                               ,CodigoProcessamento
                               ,NSUPos
                               ,CodigoRedePBMS
                               ,VersaoLayout
                               ,CodigoTerminal
                               ,DataTransmissao
                               ,CodigoFarmacia
                               ,CodigoResposta
                               ,EnderecoUploadFTP56
                               ,EnderecoUploadFTP57
                               ,DataLogOn
                               ,xmlResposta
                                ,estabelecimentoId)
                         VALUES
                               (@Transacao
                               ,@CodigoProcessamento
                               ,@NSUPos
                               ,@CodigoRedePBMS
                               ,@VersaoLayout
                               ,@CodigoTerminal
                               ,@DataTransmissao
                               ,@CodigoFarmacia
                               ,@CodigoResposta
                               ,@EnderecoUploadFTP56
                               ,@EnderecoUploadFTP57
                               ,@DataLogOn
                               ,@xmlResposta
                               ,@estabelecimentoId)";

                // A false result becomes an exception with LastMessage, so the method either
                // returns true or throws.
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

        /// <summary>
        /// Consultar objeto com filtro
        /// </summary>
        public System.Data.DataTable ListarFiltro()
        {
            DataBaseAccess axD = new DataBaseAccess();
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                // Returns at most one row: the newest by DataLogOn for the given establishment, or
                // across all establishments when estabelecimentoId is 0 or less. For example, 3
                // gives "where 1=1 AND estabelecimentoId='3' order by DataLogOn desc".
                string txtSql = string.Format(@"SELECT top 1 *
                                            FROM ksInicializacaoEpharma WITH(NOLOCK)
                                              where 1=1 {0}   order by DataLogOn desc ", (estabelecimentoId > 0 ? "AND estabelecimentoId='" + estabelecimentoId.ToString() + "'" : string.Empty));
                System.Data.DataTable dtTemp = axD.getDataTable(txtSql, this);
                return dtTemp;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                // Closes the connection even if the query throws.
                axD.close();
            }
        }
    }

}
