/*
 * Integration tests for the data classes, run against the database named by defaultConnection.
 * Dados inserts the rows a test needs through Banco.Exec, builds fixtures such as a fully billed
 * order, and checks results with DataTable filters that demand exactly one row or count matches.
 * Rows are not removed between tests, so each test keeps to its own ids and filters on them, and
 * tests that need a transaction open their own connection from Conexao and pass a SqlCommand
 * carrying it. Two test classes check what the data classes write and read back, and two check
 * their validation rules and failure paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SYDALOR.Entity;
using Xunit;

namespace SYDALOR.Tests
{
    /// <summary>Rows put in place and read back for the data-class tests (each test uses its own ids: 71xx...).</summary>
    internal static class Dados
    {
        /// <summary>
        /// Same connection string Banco uses; tests read it when they open their own connection to
        /// share one transaction with the data classes.
        /// </summary>
        public static string Conexao => ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;

        /// <summary>INSERT INTO tabela with name/value pairs (a later pair of the same name replaces an earlier one).</summary>
        public static void Ins(string tabela, params object[] nv)
        {
            // Column names are compared without case, so "pedidoId" and "PEDIDOID" are one column.
            // ordem keeps the order of first appearance, so a replaced value stays in its first
            // position: Ins("t", "a", 1, "b", 2, "A", 3) gives columns a,b with values 3,2.
            var v = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var ordem = new List<string>();
            for (int i = 0; i < nv.Length; i += 2)
            {
                // Each even slot must be a string, or the cast throws; an odd-length nv throws
                // when it reads nv[i + 1].
                string c = (string)nv[i];
                if (!v.ContainsKey(c)) ordem.Add(c);
                v[c] = nv[i + 1];
            }
            // Only the values are parameters. The table and column names go into the SQL text, and
            // @p0, @p1… are numbered in ordem order to match Banco's positional binding.
            Banco.Exec("INSERT INTO " + tabela + " (" + string.Join(",", ordem) + ") VALUES ("
                + string.Join(",", ordem.Select((c, i) => "@p" + i)) + ")", ordem.Select(c => v[c]).ToArray());
        }

        /// <summary>An ERP order (ksPedido) billed with its item, invoice, doctor, establishment, Epharma order and
        /// Epharma customer, as the work queues join them. Returns the Epharma order's id (ksPedidoEpharma.pedidoId).</summary>
        public static int PedidoFaturado(int pedidoId, int numero, params object[] colunas)
        {
            // The defaults come first and colunas is appended, so a caller's pair replaces a
            // default through Ins's last-wins rule: PedidoFaturado(710702, 7107002,
            // "pedidoSituacao", "CANCELADO") stores CANCELADO.
            Ins("ksPedido", new object[] { "pedidoId", pedidoId, "pedidoData", DateTime.Now, "pedidoSituacao", "FATURADO",
                "pedidoNumeroIntegracao", "KSF" + pedidoId, "sistemaEntrada", "EPHARMA", "pedidoIntegraEpharma", true,
                "medicoId", pedidoId, "estabelecimentoId", pedidoId, "pedidoEPharmaProjeto", "PRJ" + pedidoId }.Concat(colunas).ToArray());
            // The item links the order to its invoice through notaFiscalNumero and
            // estabelecimentoIdNF, which match nr_nota_fis and cod_estabel below. The NSU is
            // pedidoId + 5, so 710801 gets "710806", the value the delivery tests expect.
            Ins("KsPedidoItem", "pedidoId", pedidoId, "itemId", "IT" + pedidoId, "notaFiscalNumero", "NF" + pedidoId,
                "estabelecimentoIdNF", "E" + pedidoId, "pedidoEpharmaNSU", (pedidoId + 5).ToString());
            // nr_pedcli repeats pedidoNumeroIntegracao ("KSF" + id), the other key that ties the
            // invoice to the order.
            Ins("ksNotaFiscal", "cod_estabel", "E" + pedidoId, "serie", "S" + pedidoId, "nr_nota_fis", "NF" + pedidoId,
                "nr_pedcli", "KSF" + pedidoId, "dt_emis_nota", DateTime.Now);
            // CRM "C" + id in MG under CRM is what later reaches the queries as MedicoEpharma
            // "C710801|MG|CRM".
            Ins("ksMedico", "medicoId", pedidoId, "medicoCRM", "C" + pedidoId, "medicoUFidCRM", "MG", "medicoConsProfissional", "CRM");
            Ins("KsEstabelecimentoCNPJ", "estabelecimentoId", pedidoId, "CNPJ", "CNPJ" + pedidoId);
            // Incluir returns the new ksPedidoEpharma id. The UPDATE then stores the ERP order id
            // in that row's pedidoIdGerado, with @p0 the ERP id and @p1 the Epharma id.
            int ep = new PedidoData { NumeroPedido = numero, Cnpj = "CNPJ" + pedidoId, DataHoraPedido = DateTime.Now }.Incluir();
            Banco.Exec("UPDATE ksPedidoEpharma SET pedidoIdGerado = @p0 WHERE pedidoId = @p1", pedidoId, ep);
            // The Epharma customer hangs off the Epharma order id, not the ERP id; its card "CART"
            // + id is what the delivery queues return.
            new ClienteEpharma { pedidoId = ep, Cartao = "CART" + pedidoId, CodigoCartao = pedidoId.ToString() }.Incluir();
            return ep;
        }

        /// <summary>The one row of dt (or of dt's rows that match filtro).</summary>
        public static DataRow Uma(DataTable dt, string filtro = null)
        {
            // Assert.Single fails the test on zero rows or on more than one, so Uma also proves
            // that a filter is unique.
            Assert.NotNull(dt);
            // filtro uses DataTable.Select expression syntax, such as "pedidoId = 710601", not
            // SQL.
            DataRow[] r = filtro == null ? dt.Select() : dt.Select(filtro);
            return Assert.Single(r);
        }

        public static int Conta(DataTable dt, string filtro)
        {
            Assert.NotNull(dt);
            // Conta allows zero, which is how tests prove that a row is left out of a queue.
            return dt.Select(filtro).Length;
        }

        /// <summary>
        /// Banco1 runs raw SQL through Banco and demands exactly one row back.
        /// </summary>
        public static DataRow Banco1(string sql, params object[] valores) => Uma(Banco.Consulta(sql, valores));

        /// <summary>Rows for ksConvenioEpharma in its column order, as InsertBulkCopy takes them.</summary>
        public static DataTable Convenios(int estabelecimento, params object[] codigos)
        {
            var dt = new DataTable();
            // CodigoConvenio is typed object, so a test can load a code that is not a number and
            // make the bulk copy fail.
            dt.Columns.Add("CodigoConvenio", typeof(object));
            dt.Columns.Add("NomeConvenio", typeof(string));
            foreach (string c in new[] { "TipoReceita", "TipoConvenio", "TipoTabelaPreco", "estabelecimentoId" }) dt.Columns.Add(c, typeof(int));
            // Every row gets the name "CONV " + code and fixed types 1, 2, 3, with the
            // establishment passed in.
            foreach (object c in codigos) dt.Rows.Add(c, "CONV " + c, 1, 2, 3, estabelecimento);
            return dt;
        }

        /// <summary>A payment condition that validaInclusao/validaAlteracao accept.</summary>
        public static string Condicao()
        {
            // The condition is inserted only on the first call, so later tests reuse CPDADOS
            // instead of adding a duplicate key.
            if (Banco.Consulta("SELECT 1 FROM ksCondicaoPagamento WHERE condicaoPagamentoId = 'CPDADOS'").Rows.Count == 0)
                Ins("ksCondicaoPagamento", "condicaoPagamentoId", "CPDADOS", "condicaoPagamentoDescricao", "A VISTA");
            return "CPDADOS";
        }

        /// <summary>An ERP customer as the ERP fills it (every string that goes to AddWithValue set).</summary>
        public static ClienteEpharma ClienteErp(string cpf)
        {
            // Every field the validation checks is filled, so this customer passes both
            // validaInclusao and validaAlteracao; the rule tests then change one field at a time.
            return new ClienteEpharma
            {
                clienteCPF = cpf, clienteCnpj = "", clienteTipoPessoa = "F", clienteRazaoSocial = "Maria Dados",
                clienteRG = "123456", clienteRGOrgao = "SSP", clienteRGDataEmissao = new DateTime(2010, 1, 2),
                medicoId = "7100", clienteEmailComercial = "maria@dados.br", transportadoraId = "T1",
                condicaoPagamentoId = Condicao(), grupoComercialId = "G1", canalVendaId = "C1", representanteId = "R1",
                clienteStatus = "IMPLANTADO", usuarioIdCadastro = "web", usuarioAlteracao = "web",
                clienteDataCadastro = new DateTime(2024, 2, 3, 4, 5, 6), avaliacao = 3, periodoAtraso = 7
            };
        }
    }

    /// <summary>Jobs 16-18: PedidoData.</summary>
    public class DadosPedidoTests
    {
        /// <summary>
        /// Incluir must store every field so that ValidaPedidoCadastrado,
        /// VerificaPedidoExisteNoKraft, RetonaPedidoParaCancelar and ListaPedidoStatus can read it
        /// back.
        /// </summary>
        [Fact]
        public void Incluir_grava_o_pedido_que_as_consultas_acham()
        {
            var p = new PedidoData
            {
                NumeroPedido = 7101001, Cnpj = "71010000000101", NotaFiscal = "NF7101", ComprovanteEntrega = "COMP", CodigoCliente = 7101,
                NomeCliente = "ANA DADOS", DataHoraPedido = new DateTime(2024, 5, 6, 7, 8, 9), medicoTipo = "CRM", medicoNome = "DR X",
                medicoCodigo = 12345, medicoUf = "SP", pedidoStatus = "AGUARDANDOAPROVACAO"
            };
            int id = p.Incluir();
            Assert.True(id > 0);
            // A status with no known label. ListaPedidoStatus is expected to map a known code to
            // its text and an unknown one to itself.
            new PedidoData { NumeroPedido = 7101002, pedidoStatus = "EM SEPARACAO 7101" }.Incluir();

            // The lookup matches on both order number and customer code; the same number with
            // customer 7199 below returns nothing.
            DataRow r = Dados.Uma(new PedidoData { NumeroPedido = 7101001, CodigoCliente = 7101 }.ValidaPedidoCadastrado());
            Assert.Equal(id, Convert.ToInt32(r["pedidoId"]));
            Assert.Equal("71010000000101", r["Cnpj"]);
            Assert.Equal("ANA DADOS", r["NomeCliente"]);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), Convert.ToDateTime(r["DataHoraPedido"]));
            Assert.Equal(12345, Convert.ToInt32(r["medicoCodigo"]));
            Assert.Equal("AGUARDANDOAPROVACAO", r["pedidoStatus"]);
            Assert.Equal(0, new PedidoData { NumeroPedido = 7101001, CodigoCliente = 7199 }.ValidaPedidoCadastrado().Rows.Count);

            // No ERP order has been generated, so pedidoIdGerado is still NULL.
            Assert.Equal(DBNull.Value, Dados.Uma(new PedidoData().VerificaPedidoExisteNoKraft(7101001))["pedidoIdGerado"]);
            Assert.Equal("NF7101", Dados.Uma(new PedidoData().RetonaPedidoParaCancelar(id))["NotaFiscal"]);

            Dictionary<string, string> status = new PedidoData().ListaPedidoStatus();
            Assert.Equal("Aguardando Aprovação", status["AGUARDANDOAPROVACAO"]);
            Assert.Equal("EM SEPARACAO 7101", status["EM SEPARACAO 7101"]);
        }

        /// <summary>
        /// The pending list joins the Epharma customer and the ERP customer by CPF and filters by
        /// order number, CNPJ, state, customer name, customer code, status and date range.
        /// </summary>
        [Fact]
        public void ListarFiltro_e_ListarFiltroExportar_trazem_o_pedido_pendente_com_o_cliente()
        {
            int id = new PedidoData
            {
                NumeroPedido = 7102001, Cnpj = "71020000000102", NomeCliente = "BRUNO", DataHoraPedido = new DateTime(2024, 3, 10, 15, 0, 0),
                medicoUf = "RJ", pedidoStatus = "AGUARDANDOAPROVACAO"
            }.Incluir();
            new ClienteEpharma { pedidoId = id, Cartao = "C7102", CodigoCartao = "7102", Cpf = "71020000001", Nome = "BRUNO FILTRO", NomeCartao = "PLANO 7102", Email = "b@dados.br" }.Incluir();
            // Same CPF as the Epharma customer, so the CPF join supplies clienteIdERP 997102.
            Dados.Ins("ksCliente", "clienteIdERP", 997102, "clienteCPF", "71020000001");

            // "BRUNO FIL" is only the start of the customer name "BRUNO FILTRO", so the name
            // filter matches part of a name. With start and end on the same day, the 15:00 order
            // is still found, so the end date covers the whole day.
            var f = new PedidoData { NomeCliente = "BRUNO FIL", CodigoCliente = 7102, pedidoStatus = "AGUARDANDOAPROVACAO", dtInicio = new DateTime(2024, 3, 10), dtFim = new DateTime(2024, 3, 10) };
            // A null CNPJ skips that filter. "7102000000" is the first ten digits of
            // "71020000000102" and still matches, while another CNPJ returns nothing.
            DataRow r = Dados.Uma(f.ListarFiltro("7102001", null, "RJ"));
            Assert.Equal(id, Convert.ToInt32(Dados.Uma(f.ListarFiltro("7102001", "7102000000", "RJ"))["pedidoId"]));
            Assert.Equal(0, f.ListarFiltro("7102001", "71030000000103", "RJ").Rows.Count);
            Assert.Equal(id, Convert.ToInt32(r["pedidoId"]));
            Assert.Equal(997102, Convert.ToInt32(r["clienteIdERP"]));
            Assert.Equal("PLANO 7102", r["NomeCartao"]);

            // The export returns display column names such as "Convênio" for the card plan name.
            DataRow e = Dados.Uma(new PedidoData { CodigoCliente = 7102, dtInicio = f.dtInicio, dtFim = f.dtFim }.ListarFiltroExportar("7102001", "7102000000", "RJ"));
            Assert.Equal("BRUNO FILTRO", e["Nome"]);
            Assert.Equal("PLANO 7102", e["Convênio"]);
            Assert.Equal("b@dados.br", e["Email"]);

            // Moving the range one day past the order drops it from the list.
            f.dtInicio = f.dtFim = new DateTime(2024, 3, 11);
            Assert.Equal(0, f.ListarFiltro("7102001", null, "RJ").Rows.Count);
            Banco.Exec("UPDATE ksPedidoEpharma SET pedidoAprovado = 1 WHERE pedidoId = @p0", id);   // decided orders leave the list
            Assert.Equal(0, new PedidoData().ListarFiltro("7102001", null, null).Rows.Count);
        }

        /// <summary>
        /// The overloads that take a SqlCommand use its connection and transaction. The committed
        /// order is found afterwards and the rolled-back order 7103002 is not, so they write
        /// nothing outside the caller's transaction.
        /// </summary>
        [Fact]
        public void Incluir_com_SqlCommand_grava_na_transacao_do_chamador()
        {
            // This customer is inserted only to get a clienteId for the contact and address below.
            int cli = new ClienteEpharma { pedidoId = 0, Nome = "CLIENTE 7103" }.Incluir();
            int id;
            using (var c = new SqlConnection(Dados.Conexao))
            {
                c.Open();
                using (SqlTransaction tx = c.BeginTransaction())
                {
                    var cmd = new SqlCommand { Connection = c, Transaction = tx };
                    var p = new PedidoData { NumeroPedido = 7103001, Cnpj = "71030000000103", DataHoraPedido = new DateTime(2024, 1, 2, 3, 4, 5), medicoUf = "BA" };
                    p.Incluir(cmd);
                    // Incluir(cmd) puts the generated id in pedidoId instead of returning it.
                    id = p.pedidoId;
                    new PedidoItemData { pedidoId = id, Produto = "DIPIRONA", Ean = "7891000710301", Termolabil = "N", Quantidade = 2 }.Incluir(cmd);
                    new ClienteContatoEpharma { clienteId = cli, DDD = "71", Numero = "988887103", Tipo = 2 }.Incluir(cmd);
                    new ClienteEnderecoEpharma { clienteId = cli, Logradouro = "RUA 7103", Numero = "10", Bairro = "CENTRO", Cidade = "SALVADOR", Cep = "40000000", Uf = "BA", Complemento = "AP 1", Referencia = "PRACA" }.Incluir(cmd);
                    tx.Commit();
                }
                using (SqlTransaction tx = c.BeginTransaction())
                {
                    new PedidoData { NumeroPedido = 7103002 }.Incluir(new SqlCommand { Connection = c, Transaction = tx });
                    tx.Rollback();
                }
            }
            Assert.True(id > 0);
            DataRow p1 = Dados.Uma(new PedidoData { NumeroPedido = 7103001 }.ValidaPedidoCadastrado());
            Assert.Equal(id, Convert.ToInt32(p1["pedidoId"]));
            Assert.Equal("BA", p1["medicoUf"]);
            Assert.Equal(0, new PedidoData { NumeroPedido = 7103002 }.ValidaPedidoCadastrado().Rows.Count);

            DataRow i = Dados.Uma(new PedidoItemData { pedidoId = id }.ListarFiltro());
            Assert.Equal("DIPIRONA", i["Produto"]);
            Assert.Equal(2, Convert.ToInt32(i["quantidade"]));
            DataRow t = Dados.Uma(new ClienteContatoEpharma { clienteId = cli }.ListarFiltro());
            Assert.Equal("988887103", t["Numero"]);
            Assert.Equal(2, Convert.ToInt32(t["Tipo"]));
            DataRow e = Dados.Uma(new ClienteEnderecoEpharma { clienteId = cli }.ListarFiltro());
            Assert.Equal("RUA 7103", e["Logradouro"]);
            Assert.Equal("PRACA", e["Referencia"]);
        }

        /// <summary>
        /// Each update returns true on success and writes its fields into ksPedidoEpharma by
        /// pedidoId. AlterarPedidoAprovacao also stores pedidoIdGerado, which ReprovadoPedido
        /// leaves alone.
        /// </summary>
        [Fact]
        public void Aprovacao_e_finalizacao_gravam_os_valores_no_pedido_Epharma()
        {
            int id = new PedidoData { NumeroPedido = 7104001, pedidoStatus = "AGUARDANDOAPROVACAO" }.Incluir();
            const string sql = "SELECT * FROM ksPedidoEpharma WHERE pedidoId = @p0";

            Assert.True(new PedidoData { pedidoId = id, pedidoAprovado = false, usuarioAprovacao = "ANA", DataAprovacao = new DateTime(2024, 4, 1, 10, 0, 0), pedidoStatus = "REPROVADO" }.ReprovadoPedido());
            DataRow r = Dados.Banco1(sql, id);
            Assert.False(Convert.ToBoolean(r["pedidoAprovado"]));
            Assert.Equal("ANA", r["usuarioAprovacao"]);
            Assert.Equal(new DateTime(2024, 4, 1, 10, 0, 0), Convert.ToDateTime(r["DataAprovacao"]));
            Assert.Equal("REPROVADO", r["pedidoStatus"]);

            Assert.True(new PedidoData { pedidoId = id, pedidoAprovado = true, usuarioAprovacao = "BIA", DataAprovacao = new DateTime(2024, 4, 2, 11, 0, 0), pedidoIdGerado = 710401, pedidoStatus = "APROVADO" }.AlterarPedidoAprovacao());
            r = Dados.Banco1(sql, id);
            Assert.True(Convert.ToBoolean(r["pedidoAprovado"]));
            Assert.Equal("BIA", r["usuarioAprovacao"]);
            Assert.Equal(new DateTime(2024, 4, 2, 11, 0, 0), Convert.ToDateTime(r["DataAprovacao"]));
            Assert.Equal(710401, Convert.ToInt32(r["pedidoIdGerado"]));
            Assert.Equal("APROVADO", r["pedidoStatus"]);

            Assert.True(new PedidoData { pedidoId = id, pedidoIdGerado = 710401, pedidoFinalizado = true, pedidoFinalizadoData = new DateTime(2024, 4, 3, 12, 0, 0) }.FinalizarPedido());
            r = Dados.Banco1(sql, id);
            Assert.True(Convert.ToBoolean(r["pedidoFinalizado"]));
            Assert.Equal(new DateTime(2024, 4, 3, 12, 0, 0), Convert.ToDateTime(r["pedidoFinalizadoData"]));
        }

        /// <summary>
        /// These updates write to the ERP table ksPedido, not to ksPedidoEpharma, each as a flag
        /// with its date.
        /// </summary>
        [Fact]
        public void Atualizacoes_de_status_gravam_os_valores_no_pedido_do_ERP()
        {
            Dados.Ins("ksPedido", "pedidoId", 710501, "pedidoIdGerado", 7105011, "pedidoSituacao", "FATURADO");
            const string sql = "SELECT * FROM ksPedido WHERE pedidoId = 710501";
            DateTime d1 = new DateTime(2024, 6, 1, 8, 0, 0), d2 = d1.AddDays(1), d3 = d1.AddDays(2), d4 = d1.AddDays(3), d5 = d1.AddDays(4);

            Assert.True(new PedidoData { pedidoId = 710501, pedidoIdGerado = 7105011, pedidoFaturado = true, pedidoFaturadoData = d1 }.FaturarPedido());
            Assert.True(new PedidoData { pedidoId = 710501, IntegracaoEPharmaErroVenda = true }.MarcaVendaPedidoNovoDiaErro());
            DataRow r = Dados.Banco1(sql);
            Assert.True(Convert.ToBoolean(r["pedidoFaturado"]));
            Assert.Equal(d1, Convert.ToDateTime(r["pedidoFaturadoData"]));
            Assert.True(Convert.ToBoolean(r["IntegracaoEPharmaErroVenda"]));
            // Marking the sale error leaves the Epharma-finalized flag NULL.
            Assert.Equal(DBNull.Value, r["pedidoEPharmaFinalizado"]);

            // Clearing the error sets IntegracaoEPharmaErroVenda back to NULL and also sets
            // pedidoEPharmaFinalizado and pedidoEpharmaDeliveryAguadComp to true.
            Assert.True(new PedidoData { pedidoId = 710501 }.DesmarcaVendaPedidoNovoDiaErro());
            r = Dados.Banco1(sql);
            Assert.Equal(DBNull.Value, r["IntegracaoEPharmaErroVenda"]);
            Assert.True(Convert.ToBoolean(r["pedidoEPharmaFinalizado"]));
            Assert.True(Convert.ToBoolean(r["pedidoEpharmaDeliveryAguadComp"]));

            Assert.True(new PedidoData { pedidoId = 710501, pedidoEPharmaFinalizado = false, pedidoEPharmaFinalizaData = d2 }.FinalizarPedidoNovoDia());
            Assert.True(new PedidoData { pedidoId = 710501, pedidoEpharmaDeliveryAguadComp = false, pedidoEpharmaDeliveryAguadCompData = d3 }.AtualizaStatusCanhoto());
            Assert.True(new PedidoData { pedidoId = 710501, pedidoCancelado = true, pedidoCanceladoData = d4 }.CancelarPedidoFuncional());
            Assert.True(new PedidoData { pedidoId = 710501, pedidoEPharmaCancelado = true, pedidoEPharmaCanceladoData = d5 }.CancelarPedidoEpharma());
            r = Dados.Banco1(sql);
            Assert.False(Convert.ToBoolean(r["pedidoEPharmaFinalizado"]));
            Assert.Equal(d2, Convert.ToDateTime(r["pedidoEPharmaFinalizaData"]));
            Assert.False(Convert.ToBoolean(r["pedidoEpharmaDeliveryAguadComp"]));
            Assert.Equal(d3, Convert.ToDateTime(r["pedidoEpharmaDeliveryAguadCompData"]));
            Assert.True(Convert.ToBoolean(r["pedidoCancelado"]));
            Assert.Equal(d4, Convert.ToDateTime(r["pedidoCanceladoData"]));
            Assert.True(Convert.ToBoolean(r["pedidoEPharmaCancelado"]));
            Assert.Equal(d5, Convert.ToDateTime(r["pedidoEPharmaCanceladoData"]));
        }

        /// <summary>
        /// The billed queues join the order with its invoice and return series, number and
        /// establishment.
        /// </summary>
        [Fact]
        public void Filas_de_faturados_trazem_o_pedido_com_a_nota()
        {
            Dados.PedidoFaturado(710601, 7106001);
            // An order already closed with Epharma, which the open queue must leave out.
            Dados.PedidoFaturado(710602, 7106002, "pedidoEPharmaFinalizado", true);
            var p = new PedidoData();

            // Spaces around a listed id are accepted; a comma-separated list returns one row per
            // order.
            DataRow r = Dados.Uma(p.RetonaPedidosFaturadosExec(" 710601 "));
            Assert.Equal("NF710601", r["nr_nota_fis"]);
            Assert.Equal("S710601", r["serie"]);
            Assert.Equal("E710601", r["cod_estabel"]);
            Assert.Equal(2, p.RetonaPedidosFaturadosExec("710601,710602").Rows.Count);

            DataTable fila = p.RetonaPedidosFaturados();
            Assert.Equal("NF710601", Dados.Uma(fila, "pedidoId = 710601")["nr_nota_fis"]);
            Assert.Equal(0, Dados.Conta(fila, "pedidoId = 710602"));   // already closed with Epharma

            // The overload with a pedidoId looks up one order and returns the Epharma order number
            // with it.
            r = Dados.Uma(new PedidoData { pedidoId = 710601 }.RetonaPedidosFaturados2());
            Assert.Equal(7106001, Convert.ToInt32(r["NumeroPedido"]));
            Assert.Equal("NF710601", r["nr_nota_fis"]);

            r = Dados.Uma(new PedidoData { pedidoId = 710601 }.RetonarNotasPorPedido());
            Assert.Equal("NF710601", r["nr_nota_fis"]);
            Assert.Equal("S710601", r["serie"]);
        }

        /// <summary>
        /// The resend queue must hold the order with the sale error and leave out the cancelled
        /// one, and the cancelled queue the reverse.
        /// </summary>
        [Fact]
        public void Filas_de_reenvio_e_de_cancelados_trazem_os_pedidos_certos()
        {
            Dados.PedidoFaturado(710701, 7107001, "PharmaSystemCartaoNro", "PS7107", "IntegracaoEPharmaErroVenda", true);
            Dados.PedidoFaturado(710702, 7107002, "pedidoSituacao", "CANCELADO");
            // RetonaPedidosCanceladosDelivery reads this log table. The row is found by its
            // message because its order number is not unique to this test.
            Dados.Ins("garroNoLogTransacao", "NumeroPedido", "594795", "Mensagem", "CANCELADO 7107");
            var p = new PedidoData();

            DataTable enviar = p.RetonaPedidosEnviar();
            DataRow r = Dados.Uma(enviar, "pedidoId = 710701");
            // MedicoEpharma joins CRM, UF and council with '|'.
            Assert.Equal("C710701|MG|CRM", r["MedicoEpharma"]);
            Assert.Equal("NF710701", r["nr_nota_fis"]);
            Assert.Equal(7107001, Convert.ToInt32(r["NumeroPedido"]));
            Assert.Equal(0, Dados.Conta(enviar, "pedidoId = 710702"));

            DataTable cancelados = p.RetonaPedidosCancelados();
            r = Dados.Uma(cancelados, "pedidoId = 710702");
            Assert.Equal("CANCELADO", r["pedidoSituacao"]);
            Assert.Equal(7107002, Convert.ToInt32(r["NumeroPedido"]));
            Assert.Equal(0, Dados.Conta(cancelados, "pedidoId = 710701"));

            Assert.Equal("594795", Dados.Uma(p.RetonaPedidosCanceladosDelivery(), "Mensagem = 'CANCELADO 7107'")["NumeroPedido"]);
        }

        /// <summary>
        /// Both orders are delivery orders; only 710802 is already closed with Epharma, which
        /// decides which queues include it.
        /// </summary>
        [Fact]
        public void Filas_de_delivery_trazem_pedido_nota_NSU_medico_e_cartao()
        {
            int ep = Dados.PedidoFaturado(710801, 7108001, "pedidoEpharmaDelivery", true, "pedidoDataEntregaPrevista", new DateTime(2024, 7, 8));
            Dados.PedidoFaturado(710802, 7108002, "pedidoEpharmaDelivery", true, "pedidoEPharmaFinalizado", true);
            var p = new PedidoData();

            DataRow r = Dados.Uma(p.RetonaPedidosEnviarDelivery("7108001"));
            Assert.Equal(710801, Convert.ToInt32(r["pedidoId"]));
            // The NSU is 710801 + 5, as PedidoFaturado sets it.
            Assert.Equal(710806, Convert.ToInt32(r["pedidoEpharmaNSU"]));
            Assert.Equal("C710801|MG|CRM", r["MedicoEpharma"]);
            Assert.Equal("CNPJ710801", r["CNPJ"]);
            Assert.Equal("CART710801", r["Cartao"]);
            Assert.Equal("NF710801", r["nr_nota_fis"]);
            Assert.Equal("PRJ710801", r["pedidoEPharmaProjeto"]);
            Assert.Equal(new DateTime(2024, 7, 8), Convert.ToDateTime(r["pedidoDataEntregaPrevista"]));

            DataTable fat = p.RetonaPedidosDeliveryFaturados("7108001,7108002");
            Assert.Equal(2, fat.Rows.Count);
            Assert.Equal("CART710802", Dados.Uma(fat, "pedidoId = 710802")["Cartao"]);   // PED.pedidoId, then kpe.pedidoId1

            DataTable pendentes = p.RetonaPedidosFaturadosDelivery();
            r = Dados.Uma(pendentes, "pedidoId = 710801");
            Assert.Equal(710806, Convert.ToInt32(r["pedidoEpharmaNSU"]));
            Assert.Equal("C710801|MG|CRM", r["MedicoEpharma"]);
            // The closed order 710802 is left out of the pending delivery queue and out of the
            // cupom queue.
            Assert.Equal(0, Dados.Conta(pendentes, "pedidoId = 710802"));
            DataTable cupom = p.RetonaPedidosFaturadosDeliveryCupom();
            Assert.Equal("NF710801", Dados.Uma(cupom, "pedidoId = 710801")["nr_nota_fis"]);
            Assert.Equal(0, Dados.Conta(cupom, "pedidoId = 710802"));

            r = Dados.Uma(new PedidoData { pedidoId = 710801 }.RetonaPedidosFaturadosDelivery2());
            Assert.Equal(7108001, Convert.ToInt32(r["NumeroPedido"]));
            Assert.Equal(710806, Convert.ToInt32(r["pedidoEpharmaNSU"]));

            r = Dados.Uma(p.RetonaNSUPedido("7108001"));
            // Here the NSU comes back as the stored string "710806", not as a number.
            Assert.Equal("710806", r["pedidoEpharmaNSU"]);
            Assert.Equal("S710801", r["serie"]);
            Assert.Equal("NF710801", r["nr_nota_fis"]);

            r = Dados.Uma(p.RetonaPedidosFaturadosDeliverySemComprovante("7108001"));   // asked for: sent even though not closed
            Assert.Equal(710801, Convert.ToInt32(r["pedidoIdKraft"]));
            // In this result pedidoId is the Epharma order id and pedidoIdKraft the ERP id.
            Assert.Equal(ep, Convert.ToInt32(r["pedidoId"]));
            Assert.Equal(710806, Convert.ToInt32(r["NumeroAutorizacao"]));
            // With an empty list the query returns orders already closed with Epharma (710802,
            // NumeroAutorizacao 710807, its NSU) and leaves out the open 710801; only an explicit
            // list brings in open orders.
            DataTable semComprovante = p.RetonaPedidosFaturadosDeliverySemComprovante("");
            Assert.Equal(710807, Convert.ToInt32(Dados.Uma(semComprovante, "pedidoIdKraft = 710802")["NumeroAutorizacao"]));
            Assert.Equal(0, Dados.Conta(semComprovante, "pedidoIdKraft = 710801"));
        }
    }

    /// <summary>Jobs 19-21: PedidoItemData, the Epharma customer tables and the ERP customer.</summary>
    public class DadosClienteItemTests
    {
        /// <summary>
        /// Incluir returns the number of rows inserted. Incluirchave stores the invoice key in
        /// ksChaveNF under the item's pedidoId.
        /// </summary>
        [Fact]
        public void PedidoItem_Incluir_ListarFiltro_e_Incluirchave()
        {
            var it = new PedidoItemData { pedidoId = 710901, Produto = "AMOXICILINA", Ean = "7891000710901", Termolabil = "S", Quantidade = 3 };
            Assert.Equal(1, it.Incluir());   // the rows inserted
            Assert.Equal(1, it.Incluirchave("35240571090100000000550010000710901000710901"));

            DataRow r = Dados.Uma(new PedidoItemData { pedidoId = 710901 }.ListarFiltro());
            Assert.Equal("AMOXICILINA", r["Produto"]);
            Assert.Equal("7891000710901", r["Ean"]);
            Assert.Equal("S", r["Termolabil"]);
            Assert.Equal(3, Convert.ToInt32(r["quantidade"]));
            Assert.Equal("35240571090100000000550010000710901000710901", Dados.Banco1("SELECT ChaveNF FROM ksChaveNF WHERE pedidoId = 710901")["ChaveNF"]);
        }

        [Fact]
        public void PedidoItem_lista_os_itens_do_ERP_e_os_produtos_Epharma()
        {
            // Two ERP items on one order, but only IT7110A is flagged for Epharma and mapped in
            // garroNoProduto.
            Dados.Ins("KsPedidoItem", "pedidoId", 711001, "itemId", "IT7110A", "pedidoItemSeq", 1, "pedidoItemQuantidade", 2, "itemIntegraEPharma", true, "pedidoEpharmaNSU", "711001");
            Dados.Ins("KsPedidoItem", "pedidoId", 711001, "itemId", "IT7110B", "pedidoItemSeq", 2, "pedidoItemQuantidade", 1, "itemIntegraEPharma", false);
            Dados.Ins("KsItem", "itemId", "IT7110A", "itemDescricao", "ITEM A 7110", "itemInfComplementar", "7891000711001");
            Dados.Ins("KsItem", "itemId", "IT7110B", "itemDescricao", "ITEM B 7110", "itemInfComplementar", "7891000711002");
            Dados.Ins("garroNoProduto", "itemId", "IT7110A", "codigoConvenio", 5, "EAN", "7891000711001", "ePharmaProdutoId", 71100);

            // ListaItensPedido returns every item of the order, flagged or not.
            DataTable itens = new PedidoItemData { pedidoId = 711001 }.ListaItensPedido();
            Assert.Equal(2, itens.Rows.Count);
            Assert.Equal("711001", Dados.Uma(itens, "itemId = 'IT7110A'")["pedidoEpharmaNSU"]);

            DataRow r = Dados.Uma(new PedidoItemData { pedidoId = 711001, Ean = "7891000711001" }.ListaItensPedidoEan());
            Assert.Equal("ITEM A 7110", r["itemDescricao"]);
            Assert.Equal(2m, Convert.ToDecimal(r["pedidoItemQuantidade"]));
            Assert.Equal(0, new PedidoItemData { pedidoId = 711001, Ean = "7891000711002" }.ListaItensPedidoEan().Rows.Count);   // not an Epharma item

            // ValidaProdutoIntegraEPharma finds the product through garroNoProduto; an item with
            // no mapping returns no rows.
            Assert.Equal(71100, Convert.ToInt32(Dados.Uma(new PedidoItemData { itemId = "IT7110A" }.ValidaProdutoIntegraEPharma())["ePharmaProdutoId"]));
            Assert.Equal(0, new PedidoItemData { itemId = "IT7110B" }.ValidaProdutoIntegraEPharma().Rows.Count);
        }

        [Fact]
        public void ClienteEpharma_contato_e_endereco_Incluir_e_ListarFiltro()
        {
            // Incluir returns the new clienteId, which the contact and address use as their key.
            int cli = new ClienteEpharma { pedidoId = 711101, Cartao = "CART7111", CodigoCartao = "7111", Cpf = "71110000001", Matricula = "M7111", Nome = "CARLA", NomeCartao = "PLANO 7111", Email = "c@dados.br" }.Incluir();
            Assert.True(cli > 0);
            new ClienteContatoEpharma { clienteId = cli, DDD = "21", Numero = "988887111", Tipo = 1 }.Incluir();
            new ClienteEnderecoEpharma { clienteId = cli, Logradouro = "AV 7111", Numero = "200", Bairro = "TIJUCA", Cidade = "RIO", Cep = "20500000", Uf = "RJ" }.Incluir();

            DataRow r = Dados.Uma(new ClienteEpharma { pedidoId = 711101 }.ListarFiltro());
            Assert.Equal(cli, Convert.ToInt32(r["clienteId"]));
            Assert.Equal("CART7111", r["Cartao"]);
            Assert.Equal("71110000001", r["Cpf"]);
            Assert.Equal("M7111", r["Matricula"]);
            Assert.Equal("c@dados.br", r["Email"]);
            r = Dados.Uma(new ClienteContatoEpharma { clienteId = cli }.ListarFiltro());
            Assert.Equal("21", r["DDD"]);
            Assert.Equal("988887111", r["Numero"]);
            r = Dados.Uma(new ClienteEnderecoEpharma { clienteId = cli }.ListarFiltro());
            Assert.Equal("AV 7111", r["Logradouro"]);
            Assert.Equal("20500000", r["Cep"]);
            Assert.Equal("RJ", r["Uf"]);
            // A field left unset is stored as NULL.
            Assert.Equal(DBNull.Value, r["Complemento"]);
        }

        /// <summary>
        /// IncluirCliente fills clienteId. The customer is then found by CPF through ClienteExiste,
        /// RetornarIdCliente (0 when not found) and ObterPorCpfCnpj.
        /// </summary>
        [Fact]
        public void IncluirCliente_e_AlterarCliente_gravam_o_cliente_do_ERP_que_as_consultas_acham()
        {
            ClienteEpharma c = Dados.ClienteErp("71120000001");
            Assert.False(c.ClienteExiste());
            Assert.True(c.IncluirCliente());
            int id = c.clienteId;
            Assert.True(id > 0);
            Assert.True(c.ClienteExiste());
            Assert.Equal(id, new ClienteEpharma { clienteCPF = "71120000001" }.RetornarIdCliente());
            Assert.Equal(0, new ClienteEpharma { clienteCPF = "71129999999" }.RetornarIdCliente());
            var o = new ClienteEpharma { clienteTipoPessoa = "F", clienteCPF = "71120000001" };
            Assert.True(o.ObterPorCpfCnpj());
            Assert.Equal(id, o.clienteId);

            const string sql = "SELECT * FROM ksCliente WHERE clienteId = @p0";
            DataRow r = Dados.Banco1(sql, id);
            Assert.Equal("Maria Dados", r["clienteRazaoSocial"]);
            // The short name is the first three letters of the company name plus the id padded to
            // 9 digits: id 42 gives "Mar000000042". The matrix name gets the same value.
            Assert.Equal("Mar" + id.ToString().PadLeft(9, '0'), r["clienteNomeAbreviado"]);
            Assert.Equal("Mar" + id.ToString().PadLeft(9, '0'), r["clienteNomeMatriz"]);
            Assert.Equal("CPDADOS", r["condicaoPagamentoId"]);
            Assert.Equal(7100, Convert.ToInt32(r["medicoId"]));
            Assert.Equal(new DateTime(2010, 1, 2), Convert.ToDateTime(r["clienteRGDataEmissao"]));
            Assert.Equal(7, Convert.ToInt32(r["periodoAtraso"]));
            ClienteEpharma curto = Dados.ClienteErp("71120000002");
            curto.clienteRazaoSocial = "Jo";   // shorter than the short name's three letters
            Assert.True(curto.IncluirCliente());
            // A company name shorter than three letters is used whole: "Jo" with id 42 gives
            // "Jo000000042".
            Assert.Equal("Jo" + curto.clienteId.ToString().PadLeft(9, '0'), Dados.Banco1(sql, curto.clienteId)["clienteNomeAbreviado"]);

            c.clienteRazaoSocial = "Maria Alterada";
            c.clienteRG = "654321";
            c.usuarioAlteracao = "caixa";
            Assert.True(c.AlterarCliente());
            r = Dados.Banco1(sql, id);
            // AlterarCliente stores the name and user in upper case and sets clienteAlterado and
            // dataAlteracao, while IncluirCliente kept "Maria Dados" as typed.
            Assert.Equal("MARIA ALTERADA", r["clienteRazaoSocial"]);
            Assert.Equal("654321", r["clienteRG"]);
            Assert.Equal("CAIXA", r["usuarioAlteracao"]);
            Assert.True(Convert.ToBoolean(r["clienteAlterado"]));
            Assert.NotEqual(DBNull.Value, r["dataAlteracao"]);
        }

        /// <summary>
        /// The command overloads read and write inside the caller's transaction, and ExisteEndereco
        /// checks ksClienteEndereco by address type, with a command or through its own connection.
        /// </summary>
        [Fact]
        public void Cliente_do_ERP_na_transacao_do_chamador_e_ExisteEndereco()
        {
            ClienteEpharma c = Dados.ClienteErp("71130000001");
            // Lower-case "j" is read back as "J".
            c.clienteTipoPessoa = "j";
            c.clienteCnpj = "71130000000113";
            c.clienteRazaoSocial = "Farmacia 7113";
            int id;
            using (var cn = new SqlConnection(Dados.Conexao))
            {
                cn.Open();
                using (SqlTransaction tx = cn.BeginTransaction())
                {
                    var cmd = new SqlCommand { Connection = cn, Transaction = tx };
                    Assert.True(c.Incluir(cmd));
                    id = c.clienteId;
                    c.clienteRazaoSocial = "Farmacia Nova 7113";
                    c.clienteStatus = "ATIVO";
                    Assert.True(c.Alterar(cmd));
                    var lido = new ClienteEpharma { clienteId = id };
                    Assert.True(lido.ObterPorId(cmd));
                    Assert.Equal("FARMACIA NOVA 7113", lido.clienteRazaoSocial);
                    Assert.Equal("ATIVO", lido.clienteStatus);
                    Assert.Equal("J", lido.clienteTipoPessoa);
                    // The short name comes back in upper case: "FAR" plus the id padded to 9
                    // digits.
                    Assert.Equal("FAR" + id.ToString().PadLeft(9, '0'), lido.clienteNomeAbreviado);
                    // ObterPorId returns false when no row has that id.
                    Assert.False(new ClienteEpharma { clienteId = -7113 }.ObterPorId(cmd));
                    tx.Commit();
                }
                // The address is inserted after the commit through Banco's own connection, so it
                // is visible to both ExisteEndereco forms.
                Dados.Ins("ksClienteEndereco", "clienteId", id, "tipoEnderecoId", "ENT", "ufId", "SP", "clienteEnderecoCidade", "SANTOS");
                var comCmd = new ClienteEpharma { clienteId = id };
                Assert.True(comCmd.ExisteEndereco(new SqlCommand { Connection = cn }, "ENT"));
                Assert.False(comCmd.ExisteEndereco(new SqlCommand { Connection = cn }, "COB"));
            }
            Assert.True(new ClienteEpharma { clienteId = id }.ExisteEndereco("ENT"));
            Assert.False(new ClienteEpharma { clienteId = id }.ExisteEndereco("COB"));
            var o = new ClienteEpharma { clienteTipoPessoa = "J", clienteCnpj = "71130000000113" };
            Assert.True(o.ObterPorCpfCnpj());
            Assert.Equal(id, o.clienteId);
        }

        [Fact]
        public void Consultas_de_medico_do_cliente()
        {
            // The doctor's CRM is stored padded to six digits; the customer below holds the
            // unpadded "7114".
            Dados.Ins("ksMedico", "medicoId", 711401, "medicoNome", "DR 7114", "medicoCRM", "007114", "medicoUFidCRM", "PR", "medicoConsProfissional", "CRO", "representanteId", "REP7114");
            // The default doctor 000001/SP is created only if no row has that CRM and UF, so
            // repeated runs do not duplicate it.
            if (Banco.Consulta("SELECT 1 FROM ksMedico WHERE medicoCRM = '000001' AND medicoUFidCRM = 'SP'").Rows.Count == 0)
                Dados.Ins("ksMedico", "medicoId", 711400, "medicoCRM", "000001", "medicoUFidCRM", "SP", "medicoConsProfissional", "CRM");
            Dados.Ins("ksCliente", "clienteCPF", "71140000001", "medicoCRM", "7114", "medicoUFidCRM", "PR");
            int cli = Convert.ToInt32(Dados.Banco1("SELECT clienteId FROM ksCliente WHERE clienteCPF = '71140000001'")["clienteId"]);

            var c = new ClienteEpharma();
            Assert.Equal("711401", c.RetornaMedicoId("007114", "PR"));
            Assert.Equal("CRO", c.RetornaMedicoConsProfissional(711401));
            Assert.Equal("REP7114", new ClienteEpharma { medicoId = "711401" }.ObterRepresentante());
            // BuscaMedicoCRMCliente joins the customer's CRM and UF as stored ("7114" + "PR"); an
            // unknown customer gets the default "000001SP".
            Assert.Equal("7114PR", c.BuscaMedicoCRMCliente(cli));
            Assert.Equal("000001SP", c.BuscaMedicoCRMCliente(-7114));
            Assert.Equal("", c.RetornaMedicoId("997114", "PR"));   // no such doctor: empty, as on the other failures
            Assert.Equal("", c.RetornaMedicoConsProfissional(-7114));
            Assert.Equal("", new ClienteEpharma { medicoId = "-7114" }.ObterRepresentante());

            var d = new ClienteEpharma { clienteCPF = "71140000001" };
            d.DefinirMedicoCRM();   // the customer's CRM, padded to 6 digits
            Assert.Equal(new[] { "007114", "PR", "711401", "CRO" }, new[] { d.medicoCRM, d.medicoUFidCRM, d.medicoId, d.medicoConsProfissional });
            var e = new ClienteEpharma();
            // Given a doctor id, DefinirMedicoCRM fills the same four fields as the CPF form
            // above.
            e.DefinirMedicoCRM("711401");
            Assert.Equal(new[] { "007114", "PR", "711401", "CRO" }, new[] { e.medicoCRM, e.medicoUFidCRM, e.medicoId, e.medicoConsProfissional });
            var semCliente = new ClienteEpharma { clienteCPF = "71149999999" };
            semCliente.DefinirMedicoCRM();   // no customer: the default doctor
            Assert.Equal(new[] { "000001", "SP", c.RetornaMedicoId("000001", "SP") }, new[] { semCliente.medicoCRM, semCliente.medicoUFidCRM, semCliente.medicoId });

            using (var cn = new SqlConnection(Dados.Conexao))
            {
                cn.Open();
                // AlterarMedicoCRM takes the CRM, UF, doctor id and customer id as strings and
                // returns true once the row is written.
                Assert.True(c.AlterarMedicoCRM(new SqlCommand { Connection = cn }, "007114", "PR", "711401", cli.ToString()));
            }
            DataRow r = Dados.Banco1("SELECT * FROM ksCliente WHERE clienteId = @p0", cli);
            Assert.Equal("007114", r["medicoCRM"]);
            Assert.Equal(711401, Convert.ToInt32(r["medicoId"]));
            // The council is stored as "CRM" here, whatever the doctor's own record says; the user
            // is WEBUSER and the status IMPLANTADO.
            Assert.Equal("CRM", r["medicoConsProfissional"]);
            Assert.Equal("WEBUSER", r["usuarioAlteracao"]);
            Assert.Equal("IMPLANTADO", r["clienteStatus"]);
            Assert.True(Convert.ToBoolean(r["clienteAlterado"]));
        }
    }

    /// <summary>Jobs 22-24: ConvenioEpharma, LogIntegracao, LogEpharma, LogOperacoes, GravaAquivo.</summary>
    public class DadosConvenioLogTests
    {
        /// <summary>
        /// Deletar with an establishment removes only that establishment's agreements, so 711501
        /// from establishment 7114 survives the first delete.
        /// </summary>
        [Fact]
        public void Convenio_Incluir_InsertBulkCopy_ListarFiltro_e_Deletar()
        {
            Assert.True(new ConvenioEpharma { CodigoConvenio = 711501, NomeConvenio = "CONV INCLUIDO", TipoReceita = 1, TipoConvenio = 2, TipoTabelaPreco = 3, estabelecimentoId = 7114 }.Incluir());
            DataRow r = Dados.Uma(new ConvenioEpharma { estabelecimentoId = 7114 }.ListarFiltro());
            Assert.Equal("CONV INCLUIDO", r["NomeConvenio"]);
            Assert.Equal(3, Convert.ToInt32(r["TipoTabelaPreco"]));

            // InsertBulkCopy loads the table into the named table and returns true when it
            // succeeds.
            Assert.True(new ConvenioEpharma().InsertBulkCopy(Dados.Convenios(7115, 711502, 711503), "ksConvenioEpharma"));
            DataTable doEstab = new ConvenioEpharma { estabelecimentoId = 7115 }.ListarFiltro();
            Assert.Equal(2, doEstab.Rows.Count);
            Assert.Equal("CONV 711503", Dados.Uma(doEstab, "CodigoConvenio = 711503")["NomeConvenio"]);

            Assert.True(new ConvenioEpharma { estabelecimentoId = 7115 }.Deletar());
            Assert.Equal(0, new ConvenioEpharma { estabelecimentoId = 7115 }.ListarFiltro().Rows.Count);
            Assert.Equal(1, Dados.Conta(new ConvenioEpharma().ListarFiltro(), "CodigoConvenio = 711501"));

            // This empties ksConvenioEpharma for every test that runs after it.
            Assert.True(new ConvenioEpharma().Deletar());   // no establishment: every agreement
            Assert.Equal(0, new ConvenioEpharma().ListarFiltro().Rows.Count);
        }

        /// <summary>
        /// ListarLog reads a log by its pedidoId, and ListarLogVenda by order number and
        /// transaction code.
        /// </summary>
        [Fact]
        public void LogIntegracao_Incluir_ListarLog_e_ListarLogVenda()
        {
            int ep = new PedidoData { NumeroPedido = 7116001 }.Incluir();
            // The log's pedidoId 711601 is the ERP id this UPDATE puts in the Epharma order's
            // pedidoIdGerado.
            Banco.Exec("UPDATE ksPedidoEpharma SET pedidoIdGerado = 711601 WHERE pedidoId = @p0", ep);
            new LogIntegracao
            {
                pedidoId = 711601, pedidoIdDelivery = 7116, TipoTransacao = "VENDA", Transacao = "0200", NumeroCartao = "CART7116",
                CodigoProcessamento = "002000", NSUPos = "1", CodigoResposta = "00", Mensagem = "APROVADA", NSUHost = "7116000",
                xmlEnvio = "<envio/>", xmlResposta = "<resposta/>", itemId = "IT7116", PrecoVendaEnviado = 12.34m, usuarioId = "caixa",
                DataInclusao = new DateTime(2024, 8, 1, 9, 0, 0), CupomImpresso = "CUPOM", NumeroPedido = "7116001", Action = "Venda"
            }.Incluir();

            DataRow r = Dados.Uma(new LogIntegracao { pedidoId = 711601 }.ListarLog());
            Assert.Equal("7116000", r["NSUHost"]);
            Assert.Equal("APROVADA", r["Mensagem"]);
            Assert.Equal(12.34m, Convert.ToDecimal(r["PrecoVendaEnviado"]));
            Assert.Equal(new DateTime(2024, 8, 1, 9, 0, 0), Convert.ToDateTime(r["DataInclusao"]));
            Assert.Equal(7116001, Convert.ToInt32(r["NumeroPedido2"]));

            r = Dados.Uma(new LogIntegracao { NumeroPedido = "7116001", Transacao = "0200" }.ListarLogVenda());
            Assert.Equal("CUPOM", r["CupomImpresso"]);
            Assert.Equal("<envio/>", r["xmlEnvio"]);
            Assert.Equal(7116, Convert.ToInt32(r["pedidoIdDelivery"]));
            Assert.Equal("Venda", r["Action"]);
            // The same order under transaction code 0400 returns nothing, so the transaction code
            // is part of the filter.
            Assert.Equal(0, new LogIntegracao { NumeroPedido = "7116001", Transacao = "0400" }.ListarLogVenda().Rows.Count);
        }

        /// <summary>
        /// The overload without an order number stores NumeroPedido as NULL.
        /// </summary>
        [Fact]
        public void LogEpharma_SalvarLog_grava_as_duas_formas()
        {
            LogEpharma.SalvarLog("<entrada a='7117'/>", "<retorno>7117 sem pedido</retorno>");
            LogEpharma.SalvarLog("7117001", "<entrada/>", "<retorno>7117 com pedido</retorno>");

            DataRow r = Dados.Banco1("SELECT * FROM ksLogEpharma WHERE xmlRetorno = '<retorno>7117 sem pedido</retorno>'");
            // Single quotes in the entry XML are replaced by spaces: "<entrada a='7117'/>" is
            // stored as "<entrada a= 7117 />".
            Assert.Equal("<entrada a= 7117 />", r["xmlEntrada"]);
            Assert.Equal(DBNull.Value, r["NumeroPedido"]);
            // dataLog is set when the row is written, so it is checked only to within five minutes
            // of now.
            Assert.True(Math.Abs((Convert.ToDateTime(r["dataLog"]) - DateTime.Now).TotalMinutes) < 5);
            Assert.Equal("7117001", Dados.Banco1("SELECT * FROM ksLogEpharma WHERE xmlRetorno = '<retorno>7117 com pedido</retorno>'")["NumeroPedido"]);
        }

        [Fact]
        public void LogOperacoes_GravarLog_grava_a_operacao()
        {
            var l = new LogOperacoes { CodPedidoPortal = "7118001", Action = "ListaPedido", Protocolo = "P7118", Request = "<req/>", Response = "<resp/>" };
            l.GravarLog();
            // retorno_erro is left empty when the write succeeds.
            Assert.Equal("", l.retorno_erro);
            DataRow r = Dados.Banco1("SELECT * FROM ksPedidoEpharmaLog WHERE CodPedidoPortal = '7118001'");
            Assert.Equal("ListaPedido", r["Action"]);
            Assert.Equal("P7118", r["Protocolo"]);
            Assert.Equal("<req/>", r["Request"]);
            Assert.Equal("<resp/>", r["Response"]);
            Assert.True(Math.Abs((Convert.ToDateTime(r["DataHora"]) - DateTime.Now).TotalMinutes) < 5);
        }

        /// <summary>
        /// GravaAquivo appends each text as "Json: [text]" to a per-day file, Track_dd-MM-yyyy.txt,
        /// in a folder of the same date under the TRACK setting. Both lines are present, so the
        /// second call does not overwrite the first.
        /// </summary>
        [Fact]
        public void GravaAquivo_acrescenta_ao_arquivo_do_dia_das_chaves_TRACK()
        {
            new IntegraEpharma().GravaAquivo("marca 7119");
            new IntegraEpharma().GravaAquivo("marca 7119 segunda");
            string dia = DateTime.Now.ToString("dd-MM-yyyy");
            string texto = File.ReadAllText(Path.Combine(ConfigurationManager.AppSettings["TRACK"], dia, "Track_" + dia + ".txt"));
            Assert.Contains("Json: [marca 7119]", texto);
            Assert.Contains("Json: [marca 7119 segunda]", texto);
        }
    }

    /// <summary>The rules, branches and error paths the data jobs rest on.</summary>
    public class DadosRegrasTests
    {
        /// <summary>
        /// Three logs for order 712001 on consecutive days: with no other filter ListarLog returns
        /// only the newest, and the NSU and type filters combine with AND.
        /// </summary>
        [Fact]
        public void ListarLog_filtra_por_pedido_NSU_e_tipo_e_traz_o_mais_recente()
        {
            string[,] logs = { { "AUTORIZACAO", "7120A1", "1" }, { "VENDA", "7120V1", "2" }, { "AUTORIZACAO", "7120A2", "3" } };
            for (int i = 0; i < 3; i++)
                new LogIntegracao { pedidoId = 712001, TipoTransacao = logs[i, 0], NSUHost = logs[i, 1], Mensagem = "LOG " + logs[i, 2], DataInclusao = new DateTime(2024, 1, int.Parse(logs[i, 2])) }.Incluir();

            Assert.Equal("LOG 3", Dados.Uma(new LogIntegracao { pedidoId = 712001 }.ListarLog())["Mensagem"]);
            Assert.Equal("LOG 1", Dados.Uma(new LogIntegracao { pedidoId = 712001, NSUHost = "7120A1" }.ListarLog())["Mensagem"]);
            Assert.Equal("LOG 2", Dados.Uma(new LogIntegracao { pedidoId = 712001, TipoTransacao = "VENDA" }.ListarLog())["Mensagem"]);
            Assert.Equal("LOG 3", Dados.Uma(new LogIntegracao { pedidoId = 712001, TipoTransacao = "AUTORIZACAO" }.ListarLog())["Mensagem"]);
            Assert.Equal("LOG 2", Dados.Uma(new LogIntegracao { NSUHost = "7120V1" }.ListarLog())["Mensagem"]);
            // No log has both the VENDA NSU and the AUTORIZACAO type, so the filters together
            // match nothing.
            Assert.Equal(0, new LogIntegracao { pedidoId = 712001, NSUHost = "7120V1", TipoTransacao = "AUTORIZACAO" }.ListarLog().Rows.Count);
        }

        /// <summary>
        /// Each row breaks one field of a valid customer and gives the message expected from
        /// inclusion and from alteration; null means the customer passes.
        /// </summary>
        [Theory]
        [InlineData("cpf", "", "Campo CPF deve ser preenchido", "Campo CPF deve ser preenchido")]
        [InlineData("cpf", "123.456.789", "Campo CPF inválido", "Campo CPF inválido")]
        [InlineData("cpf", "123.456.789-0X", "Campo CPF deve conter apenas números", "Campo CPF deve conter apenas números")]
        [InlineData("cpf", " 712.100.000-01 ", "Campo CPF inválido", null)]   // only the change trims the CPF
        [InlineData("razao", "", "Campo razão social deve ser preenchido", "Campo razão social deve ser preenchido")]
        [InlineData("rg", "", "Campo RG deve ser preenchido", "Campo RG deve ser preenchido")]
        [InlineData("orgao", "", "Campo Orgão Expedidor deve ser preenchido", "Campo Orgão Expedidor deve ser preenchido")]
        [InlineData("medico", "", "Campo Médico deve ser preenchido", "Campo Médico deve ser preenchido")]
        [InlineData("email", "", "Campo Email deve ser preenchido", "Campo Email deve ser preenchido")]
        [InlineData("transportadora", "0", "Campo Transportador deve ser preenchido", "Campo Transportador deve ser preenchido")]
        [InlineData("emissao", "", "Data de emissão do RG não pode ser maior que a data atual", "Data de emissão do RG não pode ser maior que a data atual")]
        [InlineData("condicao", "CP7121X", "Condição de pagamento inválida", "Condição de pagamento inválida")]
        [InlineData("nenhum", "", null, null)]
        public void validaInclusao_e_validaAlteracao_recusam_com_a_mensagem_do_campo(string campo, string valor, string msgInclusao, string msgAlteracao)
        {
            // A new customer is built on each pass, so the change made for inclusion cannot carry
            // over into alteration.
            foreach (bool inclusao in new[] { true, false })
            {
                // The dotted CPF "712.100.000-01" passes both checks, so dots and the dash are
                // allowed while other characters fail.
                ClienteEpharma c = Dados.ClienteErp("712.100.000-01");
                switch (campo)
                {
                    case "cpf": c.clienteCPF = valor; break;
                    case "razao": c.clienteRazaoSocial = valor; break;
                    case "rg": c.clienteRG = valor; break;
                    case "orgao": c.clienteRGOrgao = valor; break;
                    case "medico": c.medicoId = valor; break;
                    case "email": c.clienteEmailComercial = valor; break;
                    case "transportadora": c.transportadoraId = valor; break;
                    case "emissao": c.clienteRGDataEmissao = DateTime.Now.AddDays(2); break;
                    case "condicao": c.condicaoPagamentoId = valor; break;
                }
                string esperada = inclusao ? msgInclusao : msgAlteracao;
                // Each validator returns true exactly when no message is expected and leaves its
                // message, or null, in _ultimaMensagem.
                Assert.Equal(esperada == null, inclusao ? c.validaInclusao() : c.validaAlteracao());
                Assert.Equal(esperada, c._ultimaMensagem);
            }
        }

        /// <summary>
        /// Each comma-separated id must parse as a number. Lists with operators, a semicolon or a
        /// quote throw FormatException before any query runs.
        /// </summary>
        [Fact]
        public void Lista_de_numeros_que_nao_sao_numeros_e_recusada_antes_da_consulta()
        {
            var p = new PedidoData();
            Assert.Throws<FormatException>(() => p.RetonaPedidosFaturadosExec("1,x"));
            Assert.Throws<FormatException>(() => p.RetonaPedidosEnviarDelivery("1) OR (1=1"));
            Assert.Throws<FormatException>(() => p.RetonaPedidosDeliveryFaturados("2 OR 1=1"));
            Assert.Throws<FormatException>(() => p.RetonaPedidosFaturadosDeliverySemComprovante("3;DELETE FROM ksPedido"));
            Assert.Throws<FormatException>(() => p.RetonaNSUPedido("4'"));
        }

        [Fact]
        public void Falhas_do_banco_chegam_ao_chamador_sem_gravar_nada()
        {
            // a bulk load that fails part way is rolled back
            Exception ex = Assert.ThrowsAny<Exception>(() => new ConvenioEpharma().InsertBulkCopy(Dados.Convenios(7123, 712301, "nao numero"), "ksConvenioEpharma"));
            // The failure is wrapped and the database error is kept as InnerException.
            Assert.NotNull(ex.InnerException);
            // Code 712301 came before the bad row and is not kept either, so the whole load is
            // undone.
            Assert.Equal(0, new ConvenioEpharma { estabelecimentoId = 7123 }.ListarFiltro().Rows.Count);

            // DataBaseAccess.fillObject false (no such customer) becomes false with the message
            var c = new ClienteEpharma { clienteTipoPessoa = "F", clienteCPF = "71229999999" };
            Assert.False(c.ObterPorCpfCnpj());
            // On failure ObterPorCpfCnpj leaves a message in _ultimaMensagem.
            Assert.False(string.IsNullOrEmpty(c._ultimaMensagem));
        }
    }
}
