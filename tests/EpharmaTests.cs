// Tests of the Epharma integration jobs (design.md 1-15, 25, 26) through SYDALOR's own classes, as the ERP calls
// them, against the stand-ins that stubs/start.sh starts (Epharma on 18085, SQL Server on 14333, SMTP on 2525).
// The Epharma stand-in's data (stubs/Epharma/pedidos.xml, cartoes.xml): CNPJ 11222333000181 has orders 5000101 and
// 5000102, CNPJ 45723641000102 has 5000103; cards ...0017 (20% off), ...0025 (15%), ...0033 (10%), ...0041 (30%).
// Order use, so that tests run in any order: 5000101's occurrences move freely (never to 8/9, which close it),
// 5000102 starts at occurrence 1 and moves once (AcompanhaStatusPedido), 5000103 keeps its single occurrence.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CYDANO;
using SYDALOR.DOMINIO;
using Xunit;

namespace SYDALOR.Tests
{
    /// <summary>Shared data and setup of the Epharma tests.</summary>
    internal static class EpharmaApoio
    {
        /// <summary>
        /// CnpjA is the CNPJ that AutorizarPedido registers for establishment Estab, that
        /// PedidoFaturadoNoBanco links to delivery orders and that Atualizar sends. CnpjB appears
        /// only in the second ListaPedido call of the connection check, where only the absence of a
        /// hang is asserted.
        /// </summary>
        public const string CnpjA = "11222333000181", CnpjB = "45723641000102";
        /// <summary>
        /// Each card carries its own discount, so the expected PrecoVenda of a test follows from
        /// which card it uses. For example, Maria's 20% on a base price of 2500 gives 2000.
        /// </summary>
        public const string CartaoMaria = "6370950000000017", CartaoJoao = "6370950000000025",
                            CartaoAna = "6370950000000033", CartaoPedro = "6370950000000041";
        /// <summary>
        /// These codes go out as CodigoMedicamento and are stored in KsItem.itemInfComplementar by
        /// AutorizarPedido. The replies are expected to echo them back unchanged.
        /// </summary>
        public const string EanLosartana = "7891000001011", EanInsulina = "7891000001028",
                            EanAtorvastatina = "7891000001035", EanMetformina = "7891000001042";
        /// <summary>
        /// Terminal and Farmacia fill every request built by Solicitacao and the explicit
        /// terminal/pharmacy of the no-log cases. Estab stays text: it is passed as-is to
        /// estabelecimentoIdNF and cod_estabel, and passed through int.Parse where an int is
        /// inserted.
        /// </summary>
        public const string Terminal = "4242", Farmacia = "424242", Estab = "970";

        /// <summary>
        /// Both fields are static, so they are shared by every test class in the process. xUnit
        /// runs test classes in parallel by default, so access to the set goes through this lock.
        /// </summary>
        private static readonly object trava = new object();
        private static readonly HashSet<string> feitos = new HashSet<string>();

        /// <summary>
        /// Returns true only for the first call with a given key, because HashSet.Add returns false
        /// on a duplicate. Holding the lock around the Add makes the check and the record one step,
        /// so two threads can never both get true for one key.
        /// </summary>
        private static bool Primeira(string chave)
        {
            lock (trava) return feitos.Add(chave);
        }

        /// <summary>
        /// The method is generic so that the dependent and delivery request types come back as
        /// themselves, and callers can then set their extra members (DadosPacientes, NumeroPedido).
        /// Quantity and base price are taken as strings so a test can send a value such as " 2500"
        /// exactly as written.
        /// </summary>
        public static T Solicitacao<T>(T s, string cartao, string ean, string quantidade, string precoBase)
            where T : IntegraEpharmaSolicitacaoAutorizacao
        {
            // These header values are the same for every authorization the tests send and are
            // copied without change.
            s.Transacao = "0100"; s.NumeroCartao = cartao; s.CodigoProcessamento = "000000"; s.CodigoConvenioSaude = "301";
            s.NSUPos = "1"; s.TipoConvenio = "2"; s.CodigoControle = "0"; s.CodigoRedePBMS = "009"; s.VersaoLayout = "007";
            s.CodigoTerminal = Terminal; s.CodigoFarmacia = Farmacia;
            // Every request carries an unregistered prescription from professional 123456 (SP).
            // ConsultaAutorizacao later expects that identifier back as the nine-digit
            // "000123456".
            s.InformacaoConsultaReceita = new InformacaoConsultaReceita
            {
                InformacaoConsulta = new InformacaoConsulta
                {
                    InformacaoReceitaNaoCadastrada = new InformacaoReceitaNaoCadastrada
                    { DataReceitaMedica = "20240510", TipoIdentificadorProfissional = "1", IdentificadorProfissional = "123456", UFMedico = "SP" }
                }
            };
            // A request always holds exactly one medicine. That is why the tests can read the
            // reply's list with Assert.Single.
            s.InformacoesMedicamentos = new InformacoesMedicamentos
            {
                Medicamento = new List<Medicamento> { new Medicamento
                {
                    TipoMedicamento = "1", CodigoMedicamento = ean, Quantidade = quantidade, ValorPrecoBase = precoBase,
                    ValorMenorPreco = "0", CodigoTabelaPreco = "1", CodigoCategoriaProduto = "1"
                } }
            };
            return s;
        }

        /// <summary>
        /// The base price is always "2500", so the expected prices below are 2500 minus the card's
        /// discount. The refusal case passes quantity 0, and the expected message quotes it as
        /// '00'.
        /// </summary>
        public static IntegraEpharmaSolicitacaoAutorizacaoResponse Autorizar(string cartao, string ean, int quantidade)
        {
            return new IntegraEpharma().SolicitacaoAutorizacao(Banco.Login, Banco.Senha,
                Solicitacao(new IntegraEpharmaSolicitacaoAutorizacao(), cartao, ean, quantidade.ToString(), "2500"));
        }

        /// <summary>
        /// The ERP's side of an authorized sale: the authorization is requested, its NSUHost stored in the order's item
        /// (KsPedidoItem.pedidoEpharmaNSU), its reply in garroNoLogTransacao, the invoice in ksNotaFiscal (number = pedidoId).
        /// </summary>
        public static PedidoAutorizado AutorizarPedido(int pedidoId, string cartao, string ean, int quantidade)
        {
            // The authorization comes first, because its NSUHost has to be stored in the
            // KsPedidoItem row and in the log row written below.
            var resp = Autorizar(cartao, ean, quantidade);
            // The ids are derived from the order: pedidoId 810101 gives item "IT810101" and
            // invoice number "810101", the same number that VendaDo later sends as NumeroNota.
            string itemId = "IT" + pedidoId, nota = pedidoId.ToString();
            // Every order uses the same establishment row, so only the first call in the process
            // inserts it.
            if (Primeira("loja"))
                Banco.Exec("INSERT INTO KsEstabelecimentoCNPJ (estabelecimentoId, CNPJ, UF) VALUES (@p0, @p1, 'SP')", int.Parse(Estab), CnpjA);
            // If the method is called twice for one pedidoId, as the no-log cancellation test
            // does, this adds a second item row and a second authorized KsPedidoItem under the
            // same itemId.
            Banco.Exec("INSERT INTO KsItem (itemId, itemDescricao, itemInfComplementar) VALUES (@p0, @p1, @p2)", itemId, "ITEM " + ean, ean);
            // itemIntegraEPharma = 1 and the NSU tie this item to the authorization. Series '1'
            // and number nota point at the invoice inserted on the next line.
            Banco.Exec("INSERT INTO KsPedidoItem (pedidoId, itemId, pedidoItemSeq, pedidoItemQuantidade, pedidoEpharmaNSU, itemIntegraEPharma, "
                       + "estabelecimentoIdNF, notaFiscalSerie, notaFiscalNumero) VALUES (@p0, @p1, 1, @p2, @p3, 1, @p4, '1', @p5)",
                       pedidoId, itemId, quantidade, resp.NSUHost, Estab, nota);
            Banco.Exec("INSERT INTO ksNotaFiscal (cod_estabel, serie, nr_nota_fis, dt_emis_nota) VALUES (@p0, '1', @p1, @p2)", Estab, nota, DateTime.Now);
            // This row stands for the ERP's record of the authorization reply. The no-log tests
            // delete it afterwards, so that the terminal and pharmacy must come from the caller
            // instead.
            new LogIntegracao
            {
                pedidoId = pedidoId, TipoTransacao = "SolicitacaoAutorizacao", Transacao = "0110", NumeroCartao = cartao,
                CodigoProcessamento = "000000", NSUPos = "000001", CodigoTerminal = Terminal, CodigoFarmacia = Farmacia,
                CodigoResposta = resp.CodigoResposta, Mensagem = resp.Mensagem, NSUHost = resp.NSUHost, xmlResposta = resp.xmlRetorno,
                itemId = itemId, DataInclusao = DateTime.Now, NumeroPedido = pedidoId.ToString(),
            }.Incluir();
            // Only the values later tests need are kept: the order id, the authorization NSU and
            // the invoice number.
            return new PedidoAutorizado { PedidoId = pedidoId, Nsu = resp.NSUHost, Nota = nota };
        }

        /// <summary>
        /// The sale names the order and the invoice by number and series "1", matching what
        /// AutorizarPedido inserted. Passing a Nota that was never inserted (999999) is how the
        /// Venda test sends a sale whose invoice is missing.
        /// </summary>
        public static IntegraEpharmaVenda VendaDo(PedidoAutorizado p)
        {
            return new IntegraEpharmaVenda
            {
                pedidoId = p.PedidoId, NumeroPedido = p.PedidoId, estabelecimentoId = Estab,
                InformacaoFiscal = new InformacaoFiscal { DocumentoFiscalNFe = new DocumentoFiscalNFe { NumeroNota = p.Nota, SerieNota = "1" } },
            };
        }

        /// <summary>The ERP's rows of an invoiced Epharma delivery order: what PedidoData.RetonaNSUPedido joins.</summary>
        public static void PedidoFaturadoNoBanco(int numeroPedido, int pedidoId, string nsu)
        {
            // The rows for one order number are written once per process; any later call for the
            // same number returns without touching the database.
            if (!Primeira("faturado" + numeroPedido)) return;
            Banco.Exec("INSERT INTO ksPedidoEpharma (NumeroPedido, Cnpj, pedidoIdGerado) VALUES (@p0, @p1, @p2)", numeroPedido, CnpjA, pedidoId);
            // The delivery date is written here as an ISO literal.
            // AtualizaStatusPedidos_EnviaONsuEOCnpjDoBanco overwrites it in the pt-BR form the ERP
            // uses.
            Banco.Exec("INSERT INTO ksPedido (pedidoId, pedidoDataEntrega, estabelecimentoId) VALUES (@p0, '2024-05-20 14:30:00', @p1)", pedidoId, int.Parse(Estab));
            // Item 'ITF' with series '2' carries the NSU that the status update is expected to
            // send as NumeroAutorizacao. Its invoice number is the pedidoId as text, matching the
            // ksNotaFiscal row that follows.
            Banco.Exec("INSERT INTO KsPedidoItem (pedidoId, itemId, pedidoItemSeq, pedidoItemQuantidade, pedidoEpharmaNSU, estabelecimentoIdNF, "
                       + "notaFiscalSerie, notaFiscalNumero) VALUES (@p0, 'ITF', 1, 1, @p1, @p2, '2', @p3)", pedidoId, nsu, Estab, pedidoId.ToString());
            Banco.Exec("INSERT INTO ksNotaFiscal (cod_estabel, serie, nr_nota_fis, dt_emis_nota) VALUES (@p0, '2', @p1, @p2)", Estab, pedidoId.ToString(), DateTime.Now);
        }

        /// <summary>
        /// The "AC" argument is passed as given; the result carries the order's beneficiary and its
        /// list of occurrences.
        /// </summary>
        public static IntegraEpharmaAcompanhaPedido Acompanhar(int numeroPedido)
        {
            return new IntegraEpharma().AcompanhaPedido(Banco.Login, Banco.Senha, "AC", numeroPedido);
        }

        /// <summary>
        /// The occurrence with the highest Ordem is taken as the order's current status. An empty
        /// list makes Last throw InvalidOperationException.
        /// </summary>
        public static int UltimaOcorrencia(int numeroPedido)
        {
            return Acompanhar(numeroPedido).Ocorrencias.OrderBy(o => o.Ordem).Last().Codigo;
        }

        /// <summary>
        /// Only the order number and the occurrence code vary between calls. The authorization
        /// number, service fields and texts are fixed, and both dates are the current time.
        /// </summary>
        public static IntegraEpharmaAtualizaPedido Atualizar(string numeroPedido, int ocorrencia)
        {
            return new IntegraEpharma().AtualizaPedido(Banco.Login, Banco.Senha, "AP", new IntegraEpharmaAtualizaPedido
            {
                NumeroPedido = numeroPedido, NumeroAutorizacao = "000000", Cnpj = CnpjA, CodigoOcorrencia = ocorrencia, TipoServico = 2,
                NumeroServico = "", DataPostagem = DateTime.Now, DataEntrega = DateTime.Now, DescricaoEntrega = "", Observacao = "",
            });
        }

        /// <summary>True when the call, made twice with one connection to the Epharma stand-in, ends within 10 s:
        /// the second call doesn't wait for a reply that the first left open.</summary>
        public static bool DuasVezesComUmaConexao(Action chamada)
        {
            // Under .NET Framework, HTTP requests to one scheme, host and port share this
            // ServicePoint, so lowering its limit to 1 forces the two calls onto a single
            // connection. If the first call leaves its response open, the second waits for that
            // connection until the 10 s wait gives up.
            ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(Banco.UrlEpharma));
            int limite = sp.ConnectionLimit;
            sp.ConnectionLimit = 1;
            // Wait returns false on timeout while the task keeps running in the background; an
            // exception from either call surfaces as an AggregateException. The limit is restored
            // in finally, but other tests reaching the same host meanwhile also see the limit of
            // 1.
            try { return Task.Run(() => { chamada(); chamada(); }).Wait(10000); }
            finally { sp.ConnectionLimit = limite; }
        }

        /// <summary>The message with this subject in the SMTP stand-in's Maildir (new/), waited for up to 10 s; null if none came.</summary>
        public static string ChegouNaCaixa(string assunto)
        {
            // MAILDIR comes from the test configuration. Messages newly delivered to a Maildir
            // land in its new/ folder, which is the only folder searched.
            string novos = Path.Combine(ConfigurationManager.AppSettings["MAILDIR"], "new");
            // The loop tries 100 times with 100 ms pauses, giving roughly 10 s before it gives up
            // and returns null.
            for (int i = 0; i < 100; i++)
            {
                // Every file is re-read on each attempt and matched by substring. That is why
                // callers put a GUID in the subject: an older message cannot then match. A folder
                // that does not exist yet just counts as no message.
                string texto = Directory.Exists(novos) ? Directory.GetFiles(novos).Select(File.ReadAllText).FirstOrDefault(t => t.Contains(assunto)) : null;
                if (texto != null)
                    return texto;
                Thread.Sleep(100);
            }
            return null;
        }
    }

    /// <summary>
    /// This holder carries the values AutorizarPedido produced into VendaDo and into the assertions
    /// on NSU and invoice number.
    /// </summary>
    internal sealed class PedidoAutorizado
    {
        public int PedidoId;
        public string Nsu, Nota;
    }

    /// <summary>WsDelivery: jobs 1-5 and the fault of a refused login.</summary>
    public class EpharmaDeliveryTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so Banco.Preparar runs before every test in
        /// this class.
        /// </summary>
        public EpharmaDeliveryTests() { Banco.Preparar(); }

        [Fact]
        public void ListaPedido_DevolveOsPedidosDoCnpj()
        {
            Pedidos p = new IntegraEpharma().ListaPedido(Banco.Login, Banco.Senha, EpharmaApoio.CnpjA);

            // A null Status marks success. With a wrong password the same call sets it to "ERRO",
            // as SenhaErrada_DevolveOFaultDoServico shows.
            Assert.Null(p.Status);
            // The numbers are sorted before comparing, so the order in which the reply lists the
            // orders does not matter.
            Assert.Equal(new[] { "5000101", "5000102" }, p.Pedido.Select(x => x.NumeroPedido).OrderBy(x => x));
            PedidoEpharma maria = p.Pedido.Single(x => x.NumeroPedido == "5000101");
            Assert.Equal(EpharmaApoio.CnpjA, maria.Cnpj);
            Assert.Equal("MARIA APARECIDA SOUZA", maria.DadosBeneficiario.Nome);
            Assert.Equal(EpharmaApoio.CartaoMaria, maria.DadosBeneficiario.Cartao);
            Assert.Equal("SAO PAULO", maria.DadosBeneficiario.Endereco.Cidade);
            Assert.Equal(2, maria.DadosBeneficiario.Telefones.Telefone.Count);
            Assert.Equal("123456", maria.DadosClinicos.Codigo);
            // Ean.Codigo is a collection; Single requires each item to carry exactly one code, in
            // the order Losartana then Insulina.
            Assert.Equal(new[] { EpharmaApoio.EanLosartana, EpharmaApoio.EanInsulina }, maria.Itens.Item.Select(i => i.Ean.Codigo.Single()));
            Assert.Equal("2", maria.Itens.Item[0].Quantidade);
            // A second list request must not hang behind the first one when only one connection is
            // allowed.
            Assert.True(EpharmaApoio.DuasVezesComUmaConexao(() => new IntegraEpharma().ListaPedido(Banco.Login, Banco.Senha, EpharmaApoio.CnpjB)));
        }

        [Fact]
        public void ListaOcorrencia_SubstituiATabelaLocal()
        {
            // Code 777 cannot come from the service. Its absence afterwards shows the local table
            // is replaced rather than merged.
            Banco.Exec("INSERT INTO ksOcorrenciasEpharma (Codigo, Descricao, Ordem) VALUES (777, 'ocorrencia antiga', 77)");

            new IntegraEpharma().ListaOcorrencia(Banco.Login, Banco.Senha, "LO", EpharmaApoio.CnpjA);

            DataTable todas = new Ocorrencia().ListarFiltro();
            // After the call the table holds exactly the 15 occurrences the service lists.
            Assert.Equal(15, todas.Rows.Count);
            Assert.DoesNotContain(todas.Rows.Cast<DataRow>(), r => Convert.ToInt32(r["Codigo"]) == 777);
            // Filtering by Codigo 41 must return exactly one row, with description and Ordem as
            // sent by the service.
            DataRow recebido = new Ocorrencia { Codigo = 41 }.ListarFiltro().Rows.Cast<DataRow>().Single();
            Assert.Equal("Pedido recebido pela farmacia", recebido["Descricao"]);
            Assert.Equal(2, Convert.ToInt32(recebido["Ordem"]));
        }

        [Fact]
        public void AtualizaPedido_RegistraAOcorrencia()
        {
            // Order 5000101 may be moved to any occurrence except 8 and 9, so 42 keeps it open for
            // the other tests that use it.
            IntegraEpharmaAtualizaPedido r = EpharmaApoio.Atualizar("5000101", 42);

            Assert.Equal("00", r.Codigo);
            Assert.Equal("Ocorrencia 42 - Pedido em separacao registrada no pedido 5000101", r.Mensagem);
            Assert.Equal("5000101", r.NumeroPedido);   // the order sent, with its status
        }

        [Fact]
        public void AtualizaStatusPedidos_EnviaONsuEOCnpjDoBanco()
        {
            // Order 5000101 is linked to ERP order 810001, whose item carries NSU 771001. The log
            // check below looks for that NSU.
            EpharmaApoio.PedidoFaturadoNoBanco(5000101, 810001, "771001");
            Banco.Exec("UPDATE ksPedido SET pedidoDataEntrega = '20/05/2024 14:30:00' WHERE pedidoId = 810001");   // as the ERP (pt-BR) writes it
            var dt = new DataTable();
            dt.Columns.Add("NumeroPedido");
            dt.Rows.Add("5000101");

            // The call runs under pt-BR so that the delivery date goes out as dd/MM/yyyy, as
            // 20/05/2024 14:30:00. The thread's culture is restored in finally so later code on
            // this thread keeps its own.
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            IntegraEpharmaAtualizaPedido r;
            // The DataTable lists the orders to update by NumeroPedido. The reply read is that of
            // order 5000101 moved to occurrence 43.
            try { r = new IntegraEpharma().AtualizaStatusPedidos(dt, Banco.Login, Banco.Senha, EpharmaApoio.CnpjA, 43, 4); }
            finally { Thread.CurrentThread.CurrentCulture = cultura; }

            Assert.Equal("00", r.Codigo);
            Assert.Equal("Ocorrencia 43 - Pedido separado registrada no pedido 5000101", r.Mensagem);
            // the request logged (password hidden) carries the order's NSU from KsPedidoItem
            DataTable log = Banco.Consulta("SELECT xmlEntrada FROM ksLogEpharma WHERE xmlEntrada LIKE @p0",
                "%<NumeroAutorizacao>771001</NumeroAutorizacao>%<CodigoOcorrencia>43</CodigoOcorrencia>%<DataEntrega>20/05/2024 14:30:00</DataEntrega>%");
            // The last matching row is taken because earlier runs may have logged the same
            // request. No match makes Last throw, which fails the test.
            string entrada = (string)log.Rows.Cast<DataRow>().Last()["xmlEntrada"];
            Assert.Contains("<web:senha>****</web:senha>", entrada);
        }

        [Fact]
        public void AcompanhaStatusPedido_MoveOPedidoParaOProximoStatus()
        {
            // Order 5000102 starts at occurrence 1 and is moved by this test only, so the check of
            // the start state holds whatever order the tests run in.
            EpharmaApoio.PedidoFaturadoNoBanco(5000102, 810002, "771002");
            Assert.Equal(1, EpharmaApoio.UltimaOcorrencia(5000102));

            // After the call the order's latest occurrence is expected to be 41.
            new IntegraEpharma().AcompanhaStatusPedido(Banco.Login, Banco.Senha, "5000102", EpharmaApoio.CnpjA);

            Assert.Equal(41, EpharmaApoio.UltimaOcorrencia(5000102));
            // Single requires the local table to hold exactly one row afterwards: occurrence 1,
            // "Pedido aprovado".
            DataRow lida = new Ocorrencia().ListarFiltro().Rows.Cast<DataRow>().Single();   // the occurrences it read replace the local table
            Assert.Equal(1, Convert.ToInt32(lida["Codigo"]));
            Assert.Equal("Pedido aprovado", lida["Descricao"]);
        }

        [Fact]
        public void AcompanhaPedido_DevolveUmaOuVariasOcorrencias()
        {
            // Order 5000103 is never updated, so it always comes back with exactly one occurrence.
            IntegraEpharmaAcompanhaPedido um = EpharmaApoio.Acompanhar(5000103);
            Assert.Equal(5000103, um.NumeroPedido);
            Assert.Equal("ANA CLARA ROCHA", um.NomeBeneficiario);
            Assert.Equal(new DateTime(2024, 5, 11, 8, 5, 0), um.DataHoraPedido);
            Ocorrencia unica = Assert.Single(um.Ocorrencias);
            Assert.Equal(1, unica.Codigo);
            Assert.Equal("Pedido aprovado", unica.Descricao);

            // Moving 5000101 to 41 first guarantees it has at least two occurrences, whatever
            // other tests did to it before.
            Assert.Equal("00", EpharmaApoio.Atualizar("5000101", 41).Codigo);
            IntegraEpharmaAcompanhaPedido varios = EpharmaApoio.Acompanhar(5000101);
            Assert.Equal("MARIA APARECIDA SOUZA", varios.NomeBeneficiario);
            Assert.True(varios.Ocorrencias.Count >= 2);
            // Ordem must run 1, 2, ... n in list order without gaps. That is the order
            // UltimaOcorrencia relies on.
            Assert.Equal(Enumerable.Range(1, varios.Ocorrencias.Count), varios.Ocorrencias.Select(o => o.Ordem));
            Assert.Equal(1, varios.Ocorrencias.First().Codigo);
            // The last occurrence is 41, just set, whose description matches the one
            // ListaOcorrencia stores for code 41.
            Assert.Equal("Pedido recebido pela farmacia", varios.Ocorrencias.Last().Descricao);
            Assert.True(EpharmaApoio.DuasVezesComUmaConexao(() => EpharmaApoio.Acompanhar(5000103)));
        }

        [Theory]
        [InlineData("ListaPedido")]
        [InlineData("WSStream")]
        public void SenhaErrada_DevolveOFaultDoServico(string metodo)
        {
            // Both cases send a wrong password to one IntegraEpharma instance. They differ in how
            // the refusal reaches the caller.
            var e = new IntegraEpharma();
            if (metodo == "ListaPedido")
            {
                // ListaPedido reports the refusal in its result instead of throwing. Status is
                // "ERRO", there is no order list, and Mensagem mentions the HTTP 500.
                Pedidos p = e.ListaPedido(Banco.Login, "errada", EpharmaApoio.CnpjA);
                Assert.Equal("ERRO", p.Status);
                Assert.Null(p.Pedido);
                Assert.Contains("500", p.Mensagem);
                Assert.Contains("Usuario ou senha invalidos para o servico WsDelivery", p.xmlRetorno);
                // Even on failure the request sent is kept in xmlEnvio, including the CNPJ it
                // asked for.
                Assert.Contains("<Cnpj>" + EpharmaApoio.CnpjA + "</Cnpj>", p.xmlEnvio);
            }
            else
            {
                // WSStream reports the refusal differently: Status stays null and Mensagem holds
                // the raw text with the soap:Fault element.
                SYDALOR.Entity.Arquivo a = e.WSStream(Banco.Login, "{errada}", "5000102", EpharmaApoio.CnpjA, "COMPROVANTE", "pdf", "JVBERi0=");
                Assert.Null(a.Status);
                Assert.Contains("soap:Fault", a.Mensagem);
                Assert.Contains("Usuario ou senha invalidos para o servico WsStream", a.Mensagem);
            }
        }
    }

    /// <summary>WsAutorizador: jobs 6-12 and the refusals that surface as "Erro Epharma - ...".</summary>
    public class EpharmaAutorizadorTests
    {
        public EpharmaAutorizadorTests() { Banco.Preparar(); }

        [Fact]
        public void Inicializacao_GuardadaEmInicializacaoEpharma()
        {
            // The request uses terminal "4321" and an empty pharmacy code; the reply is expected
            // to fill both in.
            IntegraEpharmaInicializacao r = new IntegraEpharma().Inicializacao(Banco.Login, Banco.Senha, new IntegraEpharmaInicializacao
            { Transacao = "0800", CNPJLojaTerminal = EpharmaApoio.CnpjA, Data = "20240510", NSUPos = "000001", CodigoTerminal = "4321", CodigoFarmacia = "" });

            Assert.Equal("0810", r.Transacao);
            // The terminal comes back padded with zeros to eight digits: "4321" becomes
            // "00004321".
            Assert.Equal("00004321", r.CodigoTerminal);
            // The pharmacy code comes back as the store CNPJ with one leading zero, 15 digits in
            // all.
            Assert.Equal("0" + EpharmaApoio.CnpjA, r.CodigoFarmacia);
            Assert.Contains("<CodigoResposta>00</CodigoResposta>", r.xmlResposta);

            // The reply is stored for establishment 951, the same id the product and establishment
            // test uses in other tables.
            var ini = new InicializacaoEpharma
            {
                Transacao = r.Transacao, NSUPos = r.NSUPos, CodigoTerminal = r.CodigoTerminal, CodigoFarmacia = r.CodigoFarmacia,
                CodigoResposta = "00", DataLogOn = DateTime.Now, xmlResposta = r.xmlResposta, estabelecimentoId = 951,
            };
            // Incluir and Deletar report success as a bool, which is asserted here.
            Assert.True(ini.Incluir());
            DataRow guardada = new InicializacaoEpharma { estabelecimentoId = 951 }.ListarFiltro().Rows.Cast<DataRow>().Single();
            Assert.Equal("00004321", guardada["CodigoTerminal"]);
            Assert.Equal(r.xmlResposta, guardada["xmlResposta"]);
            Assert.Equal("00004321", new InicializacaoEpharma().ListarFiltro().Rows.Cast<DataRow>().Single()["CodigoTerminal"]);   // no filter: the latest
            // Deletar without a filter is followed by an empty listing for 951, showing the stored
            // row is gone.
            Assert.True(new InicializacaoEpharma().Deletar());
            Assert.Empty(new InicializacaoEpharma { estabelecimentoId = 951 }.ListarFiltro().Rows.Cast<DataRow>());
        }

        [Fact]
        public void SolicitacaoAutorizacao_AprovaOsMedicamentos()
        {
            // Maria's card gives 20% off: base 2500 with quantity 2 yields unit price 2000, shown
            // as "0002000" in seven digits with the quantity as "02".
            IntegraEpharmaSolicitacaoAutorizacaoResponse r = EpharmaApoio.Autorizar(EpharmaApoio.CartaoMaria, EpharmaApoio.EanLosartana, 2);

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            Assert.Equal("Autorizacao aprovada - desconto de 20%", r.Mensagem);
            MedicamentoResponse m = Assert.Single(r.InformacoesMedicamentos.Medicamento);
            Assert.Equal(EpharmaApoio.EanLosartana, m.CodigoMedicamento);
            Assert.Equal("LOSARTANA POTASSICA 50MG 30 COMPRIMIDOS", m.NomeMedicamento);
            Assert.Equal("02", m.QuantidadeAprovada);
            Assert.Equal("0002000", m.PrecoVenda);
        }

        [Fact]
        public void SolicitacaoAutorizacaoDependente_AprovaParaOPaciente()
        {
            // The base price " 2500" is sent untrimmed; the expected price below shows it still
            // counts as 2500.
            var s = EpharmaApoio.Solicitacao(new IntegraEpharmaSolicitacaoAutorizacaoDependente(), EpharmaApoio.CartaoJoao, EpharmaApoio.EanAtorvastatina, "1", " 2500");   // trimmed, then padded
            s.DadosPacientes = new DadosPacientes { Paciente = new Paciente { Nome = "JOSÉ CONCEIÇÃO LIMA" } };   // sent as UTF-8, as the request declares

            IntegraEpharmaSolicitacaoAutorizacaoResponse r = new IntegraEpharma().SolicitacaoAutorizacaoDependente(Banco.Login, Banco.Senha, s);

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            // João's card gives 15% off: 2500 × 0.85 = 2125, shown as "0002125".
            Assert.Equal("0002125", Assert.Single(r.InformacoesMedicamentos.Medicamento).PrecoVenda);
            // The patient's accented name must come back unchanged in the reply.
            Assert.Contains("<Nome>JOSÉ CONCEIÇÃO LIMA</Nome>", r.xmlRetorno);
        }

        [Fact]
        public void SolicitacaoAutorizacaoDelivery_AprovaOPedido()
        {
            // Pedro's card gives 30% off: 2500 × 0.70 = 1750, expected as "0001750".
            var s = EpharmaApoio.Solicitacao(new IntegraEpharmaSolicitacaoAutorizacaoDelivery(), EpharmaApoio.CartaoPedro, EpharmaApoio.EanAtorvastatina, "1", "2500");
            // A delivery authorization carries the order number, which the reply echoes.
            s.NumeroPedido = "5000102";

            IntegraEpharmaSolicitacaoAutorizacaoResponse r = new IntegraEpharma().SolicitacaoAutorizacaoDelivery(Banco.Login, Banco.Senha, s);

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            MedicamentoResponse m = Assert.Single(r.InformacoesMedicamentos.Medicamento);
            Assert.Equal("ATORVASTATINA CALCICA 20MG 30 COMPRIMIDOS", m.NomeMedicamento);
            Assert.Equal("0001750", m.PrecoVenda);
            Assert.Contains("<NumeroPedido>5000102</NumeroPedido>", r.xmlRetorno);
        }

        [Fact]
        public void ConsultaAutorizacao_DevolveAAutorizacaoDoNsu()
        {
            // Ana's card gives 10% off with quantity 3; the consultation below expects unit price
            // 2250 (2500 × 0.9) and quantity "03".
            string nsu = EpharmaApoio.Autorizar(EpharmaApoio.CartaoAna, EpharmaApoio.EanMetformina, 3).NSUHost;

            // The authorization to look up is named only by the NSUHost inside InformacaoConsulta.
            // The header values differ from those of Solicitacao and are sent as written.
            IntegraEpharmaConsultaAutorizacaoResponse c = new IntegraEpharma().ConsultaAutorizacao(Banco.Login, Banco.Senha, new IntegraEpharmaConsultaAutorizacao
            {
                Transacao = "0100", NumeroCartao = EpharmaApoio.CartaoAna, CodigoProcessamento = "300000", CodigoConvenioSaude = "415",
                NSUPos = "2", TipoConvenio = "2", CodigoControle = "0", CodigoRedePBMS = "9", VersaoLayout = "007",
                CodigoTerminal = EpharmaApoio.Terminal, CodigoFarmacia = EpharmaApoio.Farmacia,
                InformacaoConsultaReceita = new InformacaoConsultaReceita { InformacaoConsulta = new InformacaoConsulta { NSUHost = nsu } },
            });

            Assert.Equal("00", c.CodigoResposta);
            Assert.Equal(EpharmaApoio.CartaoAna, c.NumeroCartao);
            MedicamentoResponse m = Assert.Single(c.InformacoesMedicamentos.Medicamento);
            Assert.Equal(EpharmaApoio.EanMetformina, m.CodigoMedicamento);
            Assert.Equal("03", m.QuantidadeAprovada);
            Assert.Equal("0002250", m.PrecoVenda);
            // The prescriber sent as 123456 by Solicitacao comes back as a previously registered
            // prescription, padded to nine digits.
            Assert.Equal("000123456", c.InformacaoConsultaReceita.InformacaoReceita.InformacaoReceitaCadastradaAnteriormente.IdentificadorProfissional);
        }

        [Fact]
        public void CancelamentoAutorizacao_PorMensagem()
        {
            // Cancellation by message: the NSU of a fresh authorization goes into a request the
            // test builds itself, not read from the database.
            string nsu = EpharmaApoio.Autorizar(EpharmaApoio.CartaoMaria, EpharmaApoio.EanInsulina, 1).NSUHost;

            IntegraEpharmaCancelamentoAutorizacao c = new IntegraEpharma().CancelamentoAutorizacao(Banco.Login, Banco.Senha, new IntegraEpharmaCancelamentoAutorizacao
            {
                Transacao = "0100", CodigoProcessamento = "010000", NSUPos = "000001", TipoConvenio = "2", CodigoControle = "0",
                CodigoRedePBMS = "009", VersaoLayout = "007", CodigoTerminal = EpharmaApoio.Terminal, CodigoFarmacia = EpharmaApoio.Farmacia, NSUHost = nsu,
            });

            Assert.Equal("00", c.CodigoResposta);
            Assert.Matches(@"^\d{6}$", c.NSUHost);
            // The cancellation gets its own NSU, distinct from the one it cancels, while the
            // message names the cancelled one.
            Assert.NotEqual(nsu, c.NSUHost);
            Assert.Equal("Autorizacao NSU " + nsu + " cancelada", c.Mensagem);
        }

        [Fact]
        public void CancelamentoAutorizacao_DoPedidoEDoSeuLog()
        {
            // Order 810091 gets an authorization, item rows and a log row through AutorizarPedido.
            PedidoAutorizado p = EpharmaApoio.AutorizarPedido(810091, EpharmaApoio.CartaoJoao, EpharmaApoio.EanInsulina, 1);

            // Only the order ids are given. The request is expected to carry the NSU stored for
            // the order and the terminal from its log row.
            IntegraEpharmaVendaResponse r = new IntegraEpharma().CancelamentoAutorizacao(Banco.Login, Banco.Senha,
                new IntegraEpharmaVenda { pedidoId = p.PedidoId, NumeroPedido = p.PedidoId });

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            Assert.Equal(p.PedidoId, r.pedidoId);
            Assert.Contains("<NSUHost>" + p.Nsu + "</NSUHost>", r.xmlEnvio);
            Assert.Contains("<CodigoTerminal>" + EpharmaApoio.Terminal + "</CodigoTerminal>", r.xmlEnvio);

            // two authorizations and no log: each NSU is cancelled, with the caller's terminal and pharmacy
            EpharmaApoio.AutorizarPedido(810092, EpharmaApoio.CartaoJoao, EpharmaApoio.EanInsulina, 1);
            // A second authorization is added to order 810092 for a different medicine, so the
            // order holds two NSUs.
            PedidoAutorizado segunda = EpharmaApoio.AutorizarPedido(810092, EpharmaApoio.CartaoJoao, EpharmaApoio.EanLosartana, 1);
            // The log rows are removed, so the cancellation has no logged terminal or pharmacy and
            // must use those passed in the request.
            Banco.Exec("DELETE FROM garroNoLogTransacao WHERE pedidoId = 810092");
            r = new IntegraEpharma().CancelamentoAutorizacao(Banco.Login, Banco.Senha, new IntegraEpharmaVenda
            { pedidoId = 810092, NumeroPedido = 810092, CodigoTerminal = EpharmaApoio.Terminal, CodigoFarmacia = EpharmaApoio.Farmacia });
            // Only the last reply is asserted, and it names the second NSU.
            Assert.Equal("Autorizacao NSU " + segunda.Nsu + " cancelada", r.Mensagem);
        }

        [Fact]
        public void Venda_ConfirmaComAChaveDaNFe()
        {
            // Order 810101 is authorized for two units of Losartana on Maria's card; its invoice
            // number is 810101.
            PedidoAutorizado p = EpharmaApoio.AutorizarPedido(810101, EpharmaApoio.CartaoMaria, EpharmaApoio.EanLosartana, 2);
            var e = new IntegraEpharma();

            IntegraEpharmaVendaResponse r = e.Venda(Banco.Login, Banco.Senha, EpharmaApoio.VendaDo(p));

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            Assert.NotEqual(p.Nsu, r.NSUHost);
            // The lazy group captures the key inside the tag. If the tag is missing, Value is
            // empty and the next assertion fails.
            string chave = Regex.Match(r.xmlEnvio, "<NumeroChaveNfe>(.*?)</NumeroChaveNfe>").Groups[1].Value;
            // The 44 digits follow the NF-e access-key layout: 35, four digits, the store's CNPJ,
            // model 55, series 001, invoice 810101 padded to "000810101", 1, then nine more
            // digits.
            Assert.Matches("^35\\d{4}" + EpharmaApoio.CnpjA + "55001" + p.Nota.PadLeft(9, '0') + "1\\d{9}$", chave);
            Assert.Contains("<NSU>" + p.Nsu + "</NSU>", r.xmlEnvio);
            // The request carries the authorization's NSU and the quantity as two digits.
            Assert.Contains("<QuantidadeSolicitada>02</QuantidadeSolicitada>", r.xmlEnvio);

            // an invoice the ERP doesn't find: a failure, not the reply of the sale before
            IntegraEpharmaVendaResponse semNota = e.Venda(Banco.Login, Banco.Senha, EpharmaApoio.VendaDo(new PedidoAutorizado { PedidoId = p.PedidoId, Nota = "999999" }));
            Assert.Equal("99", semNota.CodigoResposta);
            Assert.Null(semNota.NSUHost);
        }

        [Fact]
        public void VendaDelivery_ConfirmaComAChaveDaNFe()
        {
            // Order 810102 is authorized for one Atorvastatina on Pedro's card.
            PedidoAutorizado p = EpharmaApoio.AutorizarPedido(810102, EpharmaApoio.CartaoPedro, EpharmaApoio.EanAtorvastatina, 1);

            IntegraEpharmaVendaResponse r = new IntegraEpharma().VendaDelivery(Banco.Login, Banco.Senha, EpharmaApoio.VendaDo(p));

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            Assert.Equal(p.PedidoId, r.pedidoId);
            // This checks the access key in the request only up to the CNPJ; the remaining 24
            // digits (2+3+9+1+9) are just counted.
            Assert.Matches("<NumeroChaveNfe>35\\d{4}" + EpharmaApoio.CnpjA + "\\d{24}</NumeroChaveNfe>", r.xmlEnvio);
            Assert.Contains("<CodigoMedicamento>" + EpharmaApoio.EanAtorvastatina + "</CodigoMedicamento>", r.xmlEnvio);
            // The same sale is sent twice over one connection; only the absence of a hang is
            // asserted, not the replies.
            Assert.True(EpharmaApoio.DuasVezesComUmaConexao(() => new IntegraEpharma().VendaDelivery(Banco.Login, Banco.Senha, EpharmaApoio.VendaDo(p))));
        }

        [Fact]
        public void VendaDeliveryCupom_ConfirmaComOCupom()
        {
            // Order 810103 is authorized for three Metformina on Ana's card.
            PedidoAutorizado p = EpharmaApoio.AutorizarPedido(810103, EpharmaApoio.CartaoAna, EpharmaApoio.EanMetformina, 3);

            IntegraEpharmaVendaResponse r = new IntegraEpharma().VendaDeliveryCupom(Banco.Login, Banco.Senha, EpharmaApoio.VendaDo(p));

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            // The coupon number sent is the invoice number, which AutorizarPedido set to the
            // pedidoId 810103.
            Assert.Contains("<NumeroCupomFiscalPDV>810103</NumeroCupomFiscalPDV>", r.xmlEnvio);
            Assert.Contains("<QuantidadeSolicitada>03</QuantidadeSolicitada>", r.xmlEnvio);
            Assert.Contains("cupom 810103 PDV 0001", r.Mensagem);

            // no authorization in the order's log: the terminal and pharmacy the caller gives
            PedidoAutorizado semLog = EpharmaApoio.AutorizarPedido(810104, EpharmaApoio.CartaoAna, EpharmaApoio.EanMetformina, 1);
            // Removing the log rows of order 810104 leaves the sale without a logged terminal, so
            // the values set below must be used.
            Banco.Exec("DELETE FROM garroNoLogTransacao WHERE pedidoId = 810104");
            IntegraEpharmaVenda venda = EpharmaApoio.VendaDo(semLog);
            venda.CodigoTerminal = EpharmaApoio.Terminal;
            venda.CodigoFarmacia = EpharmaApoio.Farmacia;
            venda.InformacaoFiscal.DocumentoFiscalNFe.SerieNota = "";   // a coupon has no series
            r = new IntegraEpharma().VendaDeliveryCupom(Banco.Login, Banco.Senha, venda);
            Assert.Equal("00", r.CodigoResposta);
            // Even without a log row, the NSU must still reach the request, from the order's
            // KsPedidoItem.
            Assert.Contains("<NSU>" + semLog.Nsu + "</NSU>", r.xmlEnvio);
            Assert.Contains("<CodigoTerminal>" + EpharmaApoio.Terminal + "</CodigoTerminal>", r.xmlEnvio);
        }

        [Fact]
        public void CancelamentoVenda_CancelaAVendaDoNsu()
        {
            // A sale must exist before it can be cancelled, so order 810111 is authorized and then
            // sold; the sale's NSUHost is the one cancelled.
            PedidoAutorizado p = EpharmaApoio.AutorizarPedido(810111, EpharmaApoio.CartaoMaria, EpharmaApoio.EanLosartana, 1);
            string venda = new IntegraEpharma().Venda(Banco.Login, Banco.Senha, EpharmaApoio.VendaDo(p)).NSUHost;

            // The request names the sale by NSU and by the invoice series and number inserted for
            // the order.
            IntegraEpharmaCancelamentoVendaResponse c = new IntegraEpharma().CancelamentoVenda(Banco.Login, Banco.Senha, new IntegraEpharmaCancelamentoVenda
            {
                Transacao = "0200", CodigoProcessamento = "020000", NSUPos = "000001", TipoConvenio = "2", TipoDocFiscal = "200",
                CodigoControle = "0", CodigoRedePBMS = "009", VersaoLayout = "007", CodigoTerminal = EpharmaApoio.Terminal,
                CodigoFarmacia = EpharmaApoio.Farmacia, NSUHost = venda,
                InformacaoFiscal = new InformacaoFiscal { DocumentoFiscalNFe = new DocumentoFiscalNFe { SerieNota = "1", NumeroNota = p.Nota } },
            });

            Assert.Equal("00", c.CodigoResposta);
            Assert.Matches(@"^\d{6}$", c.NSUHost);
            Assert.Equal("Venda NSU " + venda + " cancelada", c.Mensagem);
        }

        [Fact]
        public void Fechamento_DevolveOCupomDoDia()
        {
            // Terminal "5555" and pharmacy "555" are used by no other test, so the closing reports
            // no sales.
            var fechamento = new IntegraEpharmaFechamento
            {
                CodigoProcessamento = "0", NSUPos = "7", CodigoControle = "000", CodigoRedePBMS = "009", VersaoLayout = "007",
                CodigoTerminal = "5555", CodigoFarmacia = "555",
            };
            IntegraEpharmaFechamentoResponse r = new IntegraEpharma().Fechamento(Banco.Login, Banco.Senha, fechamento);

            Assert.Equal("00", r.CodigoResposta);
            Assert.Matches(@"^\d{6}$", r.NSUHost);
            // The terminal is padded to 8 digits and the pharmacy to 15. The date is
            // DateTime.Today of the machine running the test, formatted dd/MM/yyyy.
            Assert.StartsWith("FECHAMENTO TERMINAL 00005555 FARMACIA 000000000000555 DATA " + DateTime.Today.ToString("dd/MM/yyyy"), r.CupomImpresso);
            // No sale was made for this terminal, so the count is 0 and the total R$ 0,00.
            Assert.EndsWith("QTDE VENDAS 0 TOTAL R$ 0,00", r.CupomImpresso);
            // The same closing is repeated twice over one connection to check neither call hangs.
            Assert.True(EpharmaApoio.DuasVezesComUmaConexao(() => new IntegraEpharma().Fechamento(Banco.Login, Banco.Senha, fechamento)));
        }

        /// <summary>
        /// Each case gives the start of the exception message expected. Three of them carry the
        /// service's code and a trailing "|"; the invalid CNPJ case has neither.
        /// </summary>
        [Theory]
        [InlineData("quantidade", "Erro Epharma - 13 - Quantidade invalida para o medicamento 7891000001011: '00'|")]
        [InlineData("cartao", "Erro Epharma - 14 - Cartao nao cadastrado N° 6370959999999999|")]
        [InlineData("inicializacao", "Erro Epharma - CNPJ da loja invalido: '123'")]
        [InlineData("venda", "Erro Epharma - 25 - Venda NSU 999999 nao encontrada|")]
        public void RecusaDaEpharma_ViraErroEpharma(string caso, string inicio)
        {
            var e = new IntegraEpharma();
            Action chamada;
            switch (caso)
            {
                case "quantidade":
                    // Quantity 0 goes through the usual authorization path.
                    chamada = () => EpharmaApoio.Autorizar(EpharmaApoio.CartaoMaria, EpharmaApoio.EanLosartana, 0);
                    break;
                case "cartao":
                    // A card number absent from the card data is sent as a delivery authorization
                    // for order 5000101.
                    var s = EpharmaApoio.Solicitacao(new IntegraEpharmaSolicitacaoAutorizacaoDelivery(), "6370959999999999", EpharmaApoio.EanLosartana, "1", "2500");
                    s.NumeroPedido = "5000101";
                    chamada = () => e.SolicitacaoAutorizacaoDelivery(Banco.Login, Banco.Senha, s);
                    break;
                case "inicializacao":
                    // CNPJ "123" is refused, and its message carries no response code.
                    chamada = () => e.Inicializacao(Banco.Login, Banco.Senha, new IntegraEpharmaInicializacao
                    { Transacao = "0800", CNPJLojaTerminal = "123", Data = "20240510", NSUPos = "1", CodigoTerminal = "1", CodigoFarmacia = "1" });
                    break;
                default:
                    // The sale cancellation names NSU 999999, which the expected message reports
                    // as not found.
                    chamada = () => e.CancelamentoVenda(Banco.Login, Banco.Senha, new IntegraEpharmaCancelamentoVenda
                    {
                        Transacao = "0200", CodigoProcessamento = "020000", NSUPos = "1", TipoConvenio = "2", TipoDocFiscal = "200", CodigoControle = "0",
                        CodigoRedePBMS = "009", VersaoLayout = "007", CodigoTerminal = "1", CodigoFarmacia = "1", NSUHost = "999999",
                        InformacaoFiscal = new InformacaoFiscal { DocumentoFiscalNFe = new DocumentoFiscalNFe { SerieNota = "1", NumeroNota = "1" } },
                    });
                    break;
            }

            // ThrowsAny accepts any exception type, so only the message prefix decides the result.
            Exception ex = Assert.ThrowsAny<Exception>(chamada);
            Assert.StartsWith(inicio, ex.Message);
        }
    }

    /// <summary>Jobs 13-15: WsStream upload, the DANFE from the application server, products and establishments.</summary>
    public class EpharmaArquivoTests
    {
        public EpharmaArquivoTests() { Banco.Preparar(); }

        [Fact]
        public void WSStream_EnviaOArquivoDoPedido()
        {
            // The file content is ASCII bytes; its byte count appears in the expected reply
            // message.
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 comprovante de entrega do pedido 5000102");

            SYDALOR.Entity.Arquivo a = new IntegraEpharma().WSStream(Banco.Login, Banco.Senha, "5000102", EpharmaApoio.CnpjA,
                "COMPROVANTE", "pdf", Convert.ToBase64String(pdf));

            Assert.Equal("5000102", a.NumeroPedido);
            Assert.Equal(EpharmaApoio.CnpjA, a.Cnpj);
            Assert.Equal("00", a.Status.Codigo);
            // The message joins type and extension with a space, giving "COMPROVANTE .pdf".
            Assert.Equal("Arquivo COMPROVANTE .pdf do pedido 5000102 recebido (" + pdf.Length + " bytes)", a.Status.Mensagem);
        }

        [Fact]
        public void GerarDanfe_DevolveODocumentoDoAppServer()
        {
            // GerarDanfe returns the document as Base64; it is decoded as UTF-8 text before the
            // checks below.
            string arquivo = new IntegraEpharma().GerarDanfe(EpharmaApoio.Estab, "4321", "1");

            string danfe = Encoding.UTF8.GetString(Convert.FromBase64String(arquivo));
            Assert.Contains("Programa: ftp/ft0518.p", danfe);
            Assert.Contains("Servidor: danfe", danfe);
            Assert.Contains("Estabelecimento: 970", danfe);
            Assert.Contains("Nota fiscal: 4321", danfe);
        }

        [Fact]
        public void ProdutoEEstabelecimentos_LidosDoBanco()
        {
            // Establishment 951 gets its own CNPJ, so the lookups by CNPJ below find only the rows
            // inserted here.
            const string cnpj = "95100000000151";
            // GarroNoEstab holds the establishment's Epharma terminal, pharmacy and login, already
            // padded to 8 and 15 digits.
            Banco.Exec("INSERT INTO GarroNoEstab (estabelecimentoId, CNPJ, CodigoTerminal, CodigoFarmacia, LoginEpharma, SenhaEpharma) "
                       + "VALUES (951, @p0, '00009510', '000000000009510', 'farmacia951', 'senha951')", cnpj);
            // KsEstabelecimentoCNPJ is the separate registry read by ListarEstabelecimentoCNPJ,
            // with its PayGo fields.
            Banco.Exec("INSERT INTO KsEstabelecimentoCNPJ (estabelecimentoId, CNPJ, UF, AutenticaPayGo, UsuarioPayGo) VALUES (951, @p0, 'PR', 1, 'paygo951')", cnpj);
            Banco.Exec("INSERT INTO garroNoProduto (itemId, codigoConvenio, EAN) VALUES ('IT951', 301, @p0)", EpharmaApoio.EanMetformina);
            var e = new IntegraEpharma();

            // A product counts as integrated only when its itemId is in garroNoProduto; "IT951X"
            // has no row and gives false.
            Assert.True(e.ProdutoIntegraEPharma("IT951"));
            Assert.False(e.ProdutoIntegraEPharma("IT951X"));
            DataRow est = e.RetornaEstabelecimentosEpharma("951").Rows.Cast<DataRow>().Single();
            Assert.Equal("00009510", est["CodigoTerminal"]);
            Assert.Equal("farmacia951", est["LoginEpharma"]);
            // The lookup by CNPJ returns the GarroNoEstab row, while ListarEstabelecimentoCNPJ
            // below returns the KsEstabelecimentoCNPJ one.
            DataRow porCnpj = new PedidoData { Cnpj = cnpj }.ListarEstabelecimentos().Rows.Cast<DataRow>().Single();
            Assert.Equal(951, Convert.ToInt32(porCnpj["estabelecimentoId"]));
            Assert.Equal("000000000009510", porCnpj["CodigoFarmacia"]);
            DataRow cadastro = new PedidoData { Cnpj = cnpj }.ListarEstabelecimentoCNPJ().Rows.Cast<DataRow>().Single();
            Assert.Equal(951, Convert.ToInt32(cadastro["estabelecimentoId"]));
            Assert.Equal("paygo951", cadastro["UsuarioPayGo"]);
        }
    }

    /// <summary>Job 25: CYDANO.Email against the SMTP stand-in (aiosmtpd, Maildir).</summary>
    public class EpharmaEmailTests
    {
        [Fact]
        public void ConstrutorDeSeisArgumentos_EnviaNaHora()
        {
            // The GUID in each subject, 32 hex digits, keeps ChegouNaCaixa from matching a message
            // left in the Maildir by an earlier run.
            string assunto = "SYDALOR pedido faturado " + Guid.NewGuid().ToString("N"), semCopia = "SYDALOR sem copia " + Guid.NewGuid().ToString("N");

            // The six-argument constructor sends at once, so the object itself is never kept.
            new Email("sydalor@example.com", "farmacia@example.com", assunto, "<p>Pedido 5000101 faturado</p>",
                new List<string> { "copia@example.com" }, null);
            // With null copy lists the message still goes out; the object is kept to send again
            // below.
            var email = new Email("sydalor@example.com", "farmacia@example.com", semCopia, "<p>Pedido 5000102 faturado</p>", null, null);

            // The Cc header must start a line and name the copy address.
            Assert.Matches("(?m)^Cc: copia@example.com", EpharmaApoio.ChegouNaCaixa(assunto));
            Assert.NotNull(EpharmaApoio.ChegouNaCaixa(semCopia));
            // Changing Assunto and calling Send again must deliver a second message under the new
            // subject.
            email.Assunto = "SYDALOR reenvio " + Guid.NewGuid().ToString("N");
            email.Send();   // through the SMTP client the constructor configured
            Assert.NotNull(EpharmaApoio.ChegouNaCaixa(email.Assunto));
        }

        [Fact]
        public void SetSMTPESend_Envia()
        {
            string assunto = "SYDALOR comprovante " + Guid.NewGuid().ToString("N");
            // The four-argument constructor does not send; SetSMTP must supply the client before
            // Send.
            var email = new Email("sydalor@example.com", "farmacia@example.com", assunto, "<p>Comprovante do pedido 5000102</p>");
            email.SetSMTP(new SmtpClient("127.0.0.1", 2525));
            email.Copia.Add("copia@example.com");
            email.CopiarOculta.Add("oculta@example.com");
            // With Html off, the message must go out as text/plain.
            email.Html = false;

            email.Send();

            string mensagem = EpharmaApoio.ChegouNaCaixa(assunto);
            Assert.Matches("(?m)^Cc: copia@example.com", mensagem);
            Assert.Matches("(?m)^X-RcptTo: .*oculta@example.com", mensagem);   // the envelope's recipients
            // The hidden copy must not appear as a Bcc header.
            Assert.DoesNotMatch("(?m)^Bcc:", mensagem);
            Assert.Matches("(?m)^Content-Type: text/plain", mensagem);
        }

        [Theory]
        [InlineData("smtp", "Não foi configurado um servidor smtp!")]
        [InlineData("remetente", "Não foi informado um e-mail remetente!")]
        [InlineData("destinatario", "Não foi informado um e-mail destinatário!")]
        [InlineData("assunto", "Não foi informado um assunto!")]
        public void Send_RecusaMensagemIncompleta(string falta, string mensagem)
        {
            // Each case leaves out one thing. An empty sender, a null recipient and a subject of
            // one space each count as missing; the smtp case simply never calls SetSMTP.
            var email = new Email(falta == "remetente" ? "" : "sydalor@example.com", falta == "destinatario" ? null : "farmacia@example.com",
                falta == "assunto" ? " " : "assunto", "corpo");
            if (falta != "smtp")
                email.SetSMTP(new SmtpClient("127.0.0.1", 2525));

            // Send must throw, and the message must start with the expected text.
            Exception ex = Assert.ThrowsAny<Exception>(() => email.Send());
            Assert.StartsWith(mensagem, ex.Message);
        }
    }

    /// <summary>Job 26: the XML helpers.</summary>
    public class EpharmaXmlTests
    {
        [Fact]
        public void AjudantesDeXml()
        {
            // The XML carries the WsStream namespace, and Deserializar must still fill Codigo and
            // Mensagem.
            var status = (SYDALOR.Entity.Status)IntegraEpharma.Deserializar(
                "<Status xmlns='http://xsd.epharma.com.br/WsStream'><Codigo>00</Codigo><Mensagem>recebido</Mensagem></Status>", typeof(SYDALOR.Entity.Status));
            Assert.Equal("00", status.Codigo);
            Assert.Equal("recebido", status.Mensagem);

            // The expected output shows the xmlns declarations removed while the prefix p: stays
            // on the element name.
            Assert.Equal("<Delivery><Pedidos><p:Pedido>1</p:Pedido></Pedidos></Delivery>", IntegraEpharma.RemoveAllXmlNamespace(
                "<Delivery xmlns=\"http://xsd.epharma.com.br/WsDelivery\"><Pedidos xmlns:p=\"urn:p\" xmlns:ped=\"urn:ped\"><p:Pedido>1</p:Pedido></Pedidos></Delivery>"));

            XElement envelope = XElement.Parse("<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope' xmlns:a='urn:a'>"
                + "<soap:Body a:lang='pt'><a:Erro><a:Mensagem>falhou</a:Mensagem></a:Erro></soap:Body></soap:Envelope>");
            // The element is changed in place and the return value is ignored. Afterwards every
            // element name is namespace-free and the attribute lang is read without its namespace.
            IntegraEpharma.RemoveNamespacePrefix(envelope);
            Assert.All(envelope.DescendantsAndSelf(), el => Assert.Equal(XNamespace.None, el.Name.Namespace));
            Assert.Equal(new[] { "Envelope", "Body", "Erro", "Mensagem" }, envelope.DescendantsAndSelf().Select(el => el.Name.LocalName));
            Assert.Equal("pt", (string)envelope.Element("Body").Attribute("lang"));

            // Attributes and child elements become members. Ean, which has children, and the
            // repeated Telefone elements both come back as List<dynamic>, as the casts below
            // require.
            List<dynamic> itens = XElement.Parse("<Itens><Item seq='1'><Produto>LOSARTANA</Produto><Ean><Codigo>7891000001011</Codigo></Ean></Item>"
                + "<Item seq='2'><Produto>INSULINA</Produto><Telefone>1</Telefone><Telefone>2</Telefone></Item></Itens>").ToDynamicList();
            Assert.Equal(2, itens.Count);
            Assert.Equal("1", (string)itens[0].seq);
            Assert.Equal("LOSARTANA", (string)itens[0].Produto);
            Assert.Equal("7891000001011", (string)Assert.Single((List<dynamic>)itens[0].Ean).Codigo);
            Assert.Equal("INSULINA", (string)itens[1].Produto);
            Assert.Equal(new[] { "1", "2" }, ((List<dynamic>)itens[1].Telefone).Cast<string>());
        }
    }
}
