/*
 * Represents one order item (order id, product, Ean, Termolabil text, quantity and item id) and
 * moves it between objects and SQL Server. Items are inserted into ksPedidoItemEpharma in one of
 * two ways. One is a caller-supplied SqlCommand, which runs on whatever connection and transaction
 * the caller attached to it. The other is a fresh SqlConnection built from the defaultConnection
 * connection string, and Incluirchave writes a ksChaveNF row the same way. Queries go through
 * DataBaseAccess and treat pedidoId, Ean or itemId as optional filters, each adding an AND clause
 * after WHERE 1=1 only when set. Exceptions always reach the caller, and the methods that open a
 * connection close it before returning.
 */
using JALLENIX.DATAENTITIES;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Configuration;

namespace SYDALOR
{
    [Serializable()]
     public class PedidoItemData
    {
         /// <summary>
         /// Written by both inserts and Incluirchave, and used as the order filter by ListarFiltro,
         /// ListaItensPedido and ListaItensPedidoEan, where 0 or a negative value means no order
         /// filter.
         /// </summary>
         public Int32 pedidoId { get; set; }

         public String Produto { get; set; }

         /// <summary>
         /// Inserted as given; in ListaItensPedidoEan a nonempty value is matched exactly against
         /// kitm.itemInfComplementar.
         /// </summary>
         public String Ean { get; set; }

         /// <summary>
         /// Kept as a string and written to the Termolabil column unchanged.
         /// </summary>
         public String Termolabil { get; set; }

         public Int32 Quantidade { get; set; }

         /// <summary>
         /// Neither insert writes this value; only ValidaProdutoIntegraEPharma reads it, as a text
         /// filter on itemId.
         /// </summary>
         public String itemId { get; set; }
               
         /// <summary>
         /// Excluded from binary serialization, so a deserialized copy has sa null until it is
         /// assigned again.
         /// </summary>
         [NonSerialized]
         public  DataBaseAccessLib.SQLAutomator sa = null;
         /// <summary>
         /// Builds an SQLAutomator for this instance over ksPedidoEpharma with key column pedidoId
         /// and stores it in sa.
         /// </summary>
         private void CreateSA()
         {
             sa = new DataBaseAccessLib.SQLAutomator(this, "ksPedidoEpharma", "pedidoId");
         }

          /// <summary>
          /// Reuses the caller's command: it replaces CommandText, clears and rebinds the
          /// parameters, and executes. Nothing here opens, closes or disposes the connection, so
          /// the caller must attach an open connection first. Several items can then go through one
          /// command and one connection, one call per item. The affected-row count is discarded.
          /// </summary>
          public void Incluir(SqlCommand _comm)
          {
              try
              {
                                
                  _comm.CommandText = "                               \r\n" +
                               "                      INSERT INTO ksPedidoItemEpharma\r\n" +
                               "                                   (pedidoId\r\n" +
                               "                                   ,Produto\r\n" +
                                "                                   ,Ean\r\n" +
                               "                                   ,Termolabil\r\n" +
                               "                                   ,quantidade)\r\n" +
                               "                             VALUES\r\n" +
                               "                                   (@pedidoId \r\n" +
                               "                                   ,@Produto \r\n" +
                               "                                   ,@Ean \r\n" +
                               "                                   ,@Termolabil \r\n" +
                               "                                   ,@quantidade)\r\n" +
                               "                  \r\n" +
                               "                                    ";

                  // Clearing first removes parameters left on the shared command by an earlier
                  // item or statement, so only this item's five values are bound.
                  _comm.Parameters.Clear();
                  // Each property passes through Util.GetDataValue before binding. Setting DbType
                  // right after AddWithValue fixes the parameter type instead of leaving it
                  // inferred from the value passed in: Int32 for pedidoId and quantidade, String
                  // for the text columns.
                  _comm.Parameters.AddWithValue("@pedidoId", Util.GetDataValue(this.pedidoId)).DbType = DbType.Int32;
                      _comm.Parameters.AddWithValue("@Produto", Util.GetDataValue(this.Produto)).DbType = DbType.String;
                      _comm.Parameters.AddWithValue("@Ean", Util.GetDataValue(this.Ean)).DbType = DbType.String;
                      _comm.Parameters.AddWithValue("@Termolabil", Util.GetDataValue(this.Termolabil)).DbType = DbType.String;
                      _comm.Parameters.AddWithValue("@quantidade", Util.GetDataValue(this.Quantidade)).DbType = DbType.Int32;
                                             
                  // Runs on the caller's connection and under any transaction attached to the
                  // command, so a failure here is left for the caller to roll back or handle.
                  _comm.ExecuteNonQuery();        
              }

              catch (Exception ex)
              {
                  // Passes the failure on unchanged; the shared command and its connection are
                  // left as they are for the caller.
                  throw ex;
              }
          }

          /// <summary>
          /// Standalone insert that opens its own connection, inserts this item and returns the
          /// affected-row count, 1 when the single row is added.
          /// </summary>
          public int Incluir()
          {
              SqlConnection _conn = null;
              SqlCommand _comm = null;
              int _ret = 0;
              try
              {
                  string _Query =
                                 "\r\n" +
                                 "                                                             \r\n" +
                                 "                         INSERT INTO ksPedidoItemEpharma\r\n" +
                                 "                                   (pedidoId\r\n" +
                                 "                                   ,Produto\r\n" +
                                 "                                   ,Ean\r\n" +
                                 "                                   ,Termolabil\r\n" +
                                 "                                   ,quantidade)\r\n" +
                                 "                             VALUES\r\n" +
                                 "                                   (@pedidoId \r\n" +
                                 "                                   ,@Produto \r\n" +
                                 "                                   ,@Ean \r\n" +
                                 "                                   ,@Termolabil \r\n" +
                                 "                                   ,@quantidade)\r\n" +
                                 "                  ";


                  // The using block disposes the connection when the block ends, whether the
                  // insert succeeds or throws.
                  using (_conn = new SqlConnection())
                  {
                      // If the configuration has no defaultConnection entry, the indexer yields
                      // null and reading ConnectionString throws a NullReferenceException before
                      // any connection is opened.
                      _conn.ConnectionString = ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;
                      _comm = new SqlCommand();
                      _comm.CommandType = CommandType.Text;
                      _comm.CommandText = _Query;
                      _comm.Connection = _conn;
                     
                      // The command is new at this point, so Clear starts from an empty
                      // collection; binding matches Incluir(SqlCommand) so both inserts write the
                      // same five columns.
                      _comm.Parameters.Clear();
                      _comm.Parameters.AddWithValue("@pedidoId", Util.GetDataValue(this.pedidoId)).DbType = DbType.Int32;
                      _comm.Parameters.AddWithValue("@Produto", Util.GetDataValue(this.Produto)).DbType = DbType.String;
                      _comm.Parameters.AddWithValue("@Ean", Util.GetDataValue(this.Ean)).DbType = DbType.String;
                      _comm.Parameters.AddWithValue("@Termolabil", Util.GetDataValue(this.Termolabil)).DbType = DbType.String;
                      _comm.Parameters.AddWithValue("@quantidade", Util.GetDataValue(Quantidade)).DbType = DbType.Int32;

                      // Opened only after the command is fully built, so the connection is held
                      // open just for the ExecuteNonQuery call.
                      _conn.Open();
                      _ret = _comm.ExecuteNonQuery();
                  }
                  return _ret;
              }
              catch (Exception ex)
              {
                  throw ex;
              }
              finally
              {
                  // Runs after the using block has already disposed the connection, so the
                  // connection is closed on every path out of the method.
                  _conn.Close();
              }
          }        

          /// <summary>
          /// Reads staging rows from ksPedidoItemEpharma, all of them when pedidoId is 0 or below.
          /// For example, pedidoId 42 produces WHERE 1=1 AND pedidoId=42. The selected columns do
          /// not include itemId.
          /// </summary>
          public DataTable ListarFiltro()
          {
              DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

              try
              {
                  // A failed open is turned into an exception with the library's message, so
                  // getDataTable is only reached on an open connection.
                  if (!_DBA.open())
                      throw new Exception(_DBA.LastMessage);
                    
                  // NOLOCK lets the read go ahead without waiting on writers' locks, so it can
                  // return rows another transaction has not yet committed.
                  string _Query = string.Format("SELECT PJ.pedidoId, PJ.Produto, PJ.Ean, PJ.Termolabil, PJ.quantidade from ksPedidoItemEpharma PJ " +
                                                " WITH (NOLOCK) " +
                                                " WHERE 1=1 {0} ",
                                                  pedidoId > 0  ? "AND pedidoId=" + pedidoId.ToString() : string.Empty);
                  DataTable _Ret = _DBA.getDataTable(_Query, this);
                  return _Ret;
              }
              catch (Exception ex)
              {
                  // Passes the failure on; the finally below still closes the DataBaseAccess
                  // connection.
                  throw ex;
              }
              finally
              {
                  _DBA.close();
              }
          }


        /// <summary>
        /// Returns the full KsPedidoItem rows for one order, or for every order when pedidoId is 0
        /// or below.
        /// </summary>
        public DataTable ListaItensPedido()
        {
            DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

            try
            {
                if (!_DBA.open())
                    throw new Exception(_DBA.LastMessage);

                // The -- before itemIntegraEPharma comments out only the rest of that line. The
                // {0} placeholder sits on the next line, so the pedidoId filter still applies
                // while rows are not restricted by itemIntegraEPharma. For pedidoId 42 the text
                // ends in WHERE 1=1 followed by the comment and then AND pedidoId=42.
                string _Query = string.Format(@"SELECT kpi.pedidoId, 
       kpi.itemId, 
       kpi.pedidoItemSeq, 
       kpi.pedidoItemDataReserva, 
       kpi.pedidoItemQuantidade, 
       kpi.pedidoItemPrecoTabela, 
       kpi.pedidoItemTotalMercadoria, 
       kpi.pedidoItemBaseICMS, 
       kpi.pedidoItemAliquotaICMS, 
       kpi.pedidoItemValorICMS, 
       kpi.pedidoItemBaseIPI, 
       kpi.pedidoItemAliquotaIPI, 
       kpi.pedidoItemValorIPI, 
       kpi.pedidoItemBaseST, 
       kpi.pedidoItemAliquotaST, 
       kpi.pedidoItemValorST, 
       kpi.pedidoItemValorFrete, 
       kpi.pedidoItemPesoBruto, 
       kpi.pedidoItemPesoLiquido, 
       kpi.pedidoItemQuantidadeFaturada, 
       kpi.pedidoItemQuantidadeSaldo, 
       kpi.naturezaOperacaoId, 
       kpi.pedidoItemSituacao, 
       kpi.usuarioIdCancelamento, 
       kpi.pedidoItemDataCancelamento, 
       kpi.estabelecimentoIdNF, 
       kpi.notaFiscalSerie, 
       kpi.notaFiscalNumero, 
       kpi.empenhoItemDivergencia, 
       kpi.empenhoItemDivergenciaMotivo, 
       kpi.tabelaPrecoVlrMinimo, 
       kpi.tabelaPrecoVlrMaximo, 
       kpi.itemControladoValidado, 
       kpi.embarque, 
       kpi.dataEmbarque, 
       kpi.estabelecimentoIdNFTri, 
       kpi.notaFiscalSerieTri, 
       kpi.notaFiscalNumeroTri, 
       kpi.pedidoItemSaldo, 
       kpi.atualizaSaldoEstoque, 
       kpi.pedidoItemDeposito, 
       kpi.notaFiscalData, 
       kpi.itemTipoPedido, 
       kpi.tipoPedidoId, 
       kpi.ufDestino, 
       kpi.tipoEnderecoId, 
       kpi.clienteId, 
       kpi.itemIpiCompoeValorIcms, 
       kpi.itemIcmsBase, 
       kpi.itemIcmsAliquota, 
       kpi.itemIcmsValor, 
       kpi.itemPisBase, 
       kpi.itemPisAliquota, 
       kpi.itemPisValor, 
       kpi.itemIcmsStBase, 
       kpi.itemIcmsStAliquota, 
       kpi.itemIcmsStValor, 
       kpi.itemCofinsBase, 
       kpi.itemCofinsAliquota, 
       kpi.itemCofinsValor, 
       kpi.itemPrecoVendaIcms, 
       kpi.itemIpiBase, 
       kpi.itemIpiAliquota, 
       kpi.itemIpiValor, 
       kpi.itemTotalNf, 
       kpi.itemIcmsStBaseCalculoInterm, 
       kpi.itemIcmsStPercentualSt, 
       kpi.itemIcmsStValorIVA, 
       kpi.valDescontoTotal, 
       kpi.valDescontoEmissao, 
       kpi.contratoLicitacaoData, 
       kpi.pedidoItemValorBruto, 
       kpi.valorReembolso, 
       kpi.itemIntegra7PDV, 
       kpi.itemIntegra7PDVInformado, 
       kpi.itemValorPadrao, 
       kpi.item7PDVGrupo, 
       kpi.item7PDVPromo, 
       kpi.item7PDVBin, 
       kpi.itemIntegra7PDVNaoEfetivado, 
       kpi.itemDataInclusao, 
       kpi.item7PDVVlrBrutoPadrao, 
       kpi.item7PDVIntegracaoEfetuada, 
       kpi.itemIntegraPharmaSystem, 
       kpi.itemIntegraPharmaSystemInformado, 
       kpi.itemIntegraPharmaSystemNaoEfetivado, 
       kpi.itemPharmaSystemVlrBrutoPadrao, 
       kpi.itemPharmaSystemIntegracaoEfetuada, 
       kpi.tabelaPrecoImportacaoId, 
       kpi.pedidoItemValorDescontoBoleto, 
       kpi.grupoCarga, 
       kpi.itemIntegraEPharma, 
       kpi.itemEPharmaIntegracaoEfetuada, 
       kpi.itemIntegracaoEPharmaNaoEfetuada, 
       kpi.itemEPharmaVlrBrutoPadrao, 
       kpi.pedidoItemValorRepasseVarejo, 
       kpi.pedidoItemPrecoVendaEpharma, 
       kpi.pedidoEpharmaNSU, 
       kpi.itemPrecoFabrica, 
       kpi.itemDescontoComercial, 
       kpi.itemDescontoIndustria, 
       kpi.itemDescontoFinIndustria, 
       kpi.itemDescontoFinanceiro, 
       kpi.projetoOL, 
       kpi.valDescontoComercial, 
       kpi.itemDescontoRessarcimento, 
       kpi.itemIntegraFidelize, 
       kpi.OrderIdFidelize
FROM dbo.KsPedidoItem kpi(NOLOCK)  WHERE 1=1 --and itemIntegraEPharma=1 
{0} ",

              pedidoId > 0 ? "AND pedidoId=" + pedidoId.ToString() : string.Empty);
                // An order with no items yields an empty table rather than an exception; the table
                // is returned as getDataTable builds it.
                DataTable _Ret = _DBA.getDataTable(_Query, this);
                return _Ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closes on success and on failure alike, so each call leaves no DataBaseAccess
                // connection open.
                _DBA.close();
            }
        }



        /// <summary>
        /// Returns order-item rows joined to their KsItem rows on itemId, always limited to
        /// itemIntegraEPharma=1. A positive pedidoId and a nonempty Ean narrow the result further.
        /// Because the join is INNER, an item row with no matching KsItem row is dropped.
        /// </summary>
        public DataTable ListaItensPedidoEan()
        {
            DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

            try
            {
                if (!_DBA.open())
                    throw new Exception(_DBA.LastMessage);

                // The first placeholder adds the pedidoId filter and the second adds an exact
                // match on kitm.itemInfComplementar, with single quotes in Ean doubled so they
                // stay inside the literal. For example, pedidoId 42 and Ean 789 give ... AND
                // pedidoId=42 AND kitm.itemInfComplementar ='789'. With both unset, every
                // itemIntegraEPharma=1 row across all orders is returned.
                string _Query = string.Format(@"SELECT pedi.pedidoId, 
                                       pedi.itemId, 
                                       pedi.pedidoItemSeq, 
                                       pedi.pedidoItemDataReserva, 
                                       pedi.pedidoItemQuantidade, 
                                       pedi.pedidoItemPrecoTabela, 
                                       pedi.pedidoItemTotalMercadoria, 
                                       pedi.pedidoItemBaseICMS, 
                                       pedi.pedidoItemAliquotaICMS, 
                                       pedi.pedidoItemValorICMS, 
                                       pedi.pedidoItemBaseIPI, 
                                       pedi.pedidoItemAliquotaIPI, 
                                       pedi.pedidoItemValorIPI, 
                                       pedi.pedidoItemBaseST, 
                                       pedi.pedidoItemAliquotaST, 
                                       pedi.pedidoItemValorST, 
                                       pedi.pedidoItemValorFrete, 
                                       pedi.pedidoItemPesoBruto, 
                                       pedi.pedidoItemPesoLiquido, 
                                       pedi.pedidoItemQuantidadeFaturada, 
                                       pedi.pedidoItemQuantidadeSaldo, 
                                       pedi.naturezaOperacaoId, 
                                       pedi.pedidoItemSituacao, 
                                       pedi.usuarioIdCancelamento, 
                                       pedi.pedidoItemDataCancelamento, 
                                       pedi.estabelecimentoIdNF, 
                                       pedi.notaFiscalSerie, 
                                       pedi.notaFiscalNumero, 
                                       pedi.empenhoItemDivergencia, 
                                       pedi.empenhoItemDivergenciaMotivo, 
                                       pedi.tabelaPrecoVlrMinimo, 
                                       pedi.tabelaPrecoVlrMaximo, 
                                       pedi.itemControladoValidado, 
                                       pedi.embarque, 
                                       pedi.dataEmbarque, 
                                       pedi.estabelecimentoIdNFTri, 
                                       pedi.notaFiscalSerieTri, 
                                       pedi.notaFiscalNumeroTri, 
                                       pedi.pedidoItemSaldo, 
                                       pedi.atualizaSaldoEstoque, 
                                       pedi.pedidoItemDeposito, 
                                       pedi.notaFiscalData, 
                                       pedi.itemTipoPedido, 
                                       pedi.tipoPedidoId, 
                                       pedi.ufDestino, 
                                       pedi.tipoEnderecoId, 
                                       pedi.clienteId, 
                                       pedi.itemIpiCompoeValorIcms, 
                                       pedi.itemIcmsBase, 
                                       pedi.itemIcmsAliquota, 
                                       pedi.itemIcmsValor, 
                                       pedi.itemPisBase, 
                                       pedi.itemPisAliquota, 
                                       pedi.itemPisValor, 
                                       pedi.itemIcmsStBase, 
                                       pedi.itemIcmsStAliquota, 
                                       pedi.itemIcmsStValor, 
                                       pedi.itemCofinsBase, 
                                       pedi.itemCofinsAliquota, 
                                       pedi.itemCofinsValor, 
                                       pedi.itemPrecoVendaIcms, 
                                       pedi.itemIpiBase, 
                                       pedi.itemIpiAliquota, 
                                       pedi.itemIpiValor, 
                                       pedi.itemTotalNf, 
                                       pedi.itemIcmsStBaseCalculoInterm, 
                                       pedi.itemIcmsStPercentualSt, 
                                       pedi.itemIcmsStValorIVA, 
                                       pedi.valDescontoTotal, 
                                       pedi.valDescontoEmissao, 
                                       pedi.contratoLicitacaoData, 
                                       pedi.pedidoItemValorBruto, 
                                       pedi.valorReembolso, 
                                       pedi.itemIntegra7PDV, 
                                       pedi.itemIntegra7PDVInformado, 
                                       pedi.itemValorPadrao, 
                                       pedi.item7PDVGrupo, 
                                       pedi.item7PDVPromo, 
                                       pedi.item7PDVBin, 
                                       pedi.itemIntegra7PDVNaoEfetivado, 
                                       pedi.itemDataInclusao, 
                                       pedi.item7PDVVlrBrutoPadrao, 
                                       pedi.item7PDVIntegracaoEfetuada, 
                                       pedi.itemIntegraPharmaSystem, 
                                       pedi.itemIntegraPharmaSystemInformado, 
                                       pedi.itemIntegraPharmaSystemNaoEfetivado, 
                                       pedi.itemPharmaSystemVlrBrutoPadrao, 
                                       pedi.itemPharmaSystemIntegracaoEfetuada, 
                                       pedi.tabelaPrecoImportacaoId, 
                                       pedi.pedidoItemValorDescontoBoleto, 
                                       pedi.grupoCarga, 
                                       pedi.itemIntegraEPharma, 
                                       pedi.itemEPharmaIntegracaoEfetuada, 
                                       pedi.itemIntegracaoEPharmaNaoEfetuada, 
                                       pedi.itemEPharmaVlrBrutoPadrao, 
                                       pedi.pedidoItemValorRepasseVarejo, 
                                       pedi.pedidoItemPrecoVendaEpharma, 
                                       pedi.pedidoEpharmaNSU, 
                                       pedi.itemPrecoFabrica, 
                                       pedi.itemDescontoComercial, 
                                       pedi.itemDescontoIndustria, 
                                       pedi.itemDescontoFinIndustria, 
                                       pedi.itemDescontoFinanceiro, 
                                       pedi.projetoOL, 
                                       pedi.valDescontoComercial, 
                                       pedi.itemDescontoRessarcimento, 
                                       pedi.itemIntegraFidelize, 
                                       pedi.OrderIdFidelize, 
                                       kitm.itemId, 
                                       kitm.unidadeMedidaId, 
                                       kitm.itemDescricao, 
                                       kitm.itemInfComplementar, 
                                       kitm.itemPesoBruto, 
                                       kitm.itemPesoLiquido, 
                                       kitm.familiaComercialId, 
                                       kitm.familiaMaterialId, 
                                       kitm.grupoEstoqueId, 
                                       kitm.fabricanteId, 
                                       kitm.classificacaoFiscalId, 
                                       kitm.itemRefrigerado, 
                                       kitm.itemControlado, 
                                       kitm.tipoProdutoId, 
                                       kitm.dataImplant, 
                                       kitm.itemCodEMS, 
                                       kitm.precoFabrica, 
                                       kitm.precoFabricaValidadeInicio, 
                                       kitm.precoFabricaValidadeFim, 
                                       kitm.itemCodigoOrigem, 
                                       kitm.itemCodTributacaoICMS, 
                                       kitm.itemAliquotaIPI, 
                                       kitm.itemIdDepto, 
                                       kitm.itemTipoSaida, 
                                       kitm.itemCodRefer, 
                                       kitm.itemDiferenciado, 
                                       kitm.itemBonificado, 
                                       kitm.itemObsoleto, 
                                       kitm.itemRastreabilidade, 
                                       kitm.itemConv118, 
                                       kitm.itemIsentoIcms, 
                                       kitm.BloqVacinas, 
                                       kitm.BloqRetinoide, 
                                       kitm.BloqMisoprostol, 
                                       kitm.itemCategoria, 
                                       kitm.codigoSap, 
                                       kitm.codidentific, 
                                       kitm.AutorizaVacinas, 
                                       kitm.AutorizaRetinoide
                                FROM ksPedidoItem pedi(NOLOCK)
                                     INNER JOIN dbo.KsItem kitm ON pedi.itemId = kitm.itemId
                WHERE 1=1 and itemIntegraEPharma=1 
                {0}  {1}",

                  pedidoId > 0 ? "AND pedidoId=" + pedidoId.ToString() : string.Empty,
                  !string.IsNullOrEmpty(Ean) ?"AND kitm.itemInfComplementar ='" + Ean.Replace("'", "''") + "'" : string.Empty);
                // Empty when no integrated item matches the filters; callers receive the table as
                // getDataTable builds it.
                DataTable _Ret = _DBA.getDataTable(_Query, this);
                return _Ret;
            }
            catch (Exception ex)
            {
                // Passes the failure on; the finally still closes the connection.
                throw ex;
            }
            finally
            {
                _DBA.close();
            }
        }

       /// <summary>
       /// Returns the dbo.garroNoProduto rows whose itemId equals this instance's itemId, or the
       /// whole table when itemId is null or empty. itemId is text, so its single quotes are
       /// doubled before it is placed in the literal; for example, itemId ABC gives WHERE 1=1 AND
       /// itemId='ABC'. An empty result means no row matched.
       /// </summary>
       public DataTable ValidaProdutoIntegraEPharma()
        {
            DataBaseAccessLib.DataBaseAccess _DBA = new DataBaseAccessLib.DataBaseAccess();

            try
            {
                if (!_DBA.open())
                    throw new Exception(_DBA.LastMessage);

                string _Query = string.Format(@"SELECT kep.itemId, 
       kep.codigoConvenio, 
       kep.EAN, 
       kep.usuarioId, 
       kep.tabelaPrecoVlrTabela, 
       kep.tabelaPrecoVlrMinimo, 
       kep.tabelaPrecoVlrMaximo, 
       kep.DataImportacao, 
       kep.itemInserido, 
       kep.itemAtualizado, 
       kep.itemExcluido, 
       kep.ePharmaProdutoId
FROM dbo.garroNoProduto kep   WITH (NOLOCK)  WHERE 1=1 {0} ",

             !string.IsNullOrEmpty(itemId) ? "AND itemId='" + itemId.Replace("'", "''") + "'" : string.Empty);
                DataTable _Ret = _DBA.getDataTable(_Query, this);
                return _Ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closes the connection on every path, including when the query throws.
                _DBA.close();
            }
        }

          /// <summary>
          /// Writes one ksChaveNF row pairing this instance's pedidoId with the ChaveNF argument,
          /// on its own connection from defaultConnection. It returns the affected-row count, 1
          /// when the row is added.
          /// </summary>
          public int Incluirchave(String ChaveNF)
          {
              SqlConnection _conn = null;
              SqlCommand _comm = null;
              int _ret = 0;
              try
              {
                  string _Query =
                                 "\r\n" +
                                 "                                                             \r\n" +
                                 "                      INSERT INTO [dbo].[ksChaveNF]\r\n" +
                                 "                           ([pedidoId]\r\n" +
                                 "                           ,[ChaveNF])\r\n" +
                                 "                     VALUES\r\n" +
                                 "                           (@pedidoId\r\n" +
                                 "                           ,@ChaveNF)\r\n" +
                                 "                  ";


                  using (_conn = new SqlConnection())
                  {
                      // Same configuration lookup as Incluir(): a missing defaultConnection entry
                      // throws here before anything is written.
                      _conn.ConnectionString = ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;
                      _comm = new SqlCommand();
                      _comm.CommandType = CommandType.Text;
                      _comm.CommandText = _Query;
                      _comm.Connection = _conn;
                     
                      // Only two parameters are bound: pedidoId from the instance as Int32 and
                      // ChaveNF from the argument as String, each passed through Util.GetDataValue
                      // first.
                      _comm.Parameters.Clear();
                      _comm.Parameters.AddWithValue("@pedidoId", Util.GetDataValue(this.pedidoId)).DbType = DbType.Int32;
                      _comm.Parameters.AddWithValue("@ChaveNF", Util.GetDataValue(ChaveNF)).DbType = DbType.String;

                      _conn.Open();
                      // The connection is open only for this single insert; the using block
                      // disposes it right after.
                      _ret = _comm.ExecuteNonQuery();
                  }
                  return _ret;
              }
              catch (Exception ex)
              {
                  throw ex;
              }
              finally
              {
                  // Closes the connection again after the using block, so the connection is closed
                  // on every path out of the method.
                  _conn.Close();
              }
          }
    }
}
