/*
 * Reads and writes order records in the ksPedidoEpharma table and the linked ksPedido, invoice,
 * client and establishment tables through one object whose public properties act as insert values,
 * query filters and update parameters. Callers set the properties first and then call an insert, a
 * listing or an update. The list methods read filters such as NomeCliente, CodigoCliente,
 * pedidoStatus, dtInicio and dtFim, while each @name in the update queries matches a property name
 * and the instance is passed along with the SQL text. Each DataBaseAccess method opens its own
 * connection, throws an Exception carrying LastMessage when open or executeNonQuery returns false,
 * and closes the connection in finally. Comma-separated order lists pass through ListaNumeros
 * before they are placed inside IN clauses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Globalization;
using DataBaseAccessLib;

namespace SYDALOR
{
    /// <summary>
    /// Holds one order's values; the same instance is filled before an insert, read as the filter
    /// set by the list queries, and handed whole to DataBaseAccess with every query it runs.
    /// </summary>
    [Serializable]
    public class PedidoData
    {
        /// <summary>
        /// Marked NonSerialized, so serializing an instance keeps the order fields but not this
        /// helper; CreateSA is the only code here that assigns it.
        /// </summary>
        [NonSerialized]
        public SQLAutomator sa = null;
        /// <summary>
        /// Identity key of the ksPedidoEpharma row, stored by Incluir(SqlCommand) from
        /// SCOPE_IDENTITY. The ksPedidoEpharma updates match it as that key, but the ksPedido
        /// updates match the same property against ksPedido.pedidoId, so callers load the right id
        /// before each call.
        /// </summary>
        public int pedidoId { get; set; }
        /// <summary>
        /// ValidaPedidoCadastrado compares it with the NumeroPedido column only when it is greater
        /// than zero; the list methods take their order number from a string argument instead.
        /// </summary>
        public int NumeroPedido { get; set; }
        /// <summary>
        /// ListarEstabelecimentoCNPJ and ListarEstabelecimentos compare it by plain equality after
        /// doubling quotes; when null or empty, those queries return every establishment row.
        /// </summary>
        public string Cnpj { get; set; }
        public string NotaFiscal { get; set; }
        public string ComprovanteEntrega { get; set; }
        /// <summary>
        /// Inserted into the CodigoCliente column, but both list methods compare it with
        /// CLI.CodigoCartao instead; zero turns that filter off.
        /// </summary>
        public int CodigoCliente { get; set; }
        /// <summary>
        /// ListarFiltro uses it as a substring match on CLI.Nome rather than on the NomeCliente
        /// column of the order.
        /// </summary>
        public string NomeCliente { get; set; }
        public DateTime DataHoraPedido { get; set; }
        public string medicoTipo { get; set; }
        public string medicoNome { get; set; }
        public int medicoCodigo { get; set; }
        public string medicoUf { get; set; }
        /// <summary>
        /// Written with its date by AtualizaStatusCanhoto; the pending list of
        /// RetonaPedidosFaturadosDeliverySemComprovante keeps only orders where this column is 0 or
        /// NULL.
        /// </summary>
        public Boolean pedidoEpharmaDeliveryAguadComp { get; set; }
        public DateTime pedidoEpharmaDeliveryAguadCompData { get; set; }
        public Boolean pedidoAprovado { get; set; }
        public string usuarioAprovacao { get; set; }
        public DateTime DataAprovacao { get; set; }
        /// <summary>
        /// Key of the ksPedido row tied to this order: the joins match
        /// ksPedidoEpharma.pedidoIdGerado to ksPedido.pedidoId, and FinalizarPedido and
        /// FaturarPedido require it to match together with pedidoId.
        /// </summary>
        public int pedidoIdGerado { get; set; }
        public Boolean pedidoEPharmaFinalizado { get; set; }
        public DateTime pedidoEPharmaFinalizaData { get; set; }
        public Boolean pedidoFaturado { get; set; }
        public DateTime pedidoFaturadoData { get; set; }
        /// <summary>
        /// Stored as text; ListarFiltro compares it exactly when non-empty, and ListaPedidoStatus
        /// turns the stored values into display labels.
        /// </summary>
        public string pedidoStatus { get; set; }
        public Boolean pedidoEPharmaCancelado { get; set; }
        public DateTime pedidoEPharmaCanceladoData { get; set; }
        public Boolean pedidoFinalizado { get; set; }
        public DateTime pedidoFinalizadoData { get; set; }
        public Boolean pedidoCancelado { get; set; }
        public DateTime pedidoCanceladoData { get; set; }
        /// <summary>
        /// Written by MarcaVendaPedidoNovoDiaErro and reset to NULL by
        /// DesmarcaVendaPedidoNovoDiaErro. RetonaPedidosEnviar selects orders where it is 1, while
        /// RetonaPedidosFaturados, the Cupom query and the pending proof list require NULL.
        /// </summary>
        public Boolean IntegracaoEPharmaErroVenda { get; set; }

        /// <summary>
        /// Start of the optional date filter of both list methods; left at the DateTime default,
        /// whose year is 1, it removes the date condition entirely.
        /// </summary>
        public DateTime dtInicio { get; set; }
        /// <summary>
        /// End day of that filter; only its date part is kept and the time is forced to 23:59:59.
        /// </summary>
        public DateTime dtFim { get; set; }
       

        /// <summary>
        /// Each member carries an explicit integer from 0 to 18 with no gaps, so every value in
        /// that range maps to exactly one member.
        /// </summary>
        public enum PedidoSituacao
        {
            Implantacao = 0
            ,
            Pendente = 1
            ,
            Aprovado = 2
            ,
            Reprovado = 3
            ,
            Faturado = 4
            ,
            Cancelado = 5
            ,
            AnaliseCredito = 6
            ,
            Revisar = 7
            ,
            Integrado = 8
            ,
            BackOffice = 9
            ,
            Supervisor = 10
            ,
            Reserva = 11
            ,
            NaoIntegrado = 12
            ,
            Financeiro = 13
            ,
            ErroIntegracao = 14
            ,
            Orcamento = 15
            ,
            AguardandoAprovacao = 16
            ,
            NaoAprovado = 17,
            PendenteMLA = 18

        };

        /// <summary>
        /// Passes this instance, the table name ksPedidoEpharma and the key column pedidoId to the
        /// SQLAutomator constructor, with the two trailing arguments null.
        /// </summary>
        private void CreateSA()
        {
            sa = new SQLAutomator(this, "ksPedidoEpharma", "pedidoId", null, null);
        }

        /// <summary>
        /// Normalises a comma-separated list of integers for an IN clause: it splits on commas,
        /// drops empty entries, trims each one, parses it as a long with the invariant culture,
        /// writes it back and joins with commas. For example " 12, 0034,,5" gives "12,34,5". A
        /// non-numeric entry throws FormatException and one beyond the long range throws
        /// OverflowException, so the result holds only digits, minus signs and commas. Empty input
        /// returns an empty string.
        /// </summary>
        private static string ListaNumeros(string valores)
        {
            List<string> numeros = new List<string>();
            foreach (string item in valores.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Writing the parsed number back drops leading zeros and a plus sign, so "+007"
                // becomes "7".
                numeros.Add(long.Parse(item.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", numeros);
        }

        //METODOS

     

        public void Incluir(SqlCommand _comm)
        {
            try
            {

                // Runs on the caller's command, so the caller owns the open connection and any
                // transaction. The trailing SELECT returns the identity created in this scope,
                // which ExecuteScalar reads below. Unlike the parameterless overload, this insert
                // leaves pedidoStatus out.
                _comm.CommandText = @"                               
                        INSERT INTO ksPedidoEpharma
                           (NumeroPedido
                           ,Cnpj
                           ,NotaFiscal
                           ,ComprovanteEntrega
                           ,CodigoCliente
                           ,NomeCliente
                           ,DataHoraPedido
                           ,medicoTipo
                           ,medicoNome
                           ,medicoCodigo
                           ,medicoUf)
                     VALUES
                           (@NumeroPedido
                           ,@Cnpj
                           ,@NotaFiscal
                           ,@ComprovanteEntrega
                           ,@CodigoCliente
                           ,@NomeCliente
                           ,@DataHoraPedido
                           ,@medicoTipo
                           ,@medicoNome
                           ,@medicoCodigo
                           ,@medicoUf)
                        SELECT CAST(SCOPE_IDENTITY() AS INT)	
                                    ";

                // Clearing first lets one command run several inserts in a row without duplicate
                // parameter names.
                _comm.Parameters.Clear();

                // Each value goes through Util.GetDataValue and then gets an explicit DbType, so
                // the SQL type does not depend on what AddWithValue infers from the returned
                // object.
                _comm.Parameters.AddWithValue("@NumeroPedido", Util.GetDataValue(NumeroPedido)).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@Cnpj", Util.GetDataValue(Cnpj)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@NotaFiscal", Util.GetDataValue(NotaFiscal)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@ComprovanteEntrega", Util.GetDataValue(ComprovanteEntrega)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@CodigoCliente", Util.GetDataValue(CodigoCliente)).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@NomeCliente", Util.GetDataValue(NomeCliente)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@DataHoraPedido", Util.GetDataValue(DataHoraPedido)).DbType = DbType.DateTime;
                _comm.Parameters.AddWithValue("@medicoTipo", Util.GetDataValue(medicoTipo)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoNome", Util.GetDataValue(medicoNome)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoCodigo", Util.GetDataValue(medicoCodigo)).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@medicoUf", Util.GetDataValue(medicoUf)).DbType = DbType.String;

                // The new key is stored on the instance, so later ksPedidoEpharma updates on this
                // object address the row just inserted.
                pedidoId = int.Parse(_comm.ExecuteScalar().ToString());

            }
            catch (Exception ex)
            {
                // Rethrows to the caller; nothing is rolled back here, so the caller's transaction
                // decides what is undone.
                throw ex;
            }
        }

        

        /// <summary>
        /// Same insert as the overload above plus pedidoStatus, on a connection that this method
        /// opens and disposes itself.
        /// </summary>
        public int Incluir()
        {
            SqlConnection _conn = null;
            SqlCommand _comm = null;
            // This local shadows the pedidoId property, so this overload returns the new key
            // without storing it on the instance.
            int pedidoId = 0;
            try
            {
                string Query = @"
                                                             
                        INSERT INTO ksPedidoEpharma
                           (NumeroPedido
                           ,Cnpj
                           ,NotaFiscal
                           ,ComprovanteEntrega
                           ,CodigoCliente
                           ,NomeCliente
                           ,DataHoraPedido
                           ,medicoTipo
                           ,medicoNome
                           ,medicoCodigo
                           ,medicoUf
                           ,pedidoStatus)
                     VALUES
                           (@NumeroPedido
                           ,@Cnpj
                           ,@NotaFiscal
                           ,@ComprovanteEntrega
                           ,@CodigoCliente
                           ,@NomeCliente
                           ,@DataHoraPedido
                           ,@medicoTipo
                           ,@medicoNome
                           ,@medicoCodigo
                           ,@medicoUf
                           ,@pedidoStatus)
                        SELECT CAST(SCOPE_IDENTITY() AS INT)";



                using (_conn = new System.Data.SqlClient.SqlConnection())
                {
                    // Reads the defaultConnection entry from the application configuration; when
                    // the entry is missing, the indexer returns null and reading ConnectionString
                    // throws NullReferenceException.
                    _conn.ConnectionString = ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;

                    // The command is bound to the connection here, but the connection stays closed
                    // until every parameter is in place.
                    _comm = new System.Data.SqlClient.SqlCommand { CommandType = CommandType.Text, CommandText = Query, Connection = _conn }; ;



                    _comm.Parameters.Clear();

                    _comm.Parameters.AddWithValue("@NumeroPedido", Util.GetDataValue(NumeroPedido)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@Cnpj", Util.GetDataValue(Cnpj)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@NotaFiscal", Util.GetDataValue(NotaFiscal)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@ComprovanteEntrega", Util.GetDataValue(ComprovanteEntrega)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@CodigoCliente", Util.GetDataValue(CodigoCliente)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@NomeCliente", Util.GetDataValue(NomeCliente)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@DataHoraPedido", Util.GetDataValue(DataHoraPedido)).DbType = DbType.DateTime;
                    _comm.Parameters.AddWithValue("@medicoTipo", Util.GetDataValue(medicoTipo)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoNome", Util.GetDataValue(medicoNome)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoCodigo", Util.GetDataValue(medicoCodigo)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@medicoUf", Util.GetDataValue(medicoUf)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@pedidoStatus", Util.GetDataValue(pedidoStatus)).DbType = DbType.String;


                    // The identity from the SELECT comes back as the scalar result and is parsed
                    // from its text form into an int.
                    _conn.Open();
                    pedidoId = int.Parse(_comm.ExecuteScalar().ToString());
                }

                return pedidoId;

            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                // Close runs after the using block has already disposed the connection; calling
                // Close on a closed SqlConnection has no further effect.
                _conn.Close();
            }
        }
        /// <summary>
        /// Returns the export columns of orders with no approval decision yet (pedidoAprovado IS
        /// NULL), joined with their ksClienteEpharma row. Filters come from the cnpj and uf
        /// arguments, the pedidoId argument read as an order number, and the CodigoCliente,
        /// dtInicio and dtFim properties; an empty argument or a zero property leaves its condition
        /// out.
        /// </summary>
        public DataTable ListarFiltroExportar(string pedidoId, string cnpj, string uf)
        {

            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                // A false result from open becomes an Exception carrying LastMessage; the finally
                // block still calls close on this path.
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }
                // A non-empty pedidoId is parsed with int.Parse, so text such as "12a" throws
                // FormatException; zero or a negative number drops the order-number filter.
                int numeroPedido = (!string.IsNullOrEmpty(pedidoId)) ? int.Parse(pedidoId) : 0;

                // Both bounds are widened to whole days: a start at 14:30 becomes 00:00:00 of that
                // day and the end becomes 23:59:59 of the end day.
                DateTime DtIni = new DateTime(dtInicio.Year, dtInicio.Month, dtInicio.Day, 0, 0, 0);
                DateTime DtFim = new DateTime(dtFim.Year, dtFim.Month, dtFim.Day, 23, 59, 59);

                // WHERE 1=1 lets every optional condition begin with AND, and each placeholder is
                // an empty string when its filter is off. Quotes in cnpj and uf are doubled so
                // they stay inside the SQL literal; cnpj is a substring match and uf an exact one.
                // The date condition depends only on dtInicio's year: when it is not 1, both
                // bounds are written as yyyy-MM-dd HH:mm:ss text, even if dtFim was never set.
                string Query = string.Format(@"SELECT 
                                                PED.pedidoId,
                                                PED.NumeroPedido,
                                                PED.Cnpj,
                                                CLI.Nome,
                                                CLI.NomeCartao as Convênio,
                                                PED.DataHoraPedido,
                                                CLI.Email FROM 
                                                ksPedidoEpharma PED
                                                INNER JOIN ksClienteEpharma CLI 
                                                ON(CLI.pedidoId = PED.pedidoId)                
                                                WHERE 1=1 AND PED.pedidoAprovado IS NULL   {0}  {1} {2} {3} {4}"
                                                , (!string.IsNullOrEmpty(cnpj)) ? "AND cnpj like '%" + cnpj.Replace("'", "''") + "%'" : string.Empty
                                                , (numeroPedido > 0) ? " AND NumeroPedido = " + numeroPedido.ToString() : string.Empty
                                                , (!string.IsNullOrEmpty(uf)) ? "AND medicoUf ='" + uf.Replace("'", "''") + "'" : string.Empty
                                                , (!this.CodigoCliente.Equals(0)) ? "and CLI.CodigoCartao = " + this.CodigoCliente.ToString() : string.Empty
                                                , (!DtIni.Year.Equals(1)) ? "and DataHoraPedido between " + " '" + DtIni.ToString("yyyy-MM-dd HH:mm:ss") + "'" + " AND " + " '" + DtFim.ToString("yyyy-MM-dd HH:mm:ss") + "'" : string.Empty
                                                );

                // The finished SQL goes to getDataTable together with this instance.
                DataTable dt = dba.getDataTable(Query, this);


                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // close runs on success and on every failure, including the case where open
                // returned false.
                dba.close();
            }

        }

        /// <summary>
        /// Main search over undecided orders (pedidoAprovado IS NULL), newest pedidoId first.
        /// Besides the filters of ListarFiltroExportar, it also reads the NomeCliente and
        /// pedidoStatus properties. It adds the ERP client id through a LEFT JOIN on CPF, which
        /// leaves clienteIdERP NULL when no kscliente row matches and repeats an order once for
        /// each kscliente row that shares the CPF.
        /// </summary>
        public DataTable ListarFiltro(string pedidoId, string cnpj, string uf)
        {

            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }
                // Same parsing as the export query: non-numeric text throws FormatException, and
                // zero or less disables the order-number condition.
                int numeroPedido = (!string.IsNullOrEmpty(pedidoId)) ? int.Parse(pedidoId) : 0;

                DateTime DtIni = new DateTime(dtInicio.Year, dtInicio.Month, dtInicio.Day, 0, 0, 0);
                DateTime DtFim = new DateTime(dtFim.Year, dtFim.Month, dtFim.Day, 23, 59, 59);

                // Placeholders {0} to {6} map in order to client name, order number, uf, card
                // code, status, date range and cnpj; unlike the export query, the date condition
                // is wrapped in parentheses. The yyy format pads the year to at least three
                // digits, so four-digit years print the same as with yyyy.
                string Query = string.Format(@"SELECT PED.*, 
                                                   CLI.clienteId, 
                                                   CLI.Cartao, 
                                                   CLI.CodigoCartao, 
                                                   CLI.Cpf, 
                                                   CLI.Matricula, 
                                                   CLI.Nome, 
                                                   CLI.NomeCartao, 
                                                   CLI.Email, 
                                                   c.clienteIdERP
                                            FROM ksPedidoEpharma PED
                                                 INNER JOIN ksClienteEpharma CLI ON(CLI.pedidoId = PED.pedidoId)
                                                 LEFT JOIN kscliente c ON c.clienteCPF = cli.Cpf             
                                            WHERE 1=1 AND PED.pedidoAprovado IS NULL  {0}  {1} {2} {3} {4} {5} {6}
                                            ORDER BY ped.pedidoId DESC
                                            "
                                                , (!string.IsNullOrEmpty(NomeCliente)) ? "AND CLI.Nome like '%" + NomeCliente.Replace("'", "''") + "%'" : string.Empty
                                                , (numeroPedido > 0) ? " AND NumeroPedido = " + numeroPedido.ToString() : string.Empty
                                                , (!string.IsNullOrEmpty(uf)) ? " AND medicoUf ='" + uf.Replace("'", "''") + "'" : string.Empty
                                                ,
                                                (!this.CodigoCliente.Equals(0)) ? " and CLI.CodigoCartao = " + this.CodigoCliente.ToString() : string.Empty
                                                , (!string.IsNullOrEmpty(pedidoStatus)) ? " and PED.pedidoStatus = '" + pedidoStatus.Replace("'", "''") + "'" : string.Empty
                                                , (!DtIni.Year.Equals(1)) ? " and (DataHoraPedido between " + " '" + DtIni.ToString("yyy-MM-dd HH:mm:ss") + "'" + " AND " + " '" + DtFim.ToString("yyy-MM-dd HH:mm:ss") + "')" : string.Empty
                                                , (!string.IsNullOrEmpty(cnpj)) ? " AND PED.Cnpj like '%" + cnpj.Replace("'", "''") + "%'" : string.Empty
                                                );

                // Rows come back in the ORDER BY of the query, highest pedidoId first.
                DataTable dt = dba.getDataTable(Query, this);


                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }

        public bool ReprovadoPedido()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE ksPedidoEpharma
                               SET 
                                pedidoAprovado =@pedidoAprovado
                                ,usuarioAprovacao =@usuarioAprovacao
                                ,DataAprovacao =@DataAprovacao
                                 ,pedidoStatus=@pedidoStatus 
                              WHERE  pedidoId =@pedidoId";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }
        /// <summary>
        /// Same update as ReprovadoPedido plus pedidoIdGerado, so the decision and the ksPedido key
        /// of the order are written in one statement.
        /// </summary>
        public bool AlterarPedidoAprovacao()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE ksPedidoEpharma
                               SET 
                                   pedidoAprovado =@pedidoAprovado
                                  ,usuarioAprovacao =@usuarioAprovacao
                                  ,DataAprovacao =@DataAprovacao
                                  ,pedidoIdGerado=@pedidoIdGerado
                                  ,pedidoStatus =@pedidoStatus
                              WHERE  pedidoId =@pedidoId";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }

        /// <summary>
        /// Sets pedidoFinalizado and its date on ksPedidoEpharma, only where both pedidoId and
        /// pedidoIdGerado equal the properties; a pair that does not match changes no row.
        /// </summary>
        public bool FinalizarPedido()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedidoEpharma
                                   SET 
                                      pedidoFinalizado =@pedidoFinalizado
                                      ,pedidoFinalizadoData=@pedidoFinalizadoData
                                 WHERE pedidoId=@pedidoId and pedidoIdGerado=@pedidoIdGerado";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }
        /// <summary>
        /// Writes the invoiced flag and date to ksPedido rather than ksPedidoEpharma, matching both
        /// pedidoId and pedidoIdGerado, so pedidoId has to hold the ksPedido key for this call.
        /// </summary>
        public bool FaturarPedido()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedido
                                   SET 
                                      pedidoFaturado =@pedidoFaturado,
                                      pedidoFaturadoData =@pedidoFaturadoData
                                WHERE pedidoId=@pedidoId and pedidoIdGerado=@pedidoIdGerado";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }
        /// <summary>
        /// Stores pedidoEPharmaFinalizado and its date on the ksPedido row with this pedidoId. Once
        /// the column holds any value, the order drops out of RetonaPedidosFaturados,
        /// RetonaPedidosEnviar and the delivery queries that require pedidoEPharmaFinalizado IS
        /// NULL.
        /// </summary>
        public bool FinalizarPedidoNovoDia()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedido
                                   SET 
                                      pedidoEPharmaFinalizado =@pedidoEPharmaFinalizado
                                      ,pedidoEPharmaFinalizaData=@pedidoEPharmaFinalizaData
                                 WHERE pedidoId=@pedidoId";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }
        /// <summary>
        /// Writes IntegracaoEPharmaErroVenda to the ksPedido row with this pedidoId, making a
        /// second attempt after a three-second pause when the first one throws or returns false.
        /// </summary>
        public bool MarcaVendaPedidoNovoDiaErro()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedido
                                   SET 
                                      IntegracaoEPharmaErroVenda =@IntegracaoEPharmaErroVenda
                                     
                                 WHERE pedidoId=@pedidoId";

                // The retry reuses the same open dba. A second failure escapes this inner handler,
                // is rethrown by the outer catch, and close still runs in finally.
                try
                {
                    if (!dba.executeNonQuery(Query, this))
                    {
                        throw new Exception(dba.LastMessage);
                    }
                }
                catch (Exception)
                {
                    // Blocks the calling thread for 3000 milliseconds before the single retry.
                    System.Threading.Thread.Sleep(3000);
                    if (!dba.executeNonQuery(Query, this))
                    {
                        throw new Exception(dba.LastMessage);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }

        public bool DesmarcaVendaPedidoNovoDiaErro()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // With pedidoEPharmaFinalizado = 1, the order leaves RetonaPedidosEnviar and the
                // delivery queries that require IS NULL. With pedidoEpharmaDeliveryAguadComp = 1,
                // it also stays out of the pending list of
                // RetonaPedidosFaturadosDeliverySemComprovante.
                string Query = @"UPDATE  ksPedido
                                   SET 
                                      IntegracaoEPharmaErroVenda =NULL,
                                      pedidoEPharmaFinalizado = 1,
                                      pedidoEpharmaDeliveryAguadComp = 1
                                     
                                 WHERE pedidoId=@pedidoId";

                // Same single retry after 3000 ms as in MarcaVendaPedidoNovoDiaErro; a second
                // failure propagates to the caller.
                try
                {
                    if (!dba.executeNonQuery(Query, this))
                    {
                        throw new Exception(dba.LastMessage);
                    }
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(3000);
                    if (!dba.executeNonQuery(Query, this))
                    {
                        throw new Exception(dba.LastMessage);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }

        /// <summary>
        /// Stores pedidoCancelado and its date on the ksPedido row with this pedidoId;
        /// RetonaPedidosCancelados filters on pedidoSituacao and pedidoEPharmaCancelado, not on
        /// this column.
        /// </summary>
        public bool CancelarPedidoFuncional()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedido
                                   SET 
                                      pedidoCancelado =@pedidoCancelado,
                                      pedidoCanceladoData =@pedidoCanceladoData
                                WHERE pedidoId=@pedidoId ";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }

        /// <summary>
        /// Looks up ksPedidoEpharma rows by NumeroPedido and CodigoCliente, each applied only when
        /// greater than zero. With both at zero, every row of the table comes back, and an empty
        /// result means no match. NOLOCK reads without waiting on other transactions' locks, so
        /// uncommitted rows can appear.
        /// </summary>
        public DataTable ValidaPedidoCadastrado()
        {

            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }
 

                // The column list ends at pedidoStatus, so the finish, cancel, delivery-proof and
                // sale-error columns on ksPedido are not part of this lookup.
                string Query = string.Format(@"SELECT PJ.pedidoId, 
       PJ.NumeroPedido, 
       PJ.Cnpj, 
       PJ.NotaFiscal, 
       PJ.ComprovanteEntrega, 
       PJ.CodigoCliente, 
       PJ.NomeCliente, 
       PJ.DataHoraPedido, 
       PJ.medicoTipo, 
       PJ.medicoNome, 
       PJ.medicoCodigo, 
       PJ.medicoUf, 
       PJ.pedidoAprovado, 
       PJ.usuarioAprovacao, 
       PJ.DataAprovacao, 
       PJ.pedidoIdGerado, 
       PJ.pedidoFinalizado, 
       PJ.pedidoFinalizadoData, 
       PJ.pedidoFaturado, 
       PJ.pedidoFaturadoData, 
       PJ.pedidoStatus
FROM ksPedidoEpharma PJ WITH(NOLOCK)  WHERE 1=1  {0} {1} "
                                            , (NumeroPedido > 0) ? "AND PJ.NumeroPedido=" + NumeroPedido.ToString() : string.Empty
                                            , (CodigoCliente > 0) ? "AND PJ.CodigoCliente =" + CodigoCliente.ToString() : string.Empty);


                DataTable dt = dba.getDataTable(Query, this);



                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Reads rows from KsEstabelecimentoCNPJ, limited to those whose CNPJ equals the Cnpj
        /// property character for character when it is non-empty.
        /// </summary>
        public DataTable ListarEstabelecimentoCNPJ()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }


                string Query = string.Format(@"SELECT EST.estabelecimentoId, 
                                                       EST.CNPJ, 
                                                       EST.PharmalinkAutentica, 
                                                       EST.FidelizeAutentica, 
                                                       EST.AutenticaPayGo, 
                                                       EST.UsuarioPayGo, 
                                                       EST.SenhaPayGo, 
                                                       EST.AutenticaPayGoBalcao
                                                FROM KsEstabelecimentoCNPJ EST WITH(NOLOCK)   WHERE 1=1  {0}"
                                                , (!string.IsNullOrEmpty(Cnpj)) ? "AND EST.CNPJ='" + Cnpj.Replace("'", "''") + "'" : string.Empty);


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Despite the parameter name, the comma-separated values are matched against
        /// ksPedido.pedidoId after ListaNumeros normalises them. Orders without a matching invoice
        /// are dropped by the INNER JOIN.
        /// </summary>
        public DataTable RetonaPedidosFaturadosExec(string numeroPedido)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // The invoice number and establishment come from two separate TOP 1 subqueries
                // with no ORDER BY, so when items differ, each takes whichever item row the server
                // returns first, and the two values can come from different items.
                string Query = @"SELECT   PED.*,
                                		NF.cod_estabel, 
                                        NF.serie, 
                                        NF.nr_nota_fis
                                FROM    ksPedido AS PED WITH (NOLOCK) 						  
                                INNER JOIN dbo.ksNotaFiscal NF WITH(NOLOCK) ON (NF.nr_nota_fis = 
                                		(SELECT
                                			TOP 1
                                			notaFiscalNumero
                                			FROM   KsPedidoItem PdItm  WITH (NOLOCK)
                                			WHERE  PdItm.pedidoId			  = PED.pedidoId) AND NF.cod_estabel = (SELECT
                                                TOP 1
                                                estabelecimentoIdNF
                                                FROM   KsPedidoItem PdItm  WITH (NOLOCK)
                                                WHERE  PdItm.pedidoId = PED.pedidoId)) 
                                			where ped.pedidoId in (" + ListaNumeros(numeroPedido) + ")";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Lists invoiced ksPedido orders with pedidoIntegraEpharma = 1 that are neither finished
        /// nor marked with a sale error, placed on or after a fixed cutoff written into the query.
        /// </summary>
        public DataTable RetonaPedidosFaturados()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // The invoice is found through nr_pedcli = pedidoNumeroIntegracao, with NULL and
                // empty values excluded, so an order with several invoice rows appears once per
                // invoice.
                string Query = @"SELECT   PED.*,
		                            NF.cod_estabel, 
                                    NF.serie, 
                                    NF.nr_nota_fis
                            FROM    ksPedido AS PED WITH (nolock) 																								  
                           INNER JOIN dbo.ksNotaFiscal NF (nolock) ON  (NF.nr_pedcli = PED.pedidoNumeroIntegracao AND NF.nr_pedcli IS NOT NULL AND NF.nr_pedcli <> '')
                            WHERE 
                            PED.pedidoIntegraEpharma =1  
                            and PED.pedidoEPharmaFinalizado   is null   
                            and PED.pedidoSituacao ='FATURADO' 
                            and ped.pedidoData >='2020-06-01'  
                            and PED.IntegracaoEPharmaErroVenda is null ";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        public DataTable RetonaPedidosFaturados2()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"SELECT   PED.*,
		                            NF.cod_estabel, 
                                    NF.serie, 
                                    NF.nr_nota_fis, pe.NumeroPedido
                            FROM    ksPedido AS PED WITH (NOLOCK) 		
                            LEFT JOIN ksPedidoEpharma pe (nolock) ON pe.pedidoIdGerado = PED.pedidoId
                            INNER JOIN dbo.ksNotaFiscal NF WITH(NOLOCK) ON (NF.nr_nota_fis = 
		                            (SELECT
			                            TOP 1
			                            notaFiscalNumero
			                            FROM   KsPedidoItem PdItm  WITH (NOLOCK)
			                            WHERE  PdItm.pedidoId		  = PED.pedidoId) AND NF.cod_estabel = (SELECT
                                                TOP 1
                                                estabelecimentoIdNF
                                                FROM   KsPedidoItem PdItm  WITH (NOLOCK)
                                                WHERE  PdItm.pedidoId = PED.pedidoId))
                            WHERE	PED.pedidoId =@pedidoId";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Lists invoiced orders with pedidoIntegraEpharma = 1 that are not finished but carry
        /// IntegracaoEPharmaErroVenda = 1 and a non-empty PharmaSystemCartaoNro, placed within the
        /// last 30 days, newest first; DesmarcaVendaPedidoNovoDiaErro removes an order from this
        /// set.
        /// </summary>
        public DataTable RetonaPedidosEnviar()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // MedicoEpharma joins CRM, UF and council with '|'; under SQL Server's default
                // null handling, a NULL in any part makes the whole value NULL. The <> '' test
                // also excludes NULL card numbers, because a comparison with NULL is never true.
                // GETDATE() - 30 keeps the time of day, so the window is exactly 30 days back from
                // now.
                string Query = @"
SELECT PharmaSystemCartaoNro, 
		SevenPDVCartaoNro, 
		ped.*, 
		med.medicoCRM + '|' + med.medicoUFidCRM + '|' + med.medicoConsProfissional AS MedicoEpharma,
		NF.cod_estabel, 
		NF.serie, 
		NF.nr_nota_fis,
        pe.NumeroPedido
        FROM ksPedido ped WITH (NOLOCK) 
        INNER JOIN ksMedico med (NOLOCK) ON ped.medicoId = med.medicoId
	    INNER JOIN dbo.ksNotaFiscal NF (NOLOCK) ON (NF.nr_pedcli = PED.pedidoNumeroIntegracao AND NF.nr_pedcli IS NOT NULL AND NF.nr_pedcli <> '')
        LEFT JOIN ksPedidoEpharma pe (nolock) ON pe.pedidoIdGerado = PED.pedidoId
       WHERE ped.pedidoIntegraEpharma =1  and ped.pedidoEPharmaFinalizado   is null   and PED.pedidoSituacao ='FATURADO'  and ped.PharmaSystemCartaoNro <>''	and ped.IntegracaoEPharmaErroVenda =1 
       AND ped.pedidoData > (GETDATE() - 30)
      order by ped.pedidoid desc
";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Returns the ksPedido rows generated for the ksPedidoEpharma order numbers in ids,
        /// normalised by ListaNumeros, with doctor, establishment CNPJ, card, NSU and invoice data.
        /// The invoice is a LEFT JOIN, so orders without one keep NULL invoice columns.
        /// </summary>
        public DataTable RetonaPedidosEnviarDelivery(string ids)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // The invoice subqueries use SELECT DISTINCT rather than TOP 1, so if an order's
                // items point at two different invoices or establishments, the subquery returns
                // several values and SQL Server fails the whole query. ksPedidoEpharma is joined
                // twice on the same key (kpe and EP), so each extra ksPedidoEpharma row for one
                // order multiplies the result. No ORDER BY is active, so row order is up to the
                // server.
                string Query = string.Format(@"
                            SELECT PED.pedidoId, 
                       PED.pedidoData, 
                       EP.NumeroPedido, 
                       EP.*, 
                       NF.cod_estabel, 
                       NF.serie, 
                       NF.nr_nota_fis, 
                       NF.dt_emis_nota, 
                (
                    SELECT TOP 1 CAST(pedidoEpharmaNSU AS INT)
                    FROM kspedidoitem (nolock)
                    WHERE pedidoId = PED.pedidoId
                          AND pedidoEpharmaNSU IS NOT NULL
                ) AS pedidoEpharmaNSU, 
                       med.medicoCRM + '|' + med.medicoUFidCRM + '|' + med.medicoConsProfissional AS MedicoEpharma, 
                       kec.CNPJ, 
                       kce.Cartao, 
                       kce.CodigoCartao,
                   PED.pedidoEPharmaProjeto,
                   PED.pedidoDataEntregaPrevista
                FROM KSPEDIDO PED WITH(NOLOCK)
                     INNER JOIN dbo.ksPedidoEpharma kpe  ON ped.pedidoId = kpe.pedidoIdGerado
                     INNER JOIN ksMedico med ON ped.medicoId = med.medicoId
                     INNER JOIN dbo.KsEstabelecimentoCNPJ kec ON ped.estabelecimentoId = kec.estabelecimentoId
                     INNER JOIN dbo.ksClienteEpharma kce ON kpe.pedidoId = kce.pedidoId
                     LEFT JOIN dbo.ksNotaFiscal NF WITH(NOLOCK) ON(NF.nr_nota_fis =
                (
                    SELECT DISTINCT 
                           notaFiscalNumero
                    FROM KsPedidoItem PdItm WITH(NOLOCK)
                    WHERE PdItm.pedidoId = PED.pedidoId
                )
                                                                    AND NF.cod_estabel =
                (
                    SELECT DISTINCT 
                           estabelecimentoIdNF
                    FROM KsPedidoItem PdItm WITH(NOLOCK)
                    WHERE PdItm.pedidoId = PED.pedidoId
                ))
                     INNER JOIN ksPedidoEpharma EP WITH(NOLOCK) ON PED.PEDIDOID = EP.pedidoIdGerado
                WHERE   kpe.NumeroPedido in ({0})

                --PEDIDOEPHARMADELIVERY = 1
                --      AND PEDIDOSITUACAO = 'FATURADO'
                --      --AND PED.pedidoEPharmaFinalizado IS NULL
                --      AND IntegracaoEPharmaErroVenda =1
   
                --AND  ped.pedidoEpharmaDeliveryAguadComp IS NULL
                --	  IN
                --(
                --    SELECT DISTINCT 
                --           kpe.pedidoIdGerado AS pedidoId
                --    FROM dbo.ksPedidoEpharma kpe WITH(NOLOCK)
                --         INNER JOIN garroNoLogTransacao lt WITH(NOLOCK) ON kpe.pedidoIdGerado = lt.pedidoId
                --    WHERE kpe.DataAprovacao BETWEEN '2019-03-01 00:00:00' AND '2019-04-04 23:00:00'
                --          AND lt.Mensagem IN('CUPOM INVALIDO', 'Receita Invalida')
                --)
                --ORDER BY PED.pedidoData DESC;", ListaNumeros(ids));


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Like RetonaPedidosEnviarDelivery, but limited to pedidoSituacao = 'FATURADO' and with
        /// the invoice matched through nr_pedcli = pedidoNumeroIntegracao by an INNER JOIN, so
        /// orders without an invoice are left out.
        /// </summary>
        public DataTable RetonaPedidosDeliveryFaturados(string pNumeroPedidos)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // ListaNumeros returns an empty string for empty input, so "0" stands in to keep
                // the IN list non-empty; it matches only an order numbered 0.
                string vPedidosEpharma = (pNumeroPedidos != "")? ListaNumeros(pNumeroPedidos): "0";

                string Query = @"SELECT PED.pedidoId, 
                                           PED.pedidoData, 
                                           kpe.*, 
                                           NF.cod_estabel, 
                                           NF.serie, 
                                           NF.nr_nota_fis, 
                                           NF.dt_emis_nota, 
                                    (
                                        SELECT TOP 1 CAST(pedidoEpharmaNSU AS INT)
                                        FROM kspedidoitem(NOLOCK)
                                        WHERE pedidoId = PED.pedidoId
                                              AND pedidoEpharmaNSU IS NOT NULL
                                    ) AS pedidoEpharmaNSU, 
                                           med.medicoCRM + '|' + med.medicoUFidCRM + '|' + med.medicoConsProfissional AS MedicoEpharma, 
                                           kec.CNPJ, 
                                           kce.Cartao, 
                                           kce.CodigoCartao, 
                                           PED.pedidoEPharmaProjeto, 
                                           PED.pedidoDataEntregaPrevista, 
                                           PED.pedidoSituacao
                                    FROM KSPEDIDO PED WITH(NOLOCK)
                                         INNER JOIN dbo.ksPedidoEpharma kpe ON ped.pedidoId = kpe.pedidoIdGerado
                                         INNER JOIN ksMedico med ON ped.medicoId = med.medicoId
                                         INNER JOIN dbo.KsEstabelecimentoCNPJ kec ON ped.estabelecimentoId = kec.estabelecimentoId
                                         INNER JOIN dbo.ksClienteEpharma kce ON kpe.pedidoId = kce.pedidoId
                                         INNER JOIN dbo.ksNotaFiscal NF WITH(NOLOCK) ON (NF.nr_pedcli = PED.pedidoNumeroIntegracao AND NF.nr_pedcli IS NOT NULL AND NF.nr_pedcli <> '')
                                    WHERE PED.PEDIDOSITUACAO = 'FATURADO' AND kpe.NumeroPedido in ("+ vPedidosEpharma +")";


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Returns the full ksPedidoEpharma row whose pedidoId equals the argument; an IN list with
        /// one value works as an equality, and an int prints only digits and an optional minus
        /// sign.
        /// </summary>
        public DataTable RetonaPedidoParaCancelar(int pPedidoId_Epharma)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"SELECT pe.* FROM ksPedidoEpharma pe (nolock) 
                                    WHERE pe.pedidoId in (" + pPedidoId_Epharma.ToString() + ")";


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Lists ksPedido orders with pedidoIntegraEpharma = 1 and pedidoSituacao = 'CANCELADO'
        /// whose pedidoEPharmaCancelado is still NULL, with the NumeroPedido of the linked
        /// ksPedidoEpharma row, or NULL when there is none.
        /// </summary>
        public DataTable RetonaPedidosCancelados()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"SELECT ped.pedidoId, ped.pedidoSituacao, pe.NumeroPedido
                            FROM    ksPedido ped (nolock)																								  
                            LEFT JOIN ksPedidoEpharma pe (nolock) ON pe.pedidoIdGerado = ped.pedidoId
                            WHERE ped.pedidoIntegraEpharma= 1 AND ped.pedidoEPharmaCancelado is null and ped.pedidoSituacao ='CANCELADO'";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Returns every garroNoLogTransacao row for three fixed order numbers written into the
        /// query; no property of the instance affects the result.
        /// </summary>
        public DataTable RetonaPedidosCanceladosDelivery()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @" select * from garroNoLogTransacao where NumeroPedido IN('594782', '594795', '594679')";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Finds invoice number and series whose nr_pedcli is the literal prefix KSF followed by
        /// pedidoId; for pedidoId 57, the query compares with 'KSF57'. An int prints only digits
        /// and a minus sign, so the quotes around it stay balanced.
        /// </summary>
        public DataTable RetonarNotasPorPedido()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"SELECT nr_nota_fis, serie 
                                FROM ksNotaFiscal WITH (NOLOCK)
                                WHERE nr_pedcli = 'KSF" + this.pedidoId.ToString() + "'";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Records pedidoEPharmaCancelado and its date on the ksPedido row with this pedidoId; once
        /// the column is non-NULL, the order leaves RetonaPedidosCancelados.
        /// </summary>
        public bool CancelarPedidoEpharma()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedido
                                   SET 
                                      pedidoEPharmaCancelado =@pedidoEPharmaCancelado,
                                      pedidoEPharmaCanceladoData =@pedidoEPharmaCanceladoData
                                WHERE pedidoId=@pedidoId ";


                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }


        }

        /// <summary>
        /// Returns orders with sistemaEntrada = 'EPHARMA' joined to their ksPedido row, invoice,
        /// and a NumeroAutorizacao taken from the first item with an NSU. PED.pedidoId is also
        /// selected as pedidoIdKraft, giving the ksPedido key a distinct name next to the two
        /// pedidoId columns of EP.* and PED.*.
        /// </summary>
        public DataTable RetonaPedidosFaturadosDeliverySemComprovante(string pNumeroPedido)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = "";

                // Trim makes whitespace-only input count as empty, and a null pNumeroPedido throws
                // NullReferenceException at Trim before any query runs.
                string vFiltroNrPedido = (pNumeroPedido.Trim() != "") ? " AND (EP.NumeroPedido IN (" + ListaNumeros(pNumeroPedido) + "))" : "";

                // DISTINCT collapses only rows equal in every selected column; rows that differ
                // anywhere, such as two invoices for one order, still appear separately.
                Query = @"SELECT DISTINCT
                        EP.*, PED.pedidoId AS pedidoIdKraft,  PED.*, 
                        NF.cod_estabel,
                        NF.serie,
                        NF.nr_nota_fis,
                        ( SELECT TOP 1 CAST(pedidoEpharmaNSU AS INT)
                                FROM kspedidoitem
                                WHERE pedidoId = PED.pedidoId AND pedidoEpharmaNSU IS NOT NULL
                            ) AS NumeroAutorizacao
							FROM ksPedidoEpharma EP (nolock)
							INNER JOIN ksPedido PED (nolock) ON PED.pedidoId = EP.pedidoIdGerado
							INNER JOIN ksNotaFiscal NF (nolock) ON (NF.nr_pedcli = PED.pedidoNumeroIntegracao AND NF.nr_pedcli IS NOT NULL AND NF.nr_pedcli <> '')
                            WHERE (PED.sistemaEntrada = 'EPHARMA') " + vFiltroNrPedido;

                // Sem pedidos informados, somente os pedidos ainda pendentes de comprovante são retornados. Para forçar o envio, passe os pedidos no parâmetro pNumeroPedido
                if (vFiltroNrPedido == "")
                {
                    // Pending here means a delivery order that is invoiced, finished (= 1), has
                    // the proof flag 0 or NULL, has no sale error and was placed in the last 40
                    // days; setting the proof flag to 1 through AtualizaStatusCanhoto removes it
                    // from this set.
                    Query = Query + @" AND (PED.PEDIDOEPHARMADELIVERY = 1)
                                  AND (PED.pedidoSituacao = 'FATURADO')
                                  AND (PED.pedidoEPharmaFinalizado = 1)
                                  AND (PED.pedidoEpharmaDeliveryAguadComp = 0 OR PED.pedidoEpharmaDeliveryAguadComp IS NULL)
                                  AND (PED.pedidoData > (GETDATE() - 40))
                                  AND (PED.IntegracaoEPharmaErroVenda IS NULL)";
                }
                  
                DataTable dt = dba.getDataTable(Query, this);

                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Returns one row per item with an NSU for the ksPedidoEpharma order whose NumeroPedido
        /// equals numeroPedido, together with its invoice. The argument is trimmed and parsed as a
        /// single long, so a list or non-numeric text throws FormatException.
        /// </summary>
        public DataTable RetonaNSUPedido(string numeroPedido)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                // The NF.nr_nota_fis IS NOT NULL condition discards rows the LEFT JOIN left
                // without an invoice, so the join acts as an inner one. The invoice-number
                // subquery uses DISTINCT and fails the query when the items span two invoices,
                // while the establishment subquery takes TOP 1.
                string Query = string.Format(@"
                                       select   NF.serie, c.pedidoEpharmaNSU,
                                        NF.nr_nota_fis,* from ksPedidoEpharma as a (nolock)  
                                        join ksPedido as b (nolock) on a.pedidoIdGerado = b.pedidoId
										join KsPedidoItem as c on c.pedidoId = b.pedidoId
									    LEFT JOIN dbo.ksNotaFiscal NF WITH (NOLOCK) ON(
                                      
									    NF.nr_nota_fis = (SELECT DISTINCT notaFiscalNumero
                                        FROM KsPedidoItem PdItm WITH (NOLOCK)
                                        WHERE PdItm.pedidoId = b.pedidoId)
                                        AND NF.cod_estabel = (SELECT TOP 1 estabelecimentoIdNF
                                        FROM   KsPedidoItem PdItm  WITH (NOLOCK)
                                        WHERE  PdItm.pedidoId = b.pedidoId))
                                        where  NF.nr_nota_fis is not null and  c.pedidoEpharmaNSU is not null and  NumeroPedido = {0}", long.Parse(numeroPedido.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));


                DataTable dt = dba.getDataTable(Query, this);

                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Lists delivery orders that are invoiced and not finished, placed in the last 60 days,
        /// with doctor, establishment, card, NSU and invoice data. No sale-error condition applies,
        /// so orders marked by MarcaVendaPedidoNovoDiaErro are included. CAST(pedidoEpharmaNSU AS
        /// INT) raises a conversion error for a non-numeric NSU and fails the query.
        /// </summary>
        public DataTable RetonaPedidosFaturadosDelivery()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"	SELECT PED.*, 
	kpe.*, 
	NF.cod_estabel, 
	NF.serie, 
	NF.nr_nota_fis, 
	NF.dt_emis_nota, 
	(
	SELECT TOP 1 CAST(pedidoEpharmaNSU AS INT)
	FROM kspedidoitem(NOLOCK)
	WHERE pedidoId = PED.pedidoId
	AND pedidoEpharmaNSU IS NOT NULL
	) AS pedidoEpharmaNSU, 
	med.medicoCRM + '|' + med.medicoUFidCRM + '|' + med.medicoConsProfissional AS MedicoEpharma, 
	kec.CNPJ, 
	kce.Cartao, 
	kce.CodigoCartao, 
	PED.pedidoEPharmaProjeto, 
	PED.pedidoDataEntregaPrevista, 
	PED.pedidoSituacao
	FROM KSPEDIDO PED WITH(NOLOCK)
	INNER JOIN dbo.ksPedidoEpharma kpe ON ped.pedidoId = kpe.pedidoIdGerado
	INNER JOIN ksMedico med ON ped.medicoId = med.medicoId
	INNER JOIN dbo.KsEstabelecimentoCNPJ kec ON ped.estabelecimentoId = kec.estabelecimentoId
	INNER JOIN dbo.ksClienteEpharma kce ON kpe.pedidoId = kce.pedidoId
	INNER JOIN dbo.ksNotaFiscal NF WITH(NOLOCK) ON (NF.nr_pedcli = PED.pedidoNumeroIntegracao AND NF.nr_pedcli IS NOT NULL AND NF.nr_pedcli <> '')
	WHERE PEDIDOEPHARMADELIVERY = 1
	AND PEDIDOSITUACAO = 'FATURADO'
	AND PED.pedidoEPharmaFinalizado IS NULL
	-- AND IntegracaoEPharmaErroVenda IS NULL
	AND PED.pedidoData > (GETDATE() -  60)
";

                DataTable dt = dba.getDataTable(Query, this);

                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Same delivery selection without a date window but with IntegracaoEPharmaErroVenda IS
        /// NULL, returning every column of ksPedido and ksPedidoEpharma. The DISTINCT invoice
        /// subqueries fail the query when an order's items point at more than one invoice.
        /// </summary>
        public DataTable RetonaPedidosFaturadosDeliveryCupom()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"SELECT PED.*, 
                                               EP.*, 
                                               NF.cod_estabel, 
                                               NF.serie, 
                                               NF.nr_nota_fis, 
                                               NF.dt_emis_nota, 
                                        (
                                            SELECT TOP 1 CAST(pedidoEpharmaNSU AS INT)
                                            FROM kspedidoitem
                                            WHERE pedidoId = PED.pedidoId
                                                  AND pedidoEpharmaNSU IS NOT NULL
                                        ) AS pedidoEpharmaNSU
                                        FROM KSPEDIDO PED WITH(NOLOCK)
                                             INNER JOIN dbo.ksNotaFiscal NF WITH(NOLOCK) ON(NF.nr_nota_fis =
                                        (
                                            SELECT DISTINCT 
                                                   notaFiscalNumero
                                            FROM KsPedidoItem PdItm WITH(NOLOCK)
                                            WHERE PdItm.pedidoId = PED.pedidoId
                                        )
                                                                                            AND NF.cod_estabel =
                                        (
                                            SELECT DISTINCT 
                                                   estabelecimentoIdNF
                                            FROM KsPedidoItem PdItm WITH(NOLOCK)
                                            WHERE PdItm.pedidoId = PED.pedidoId
                                        ))
                                             INNER JOIN ksPedidoEpharma EP WITH(NOLOCK) ON PED.PEDIDOID = EP.pedidoIdGerado
                                        WHERE PEDIDOEPHARMADELIVERY = 1
                                              AND PEDIDOSITUACAO = 'FATURADO'
                                              AND PED.pedidoEPharmaFinalizado IS NULL
                                              AND IntegracaoEPharmaErroVenda IS NULL
                                             -- AND PED.pedidoId =1379308
                                   --IN
                                    --(
                                    --    SELECT DISTINCT 
                                    --           kpe.pedidoIdGerado AS pedidoId
                                    --    FROM dbo.ksPedidoEpharma kpe WITH(NOLOCK)
                                    --         INNER JOIN garroNoLogTransacao lt WITH(NOLOCK) ON kpe.pedidoIdGerado = lt.pedidoId
                                    --    WHERE kpe.DataAprovacao BETWEEN '2019-03-01 00:00:00' AND '2019-04-02 23:00:00'
                                    --          AND lt.Mensagem = 'CUPOM INVALIDO'
                                    --)
                                    --ORDER BY PED.pedidoData DESC
                                         ";


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        public DataTable RetonaPedidosFaturadosDelivery2()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"SELECT PED.*,
                                       EP.*,
                                       NF.cod_estabel,
                                       NF.serie,
                                       NF.nr_nota_fis,
                                       NF.dt_emis_nota,
                                       (SELECT TOP 1 cast(  pedidoEpharmaNSU AS int )  FROM kspedidoitem WHERE pedidoId = PED.pedidoId AND pedidoEpharmaNSU IS NOT NULL  ) AS  pedidoEpharmaNSU
                                FROM KSPEDIDO PED WITH (NOLOCK)
                                     INNER JOIN dbo.ksNotaFiscal NF WITH (NOLOCK) ON(NF.nr_nota_fis =
                                ( 
                                    SELECT DISTINCT
                                           notaFiscalNumero
                                    FROM KsPedidoItem PdItm WITH (NOLOCK)
                                    WHERE PdItm.pedidoId = PED.pedidoId
                                )
                                     AND NF.cod_estabel = (SELECT
                                                TOP 1
                                                estabelecimentoIdNF
                                                FROM   KsPedidoItem PdItm  WITH (NOLOCK)
                                                WHERE  PdItm.pedidoId = PED.pedidoId) )
                                     INNER JOIN ksPedidoEpharma EP WITH (NOLOCK) ON PED.PEDIDOID = EP.pedidoIdGerado
                                WHERE PED.pedidoId =@pedidoId
 ";


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
        /// <summary>
        /// Reads terminal, pharmacy code and login columns from GarroNoEstab, by exact CNPJ when
        /// the property is set and for every row otherwise.
        /// </summary>
        public DataTable ListarEstabelecimentos()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }
                

                string Query = string.Format(@"SELECT EST.estabelecimentoId, 
                                                   EST.CNPJ, 
                                                   EST.CodigoTerminal, 
                                                   EST.CodigoFarmacia, 
                                                   EST.LoginEpharma, 
                                                   EST.SenhaEpharma
                                            FROM GarroNoEstab EST WITH(NOLOCK)  WHERE 1=1  {0}",
                                            (!string.IsNullOrEmpty(Cnpj)) ? "AND EST.CNPJ='" + Cnpj.Replace("'", "''") + "'" : string.Empty);


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Writes pedidoEpharmaDeliveryAguadComp and its date from the properties onto the ksPedido
        /// row with this pedidoId; with the flag at 1, the order leaves the pending list of
        /// RetonaPedidosFaturadosDeliverySemComprovante.
        /// </summary>
        public bool AtualizaStatusCanhoto()
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"UPDATE  ksPedido
                                   SET 
                                    pedidoEpharmaDeliveryAguadComp = @pedidoEpharmaDeliveryAguadComp,
                                    pedidoEpharmaDeliveryAguadCompData = @pedidoEpharmaDeliveryAguadCompData
                                 WHERE pedidoId=@pedidoId ";

                if (!dba.executeNonQuery(Query, this))
                {
                    throw new Exception(dba.LastMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

        /// <summary>
        /// Despite the parameter name, the value is compared with ksPedidoEpharma.NumeroPedido, and
        /// an empty table means no row has that number. pedidoIdGerado is selected first, ahead of
        /// the full row, so it sits in column 0.
        /// </summary>
        public DataTable VerificaPedidoExisteNoKraft(int pedidoID)
        {
            DataBaseAccess dba = new DataBaseAccess();

            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }

                string Query = @"   select pedidoIdGerado,* from ksPedidoEpharma where NumeroPedido =" + pedidoID.ToString();


                DataTable dt = dba.getDataTable(Query, this);

                return dt;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }

    /// <summary>
    /// Builds a map from each distinct stored pedidoStatus to a display label. GROUP BY yields each
    /// value once, so Add never meets a duplicate key.
    /// </summary>
    public Dictionary<string, string>  ListaPedidoStatus()
        {
            DataBaseAccess dba = new DataBaseAccess();
            Dictionary<string, string> retorno = new Dictionary<string, string>();
            try
            {
                if (!dba.open())
                {
                    throw new Exception(dba.LastMessage);
                }
              
                string Query = @"SELECT pedidoStatus FROM ksPedidoEpharma (nolock) GROUP BY pedidoStatus ORDER BY pedidoStatus";

                DataTable dt = dba.getDataTable(Query, this);

                foreach (DataRow item in dt.Rows)
                {
                    // The NULL status group is skipped, so orders without a status get no entry.
                    if (!item.IsNull("pedidoStatus"))
                    {
                        string descricao = item["pedidoStatus"].ToString();
                        // Only three codes get a label; any other stored status keeps its own text
                        // as the label.
                        switch (descricao)
                        {
                            case "AGUARDANDOAPROVACAO":
                                descricao = "Aguardando Aprovação";
                                break;
                            case "APROVADO":
                                descricao = "Aprovado";
                                break;
                            case "REPROVADO":
                                descricao = "Reprovado";
                                break;
                        }
                        // The key stays the raw stored text, which is what ListarFiltro compares
                        // pedidoStatus against.
                        retorno.Add(item["pedidoStatus"].ToString(), descricao);
                    }
                }

                // Dictionary does not promise to keep the query's ORDER BY when enumerated.
                return retorno;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dba.close();
            }
        }
    }
}
