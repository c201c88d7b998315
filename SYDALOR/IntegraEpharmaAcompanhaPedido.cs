/*
 * Holds an order's number, timestamp, beneficiary name and list of Ocorrencia records, and reads
 * and writes Ocorrencia rows in table ksOcorrenciasEpharma. Each Ocorrencia method opens its own
 * DataBaseAccess connection and runs one statement, and the list query filters on the instance's
 * Codigo, Descricao and Ordem. A failed open or execute is raised as an exception carrying the
 * library's LastMessage, and the connection is closed in finally whether the call succeeds or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SYDALOR
{
    [Serializable()]
    public class IntegraEpharmaAcompanhaPedido : IntegraEpharmaEntity 
    {
        public Int32 NumeroPedido { get; set; }

        public DateTime DataHoraPedido { get; set; }

        public String NomeBeneficiario { get; set; }

        /// <summary>
        /// Null until a caller assigns it, since no constructor here creates the list.
        /// </summary>
        public List<Ocorrencia> Ocorrencias { get; set; }
    }


    [Serializable()]
    public class Ocorrencia
    {
        /// <summary>
        /// Builds an SQLAutomator for this instance over ksOcorrenciasEpharma with key column
        /// Codigo and stores it in sa; until this runs, sa keeps its null initializer.
        /// </summary>
        private void CreateSA()
        {
            sa = new DataBaseAccessLib.SQLAutomator(this, "ksOcorrenciasEpharma", "Codigo");
        }
        public Int32 Codigo { get; set; }

        public String Descricao { get; set; }

        public Int32 Ordem { get; set; }

        public DataBaseAccessLib.SQLAutomator sa = null;

        /// <summary>
        /// Uses the instance as a filter: each field that is set adds one AND clause after WHERE
        /// 1=1, and WHERE 1=1 is what lets any combination, including none, be appended. With
        /// Codigo 0, Descricao empty and Ordem 0 every row comes back; with Codigo 3 and Descricao
        /// "atra" the text ends in AND Codigo=3 AND Descricao like '%atra%'.
        /// </summary>
        public DataTable ListarFiltro()
        {
            DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

            try
            {
                // A connection that fails to open becomes an exception here, so the query is never
                // built against a closed connection.
                if (!_DBA.open())
                    throw new Exception(_DBA.LastMessage);

                // Codigo and Ordem are Int32, so they add only digits and a sign, and zero or
                // negative values count as absent. Descricao is text, so single quotes are doubled
                // to keep a value such as O'X inside the LIKE literal.
                string _Query = string.Format(@"SELECT koe.Codigo, koe.Descricao, koe.Ordem from dbo.ksOcorrenciasEpharma koe  WITH (NOLOCK) " +
                                                "  WHERE 1=1 " +
                                                " {0} {1} {2}",
                                                Codigo > 0 ? "AND Codigo=" + Codigo.ToString() : string.Empty,
                                                !string.IsNullOrEmpty(Descricao) ? "AND " +
                                                " Descricao like '%" + Descricao.Replace("'", "''") + "%'" : string.Empty,
                                                    Ordem > 0 ? "AND Ordem=" + Ordem.ToString() : string.Empty);

                DataTable _Ret = _DBA.getDataTable(_Query, this);
                return _Ret;
            }
            catch (Exception ex)
            {
                // Passes the failure on to the caller; the finally below still closes the
                // connection as it propagates.
                throw ex;
            }
            finally
            {
                _DBA.close();
            }
        }

        public Boolean Incluir()
        {
            DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

            try
            {
                if (!_DBA.open())
                    throw new Exception(_DBA.LastMessage);

                string _Query = @"
                            INSERT INTO  ksOcorrenciasEpharma
                                       (Codigo
                                       ,Descricao
                                       ,Ordem)
                                 VALUES
                                       (@Codigo
                                       ,@Descricao
                                       ,@Ordem)
                              ";

                if (!_DBA.executeNonQuery(_Query, this))
                    throw new Exception(_DBA.LastMessage);

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _DBA.close();
            }
        }
        /// <summary>
        /// Returns true when executeNonQuery reports success and otherwise throws with LastMessage;
        /// the connection is closed either way.
        /// </summary>
        public Boolean Deletar()
        {
            DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

            try
            {
                if (!_DBA.open())
                    throw new Exception(_DBA.LastMessage);

                string _Query = @"delete from ksOcorrenciasEpharma";

                if (!_DBA.executeNonQuery(_Query, this))
                    throw new Exception(_DBA.LastMessage);

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _DBA.close();
            }
        }
    }
}
