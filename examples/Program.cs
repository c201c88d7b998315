// SYDALOR example: the ERP's part of one delivery order, against the stand-ins that stubs/start.sh starts.
// It lists a CNPJ's orders, stores the first one, asks for its authorization, confirms the sale with the
// invoice's NF-e key and closes the day, printing each result.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using SYDALOR;
using SYDALOR.DOMINIO;

class Program
{
    /// <summary>
    /// Login and Senha go to every IntegraEpharma call; Cnpj selects the orders and is the pharmacy
    /// code in the authorization and the closing; Terminal goes with both and into the log.
    /// </summary>
    const string Login = "farmacia", Senha = "segredo", Cnpj = "11222333000181", Terminal = "00000001";

    static void Main()
    {
        // The ERP's setup: Epharma's URL and the establishment that issues the invoice.
        Sql("DELETE FROM ksParametrosConfig WHERE parametroKey = 'UrlEpharma'");
        // The DELETE just before it keeps a single UrlEpharma row however often this runs; the
        // value is the UrlEpharma entry of appSettings.
        Sql("INSERT INTO ksParametrosConfig (parametroKey, parametroValue) VALUES ('UrlEpharma', @p0)", ConfigurationManager.AppSettings["UrlEpharma"]);
        Sql("INSERT INTO KsEstabelecimentoCNPJ (estabelecimentoId, CNPJ, UF) VALUES (1, @p0, 'SP')", Cnpj);

        IntegraEpharma integra = new IntegraEpharma();
        Pedidos pedidos = integra.ListaPedido(Login, Senha, Cnpj);
        Console.WriteLine("ListaPedido: {0} pedido(s) do CNPJ {1}", pedidos.Pedido.Count, Cnpj);
        // Only the first order is handled; an empty list makes this index throw.
        PedidoEpharma p = pedidos.Pedido[0];

        // Order fields arrive as strings: the order number, client code and prescriber code must
        // be integers and the date must parse, or Parse throws before the order is stored.
        PedidoData pedido = new PedidoData
        {
            NumeroPedido = int.Parse(p.NumeroPedido), Cnpj = p.Cnpj, CodigoCliente = int.Parse(p.DadosCliente.Codigo),
            NomeCliente = p.DadosCliente.Nome, DataHoraPedido = DateTime.Parse(p.DataHoraPedido), medicoTipo = p.DadosClinicos.Tipo,
            medicoNome = p.DadosClinicos.Nome, medicoCodigo = int.Parse(p.DadosClinicos.Codigo), medicoUf = p.DadosClinicos.Uf, pedidoStatus = "PENDENTE"
        };
        // Incluir returns the new pedidoId, the key that ties the beneficiary, the items, the log
        // row and the sale to this order.
        int pedidoId = pedido.Incluir();
        DadosBeneficiario b = p.DadosBeneficiario;
        new ClienteEpharma { pedidoId = pedidoId, Cartao = b.Cartao, CodigoCartao = b.CodigoCartao, Cpf = b.Cpf, Matricula = b.Matricula, Nome = b.Nome, NomeCartao = b.NomeCartao, Email = b.Email }.Incluir();
        List<Medicamento> medicamentos = new List<Medicamento>();
        foreach (ItemEpharma item in p.Itens.Item)
        {
            // Each item keeps only its first EAN code, and the same code names the medicine in the
            // authorization, so both lists match item by item.
            new PedidoItemData { pedidoId = pedidoId, Produto = item.Produto, Ean = item.Ean.Codigo[0], Termolabil = item.Termolabil, Quantidade = int.Parse(item.Quantidade) }.Incluir();
            // The quantity string is passed as it is; the price fields are constants, not read
            // from the order.
            medicamentos.Add(new Medicamento { TipoMedicamento = "1", CodigoMedicamento = item.Ean.Codigo[0], Quantidade = item.Quantidade, ValorPrecoBase = "2500", ValorMenorPreco = "0", CodigoTabelaPreco = "1", CodigoCategoriaProduto = "1" });
        }
        Console.WriteLine("Pedido {0} gravado: pedidoId {1}, {2} item(ns)", p.NumeroPedido, pedidoId, medicamentos.Count);

        // The prescription date is today as eight digits, year then month then day; the
        // prescriber's code and UF come from the order's clinical data.
        IntegraEpharmaSolicitacaoAutorizacaoDelivery solicitacao = new IntegraEpharmaSolicitacaoAutorizacaoDelivery
        {
            Transacao = "0100", NumeroCartao = b.Cartao, CodigoProcessamento = "000000", CodigoConvenioSaude = "1", NSUPos = "1", TipoConvenio = "2",
            CodigoControle = "0", CodigoRedePBMS = "009", VersaoLayout = "007", CodigoTerminal = Terminal, CodigoFarmacia = Cnpj, NumeroPedido = p.NumeroPedido,
            InformacaoConsultaReceita = new InformacaoConsultaReceita { InformacaoConsulta = new InformacaoConsulta { InformacaoReceitaNaoCadastrada = new InformacaoReceitaNaoCadastrada {
                DataReceitaMedica = DateTime.Today.ToString("yyyyMMdd"), TipoIdentificadorProfissional = "1", IdentificadorProfissional = p.DadosClinicos.Codigo, UFMedico = p.DadosClinicos.Uf } } },
            InformacoesMedicamentos = new InformacoesMedicamentos { Medicamento = medicamentos }
        };
        // The NSUHost returned here is what the invoiced item rows and the log record below.
        IntegraEpharmaSolicitacaoAutorizacaoResponse autorizacao = integra.SolicitacaoAutorizacaoDelivery(Login, Senha, solicitacao);
        Console.WriteLine("Autorizacao: resposta {0}, NSU {1}", autorizacao.CodigoResposta, autorizacao.NSUHost);
        foreach (MedicamentoResponse m in autorizacao.InformacoesMedicamentos.Medicamento)
            Console.WriteLine("  {0} {1}: quantidade {2}, preco {3}", m.CodigoMedicamento, m.NomeMedicamento, m.QuantidadeAprovada, m.PrecoVenda);

        // The ERP invoices the order: its items carry the NSU, the invoice is stored, the authorization is logged.
        Sql("INSERT INTO ksNotaFiscal (cod_estabel, serie, nr_nota_fis, dt_emis_nota) VALUES ('1', '1', '4521', @p0)", DateTime.Now);
        // Each medicine becomes an item row with the NSU and invoice series 1, number 4521, the
        // same keys as the ksNotaFiscal row above and the invoice sent to Venda; a quantity of '2'
        // is stored as 2.
        foreach (Medicamento m in medicamentos)
            Sql("INSERT INTO KsPedidoItem (pedidoId, itemId, pedidoItemQuantidade, pedidoEpharmaNSU, estabelecimentoIdNF, notaFiscalSerie, notaFiscalNumero) VALUES (@p0, @p1, @p2, @p3, '1', '1', '4521')",
                pedidoId, m.CodigoMedicamento, decimal.Parse(m.Quantidade), autorizacao.NSUHost);
        new LogIntegracao
        {
            pedidoId = pedidoId, TipoTransacao = "SolicitacaoAutorizacao", Transacao = "0100", NumeroCartao = b.Cartao, CodigoControle = "000", CodigoTerminal = Terminal,
            CodigoFarmacia = Cnpj, CodigoResposta = autorizacao.CodigoResposta, NSUHost = autorizacao.NSUHost, xmlEnvio = autorizacao.xmlEnvio,
            xmlResposta = autorizacao.xmlRetorno, NumeroPedido = p.NumeroPedido, DataInclusao = DateTime.Now
        }.Incluir();

        IntegraEpharmaVendaResponse venda = integra.Venda(Login, Senha, new IntegraEpharmaVenda
        {
            pedidoId = pedidoId, NumeroPedido = int.Parse(p.NumeroPedido), estabelecimentoId = "1",
            InformacaoFiscal = new InformacaoFiscal { DocumentoFiscalNFe = new DocumentoFiscalNFe { NumeroNota = "4521", SerieNota = "1" } }
        });
        Console.WriteLine("Venda: resposta {0}, NSU {1}, {2}", venda.CodigoResposta, venda.NSUHost, venda.Mensagem);

        // The closing carries no order or NSU, only the terminal, the CNPJ and protocol fields;
        // its NSUPos is 2, where the authorization used 1.
        IntegraEpharmaFechamentoResponse fechamento = integra.Fechamento(Login, Senha, new IntegraEpharmaFechamento
        {
            CodigoProcessamento = "0", NSUPos = "2", CodigoControle = "000", CodigoRedePBMS = "009", VersaoLayout = "007", CodigoTerminal = Terminal, CodigoFarmacia = Cnpj
        });
        Console.WriteLine("Fechamento: resposta {0}, {1}", fechamento.CodigoResposta, fechamento.CupomImpresso);
    }

    static void Sql(string sql, params object[] valores)
    {
        // Every call opens and closes its own connection from defaultConnection, so the statements
        // run one by one with no transaction around them.
        using (SqlConnection c = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString))
        using (SqlCommand cmd = new SqlCommand(sql, c))
        {
            // Values bind by position, the first to @p0, the second to @p1; AddWithValue types
            // each from its .NET value, so DateTime.Now binds as a datetime.
            for (int i = 0; i < valores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            c.Open();
            cmd.ExecuteNonQuery();
        }
    }
}
