// Stand-in for Epharma's PBM web service (SOAP 1.2: WsDelivery, WsAutorizador, WsStream) for SYDALOR's tests.
// It is not Epharma's code. It reads what SYDALOR's IntegraEpharma posts (the web:Autenticacao header and the
// document inside web:xml's CDATA), keeps the run's state in memory and computes each reply from the request,
// in the shapes IntegraEpharma parses: soap:Envelope/soap:Body/ExecuteResponse/ExecuteResult/PAYLOAD, no
// soap:Header, PAYLOAD the only child node of ExecuteResult. A wrong login or password, or a request it can't
// read, is an HTTP 500 SOAP 1.2 fault. Dispatch (see the README):
//   WsDelivery  <Delivery xmlns="http://xsd.epharma.com.br/WsDelivery">, Acao: LP orders of a Cnpj; AC an order's
//               occurrences; AP adds an occurrence to an order; LO the occurrence codes the service knows.
//   WsAutorizador <Epharma xmlns="http://xsd.epharma.com.br/autorizador">, Transacao/CodigoProcessamento:
//               0800 terminal initialization; 0100/000000 authorization; 0100/010000 its cancellation;
//               0100/300000 consultation by NSUHost; 0200/000000 sale; 0200/020000 sale cancellation;
//               0500 closing; anything else CodigoResposta 12. A reply answers Transacao + 10 (0810, 0110, ...).
//   WsStream    <Arquivo xmlns="http://xsd.epharma.com.br/WsStream">, Acao DL: checks and acknowledges an order's file.
using System.Globalization;
using System.Xml.Linq;

namespace EpharmaStandIn;

public sealed class Service
{
    static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    static readonly XNamespace Web = "http://webservice.epharma.com.br/";
    static readonly XNamespace D = "http://xsd.epharma.com.br/WsDelivery";
    static readonly XNamespace A = "http://xsd.epharma.com.br/autorizador";
    static readonly XNamespace S = "http://xsd.epharma.com.br/WsStream";

    // The occurrence codes the service knows: the delivery flow of AcompanhaStatusPedido's switch, in its order.
    static readonly (int Codigo, string Descricao, int Ordem)[] Codigos =
    {
        (1, "Pedido aprovado", 1), (41, "Pedido recebido pela farmacia", 2), (42, "Pedido em separacao", 3),
        (43, "Pedido separado", 4), (46, "Nota fiscal emitida", 5), (47, "Pedido embalado", 6),
        (7, "Pedido coletado pela transportadora", 7), (6, "Pedido em transito", 8),
        (52, "Pedido na unidade de distribuicao", 9), (25, "Pedido saiu para entrega", 10),
        (34, "Pedido entregue ao beneficiario", 11), (48, "Comprovante de entrega recebido", 12),
        (49, "Comprovante de entrega conferido", 13), (8, "Pedido finalizado", 14), (9, "Pedido cancelado", 99),
    };

    sealed class Order
    {
        public string Numero, Cnpj, Beneficiario, DataHora;
        public XElement Xml;                       // the Pedido as LP lists it (domain shape, no Ocorrencias)
        public List<(int Codigo, string Descricao, int Ordem)> Ocorrencias = new();
    }
    sealed class Card { public int Desconto; }
    sealed class Med
    {
        public string Tipo, Codigo, Categoria, Nome, MenorPreco;
        public int Qtd; public long Pmc, Pf, Pv, Pa, Repasse;
    }
    sealed class Auth
    {
        public string Nsu, Cartao, Terminal, Farmacia, Paciente, Estado = "autorizada"; // vendida, cancelada
        public XElement Receita; public DateTime Data; public List<Med> Meds = new();
    }
    sealed class Sale
    {
        public string Nsu, Terminal, Farmacia; public List<Auth> Auths; public DateTime Data;
        public long Total; public bool Cancelada;
    }

    readonly string login, senha;
    readonly Dictionary<string, Order> orders = new();
    readonly Dictionary<string, Card> cards = new();
    readonly Dictionary<string, string> produtos = new();          // EAN -> product name, from the orders' items
    readonly Dictionary<string, Auth> auths = new();
    readonly Dictionary<string, Sale> sales = new();
    readonly Dictionary<string, (string Terminal, string Farmacia)> terminais = new();   // by CNPJ + terminal
    readonly object gate = new();
    int nextNsu = 100000, nextTerminal = 0;

    public string Summary => $"{orders.Count} orders, {cards.Count} cards";

    public Service(string login, string senha, string pedidosFile, string cartoesFile)
    {
        this.login = login; this.senha = senha;
        foreach (var p in XDocument.Load(pedidosFile).Root.Elements().Where(e => e.Name.LocalName == "Pedido"))
        {
            var xml = InDelivery(p);
            var o = new Order
            {
                Numero = xml.V("NumeroPedido"), Cnpj = Digits(xml.V("Cnpj")),
                Beneficiario = xml.V("DadosBeneficiario", "Nome"), DataHora = xml.V("DataHoraPedido"), Xml = xml,
            };
            foreach (var oc in xml.El("Ocorrencias")?.Elements() ?? Enumerable.Empty<XElement>())
                o.Ocorrencias.Add((int.Parse(oc.V("Codigo")), oc.V("Descricao"), int.Parse(oc.V("Ordem"))));
            if (o.Ocorrencias.Count == 0) o.Ocorrencias.Add((1, Descricao(1), 1));
            xml.El("Ocorrencias")?.Remove();
            orders[Norm(o.Numero)] = o;
            foreach (var item in xml.El("Itens")?.Elements() ?? Enumerable.Empty<XElement>())
                foreach (var ean in item.El("Ean")?.Elements() ?? Enumerable.Empty<XElement>())
                    produtos[ean.Value.Trim()] = item.V("Produto");
            string cartao = xml.V("DadosBeneficiario", "Cartao");
            if (cartao.Length > 0) cards[Norm(cartao)] = new Card { Desconto = 10 };
        }
        if (File.Exists(cartoesFile))
            foreach (var c in XDocument.Load(cartoesFile).Root.Elements())
                cards[Norm(c.V("Numero"))] = new Card { Desconto = int.TryParse(c.V("Desconto"), out int d) ? d : 10 };
    }

    // ---------------------------------------------------------------- SOAP
    public (int Status, string Xml) Handle(string body)
    {
        lock (gate)
        {
            XElement env;
            try { env = XDocument.Parse(body.Trim()).Root; }
            catch (Exception ex) { return Fault("Requisicao nao e um XML valido: " + ex.Message); }
            var auth = env.Descendants().FirstOrDefault(e => e.Name.LocalName == "Autenticacao");
            string servico = auth.V("nmServico");
            if (auth == null || auth.V("nmLogin") != login || auth.V("senha") != senha)
                return Fault("Usuario ou senha invalidos para o servico " + servico);
            var xmlNode = env.Descendants().FirstOrDefault(e => e.Name.LocalName == "xml" && e.Parent?.Name.LocalName == "Execute");
            string doc = string.Concat(xmlNode?.Nodes().OfType<XCData>().Select(c => c.Value) ?? Enumerable.Empty<string>()).Trim();
            if (doc.Length == 0) return Fault("Documento ausente: web:xml deve trazer o documento em CDATA");
            XElement req;
            try { req = XDocument.Parse(doc).Root; }
            catch (Exception ex) { return Fault("Documento em web:xml nao e um XML valido: " + ex.Message); }

            XElement payload = (servico, req.Name.LocalName) switch
            {
                ("WsDelivery", "Delivery") => Delivery(req),
                ("WsAutorizador", "Epharma") => Autorizador(req),
                ("WsStream", "Arquivo") => Stream(req),
                _ => null,
            };
            if (payload == null)
                return Fault($"Servico '{servico}' desconhecido ou documento '{req.Name.LocalName}' nao pertence a ele");
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body",
                    new XElement(Web + "ExecuteResponse", new XAttribute("xmlns", Web.NamespaceName),
                        new XElement(Web + "ExecuteResult", payload))));
            return (200, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
        }
    }

    static (int, string) Fault(string reason)
    {
        Log("-", "-", "HTTP 500 soap:Fault: " + reason);
        var fault = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XElement(Soap + "Body",
                new XElement(Soap + "Fault",
                    new XElement(Soap + "Code", new XElement(Soap + "Value", "soap:Sender")),
                    new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "pt-BR"), reason)),
                    new XElement(Soap + "Detail",
                        new XElement(Web + "Erro", new XAttribute("xmlns", Web.NamespaceName), new XElement(Web + "Mensagem", reason))))));
        return (500, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + fault.ToString(SaveOptions.DisableFormatting));
    }

    static void Log(string servico, string acao, string resultado) =>
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {servico} {acao} -> {resultado}");

    // ---------------------------------------------------------------- WsDelivery
    XElement Delivery(XElement r)
    {
        string acao = r.V("Acao");
        XElement reply = acao switch
        {
            "LP" => ListaPedidos(r),
            "AC" => Acompanha(r),
            "AP" => AtualizaPedido(r),
            "LO" => new XElement(D + "Ocorrencias", Codigos.Select(c => Ocorrencia(c.Codigo, c.Descricao, c.Ordem))),
            _ => Status(D, "98", $"Acao '{acao}' invalida: use LP, AC, AP ou LO"),
        };
        Log("WsDelivery", acao, reply.Name.LocalName == "Status" ? "Status " + reply.V("Codigo") : reply.Name.LocalName);
        return new XElement(D + "Delivery", new XAttribute("xmlns", D.NamespaceName), reply);
    }

    XElement ListaPedidos(XElement r)
    {
        string cnpj = Digits(r.V("Cnpj"));
        return new XElement(D + "Pedidos", orders.Values.Where(o => cnpj.Length > 0 && o.Cnpj == cnpj).Select(o => new XElement(o.Xml)));
    }

    XElement Acompanha(XElement r)
    {
        string numero = r.V("Pedidos", "Pedido", "NumeroPedido");
        if (!orders.TryGetValue(Norm(numero), out var o)) return Status(D, "01", $"Pedido {numero} nao encontrado");
        return new XElement(D + "Pedidos", new XElement(D + "Pedido",
            new XElement(D + "NumeroPedido", o.Numero),
            new XElement(D + "NomeBeneficiario", o.Beneficiario),
            new XElement(D + "DataHoraPedido", Iso(o.DataHora)),
            new XElement(D + "Ocorrencias", o.Ocorrencias.Select(c => Ocorrencia(c.Codigo, c.Descricao, c.Ordem)))));
    }

    XElement AtualizaPedido(XElement r)
    {
        var p = r.El("Pedidos", "Pedido");
        string numero = p.V("NumeroPedido");
        if (!orders.TryGetValue(Norm(numero), out var o)) return Status(D, "01", $"Pedido {numero} nao encontrado");
        if (!int.TryParse(p.V("CodigoOcorrencia"), out int codigo) || !Codigos.Any(c => c.Codigo == codigo))
            return Status(D, "02", $"Ocorrencia '{p.V("CodigoOcorrencia")}' desconhecida");
        string cnpj = Digits(p.V("Cnpj"));
        if (cnpj.Length > 0 && cnpj != o.Cnpj) return Status(D, "03", $"Pedido {numero} nao pertence ao CNPJ {p.V("Cnpj")}");
        int ultimo = o.Ocorrencias[^1].Codigo;
        if (ultimo == 8 || ultimo == 9) return Status(D, "04", $"Pedido {numero} encerrado ({Descricao(ultimo)})");
        o.Ocorrencias.Add((codigo, Descricao(codigo), o.Ocorrencias.Count + 1));
        return Status(D, "00", $"Ocorrencia {codigo} - {Descricao(codigo)} registrada no pedido {o.Numero}");
    }

    static XElement Ocorrencia(int codigo, string descricao, int ordem) => new(D + "Ocorrencia",
        new XElement(D + "Codigo", codigo), new XElement(D + "Descricao", descricao), new XElement(D + "Ordem", ordem));

    static string Descricao(int codigo) => Codigos.First(c => c.Codigo == codigo).Descricao;

    static XElement Status(XNamespace ns, string codigo, string mensagem) =>
        new(ns + "Status", new XElement(ns + "Codigo", codigo), new XElement(ns + "Mensagem", mensagem));

    // ---------------------------------------------------------------- WsStream
    XElement Stream(XElement r)
    {
        string numero = r.V("NumeroPedido"), acao = r.V("Acao");
        XElement status;
        if (acao != "DL") status = Status(S, "98", $"Acao '{acao}' invalida: use DL");
        else if (!orders.TryGetValue(Norm(numero), out var o)) status = Status(S, "01", $"Pedido {numero} nao encontrado");
        else
        {
            string b64 = new string(r.V("ArquivoBase64").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            var buffer = new byte[b64.Length];
            if (b64.Length == 0 || !Convert.TryFromBase64String(b64, buffer, out int size))
                status = Status(S, "99", "Arquivo invalido: ArquivoBase64 vazio ou nao esta em base64");
            else
                status = Status(S, "00", $"Arquivo {r.V("Tipo")} .{r.V("Extensao").TrimStart('.')} do pedido {o.Numero} recebido ({size} bytes)");
        }
        Log("WsStream", acao, "Status " + status.V("Codigo"));
        return new XElement(S + "Arquivo", new XAttribute("xmlns", S.NamespaceName),
            new XElement(S + "NumeroPedido", numero), new XElement(S + "Cnpj", r.V("Cnpj")), status);
    }

    // ---------------------------------------------------------------- WsAutorizador
    XElement Autorizador(XElement r)
    {
        string transacao = r.V("Transacao"), proc = r.V("CodigoProcessamento");
        XElement reply = (transacao, proc) switch
        {
            ("0800", _) => Inicializacao(r),
            ("0100", "000000") => Autorizacao(r),
            ("0100", "010000") => CancelaAutorizacao(r),
            ("0100", "300000") => Consulta(r),
            ("0200", "000000") => Venda(r),
            ("0200", "020000") => CancelaVenda(r),
            ("0500", _) => Fechamento(r),
            _ => Refusal(r, "12", $"Transacao invalida ({transacao}/{proc})"),
        };
        Log("WsAutorizador", transacao + "/" + proc, "CodigoResposta " + reply.V("CodigoResposta")
            + (reply.El("NSUHost") != null ? " NSUHost " + reply.V("NSUHost") : ""));
        return reply;
    }

    // The fields every reply repeats from its request, then the given content.
    static XElement Reply(XElement r, params object[] content)
    {
        string t = r.V("Transacao");
        string resp = t.Length == 4 && int.TryParse(t, out int n) ? (n + 10).ToString("D4") : t;
        return new XElement(A + "Epharma", new XAttribute("xmlns", A.NamespaceName),
            new XElement(A + "Transacao", resp),
            new[] { "NumeroCartao", "CodigoProcessamento", "NSUPos", "TipoConvenio", "CodigoControle", "CodigoRedePBMS",
                    "VersaoLayout", "CodigoTerminal", "CodigoFarmacia" }
                .Where(f => r.El(f) != null).Select(f => new XElement(A + f, r.V(f))),
            content);
    }

    static XElement Refusal(XElement r, string codigo, string mensagem) =>
        Reply(r, new XElement(A + "CodigoResposta", codigo), new XElement(A + "Mensagem", mensagem));

    string NewNsu() => (++nextNsu).ToString("D6");

    XElement Inicializacao(XElement r)
    {
        string cnpj = Digits(r.V("CNPJLojaTerminal"));
        if (cnpj.Length != 14) return Refusal(r, "30", $"CNPJ da loja invalido: '{r.V("CNPJLojaTerminal")}'");
        string terminal = Norm(r.V("CodigoTerminal")), farmacia = Norm(r.V("CodigoFarmacia"));
        string key = cnpj + "/" + terminal;
        if (!terminais.TryGetValue(key, out var t))
        {
            t = (terminal.Length > 0 ? terminal : (++nextTerminal).ToString(), farmacia.Length > 0 ? farmacia : cnpj);
            terminais[key] = t;
            if (terminal.Length == 0) terminais[cnpj + "/" + t.Terminal] = t;
        }
        var now = DateTime.Now;
        return new XElement(A + "Epharma", new XAttribute("xmlns", A.NamespaceName),
            new XElement(A + "Transacao", "0810"),
            new XElement(A + "CodigoProcessamento", r.El("CodigoProcessamento") != null ? r.V("CodigoProcessamento") : "000000"),
            new XElement(A + "CNPJLojaTerminal", cnpj),
            new XElement(A + "Data", now.ToString("yyyyMMdd")),
            new XElement(A + "DataTransmissao", now.ToString("yyyyMMddHHmmss")),
            new XElement(A + "NSUPos", r.V("NSUPos")),
            new XElement(A + "CodigoRedePBMS", "009"), new XElement(A + "VersaoLayout", "007"),
            new XElement(A + "CodigoTerminal", t.Terminal.PadLeft(8, '0')),
            new XElement(A + "CodigoFarmacia", t.Farmacia.PadLeft(15, '0')),
            new XElement(A + "CodigoResposta", "00"));
    }

    XElement Autorizacao(XElement r)
    {
        string cartao = r.V("NumeroCartao");
        if (!cards.TryGetValue(Norm(cartao), out var card))
            return Refusal(r, "14", "Cartao nao cadastrado");
        var meds = r.El("InformacoesMedicamentos")?.Elements().Where(e => e.Name.LocalName == "Medicamento").ToList();
        if (meds == null || meds.Count == 0) return Refusal(r, "30", "Nenhum medicamento informado");
        string pedido = r.V("NumeroPedido");
        if (pedido.Length > 0 && !orders.ContainsKey(Norm(pedido)))
            return Refusal(r, "15", $"Pedido delivery {pedido} nao encontrado");
        var a = new Auth
        {
            Cartao = cartao, Terminal = Norm(r.V("CodigoTerminal")), Farmacia = Norm(r.V("CodigoFarmacia")),
            Paciente = r.V("DadosPacientes", "Paciente", "Nome"), Data = DateTime.Now,
            Receita = r.El("InformacaoConsultaReceita", "InformacaoConsulta", "InformacaoReceitaNaoCadastrada"),
        };
        foreach (var m in meds)
        {
            string ean = m.V("CodigoMedicamento");
            if (ean.Length == 0) return Refusal(r, "30", "Medicamento sem CodigoMedicamento");
            if (!int.TryParse(m.V("Quantidade"), out int qtd) || qtd <= 0)
                return Refusal(r, "13", $"Quantidade invalida para o medicamento {ean}: '{m.V("Quantidade")}'");
            long pmc = Cents(m.V("ValorPrecoBase")), menor = Cents(m.V("ValorMenorPreco"));
            long pv = (long)Math.Round(pmc * (100 - card.Desconto) / 100m, MidpointRounding.AwayFromZero);
            bool usaMenor = menor > 0 && menor < pv;
            if (usaMenor) pv = menor;
            a.Meds.Add(new Med
            {
                Tipo = m.V("TipoMedicamento"), Codigo = ean, Categoria = m.V("CodigoCategoriaProduto"),
                Nome = produtos.TryGetValue(ean, out var nome) ? nome : "MEDICAMENTO " + ean,
                Qtd = qtd, Pmc = pmc, Pv = pv, MenorPreco = usaMenor ? "S" : "N",
                Pf = (long)Math.Round(pmc * 0.75m), Pa = (long)Math.Round(pmc * 0.70m), Repasse = (pmc - pv) * qtd,
            });
        }
        a.Nsu = NewNsu();
        auths[a.Nsu] = a;
        return Reply(r,
            new XElement(A + "NSUHost", a.Nsu),
            new XElement(A + "CodigoResposta", "00"),
            new XElement(A + "Mensagem", $"Autorizacao aprovada - desconto de {card.Desconto}%"),
            Medicamentos(a),
            pedido.Length > 0 ? new XElement(A + "NumeroPedido", pedido) : null,
            Pacientes(a));
    }

    static XElement Medicamentos(Auth a) => new(A + "InformacoesMedicamentos", a.Meds.Select(m => new XElement(A + "Medicamento",
        new XElement(A + "TipoMedicamento", m.Tipo), new XElement(A + "CodigoMedicamento", m.Codigo),
        new XElement(A + "CodigoCategoriaProduto", m.Categoria), new XElement(A + "NomeMedicamento", m.Nome),
        new XElement(A + "QuantidadeAprovada", m.Qtd.ToString("D2")),
        new XElement(A + "PrecoMaximoConsumidor", m.Pmc.ToString("D7")), new XElement(A + "PrecoFabricaUnitario", m.Pf.ToString("D7")),
        new XElement(A + "PrecoVenda", m.Pv.ToString("D7")), new XElement(A + "PrecoAquisicaoUnitario", m.Pa.ToString("D7")),
        new XElement(A + "ValorRepasseVarejo", m.Repasse.ToString("D7")), new XElement(A + "MotivoRejeicao", "00"),
        new XElement(A + "IndicadorUsoMenorPreco", m.MenorPreco))));

    static XElement Pacientes(Auth a) => string.IsNullOrEmpty(a.Paciente) ? null
        : new XElement(A + "DadosPacientes", new XElement(A + "Paciente", new XElement(A + "Nome", a.Paciente)));

    // Finds the authorization of an NSUHost; null with the refusal when it is unknown or cancelled.
    Auth Find(string nsu, out (string Codigo, string Mensagem) refusal)
    {
        refusal = default;
        if (!auths.TryGetValue(Norm(nsu), out var a)) { refusal = ("25", $"NSU {nsu} nao encontrado"); return null; }
        if (a.Estado == "cancelada") { refusal = ("26", $"Autorizacao NSU {nsu} cancelada"); return null; }
        return a;
    }

    XElement CancelaAutorizacao(XElement r)
    {
        string nsu = r.V("NSUHost");
        var a = Find(nsu, out var no);
        if (a == null) return Refusal(r, no.Codigo, no.Mensagem);
        if (a.Estado == "vendida") return Refusal(r, "27", $"Autorizacao NSU {nsu} ja confirmada em venda: cancele a venda");
        a.Estado = "cancelada";
        return Reply(r, new XElement(A + "NSUHost", NewNsu()), new XElement(A + "CodigoResposta", "00"),
            new XElement(A + "Mensagem", $"Autorizacao NSU {a.Nsu} cancelada"));
    }

    XElement Consulta(XElement r)
    {
        string nsu = r.V("InformacaoConsultaReceita", "InformacaoConsulta", "NSUHost");
        var a = Find(nsu, out var no);
        if (a == null) return Refusal(r, no.Codigo, no.Mensagem);
        string cartao = Norm(r.V("NumeroCartao"));
        if (cartao.Length > 0 && cartao != Norm(a.Cartao))
            return Refusal(r, "25", $"NSU {nsu} nao encontrado para o cartao {r.V("NumeroCartao")}");
        var receita = a.Receita;
        var reply = Reply(r, new XElement(A + "NSUHost", a.Nsu), new XElement(A + "CodigoResposta", "00"),
            new XElement(A + "InformacaoConsultaReceita", new XElement(A + "InformacaoReceita",
                new XElement(A + "DataValidadeConsulta", a.Data.AddDays(30).ToString("yyyyMMdd")),
                new XElement(A + "InformacaoReceitaCadastradaAnteriormente",
                    new[] { "DataReceitaMedica", "TipoIdentificadorProfissional", "IdentificadorProfissional", "UFMedico" }
                        .Select(f => new XElement(A + f, receita.V(f)))))),
            Medicamentos(a), Pacientes(a));
        reply.Element(A + "NumeroCartao")?.SetValue(a.Cartao);
        return reply;
    }

    XElement Venda(XElement r)
    {
        var nsus = r.El("NSUHosts")?.Elements().Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToList();
        if (nsus == null || nsus.Count == 0) return Refusal(r, "30", "Nenhum NSU informado em NSUHosts");
        var list = new List<Auth>();
        foreach (string nsu in nsus.Distinct())
        {
            var a = Find(nsu, out var no);
            if (a == null) return Refusal(r, no.Codigo, no.Mensagem);
            if (a.Estado == "vendida") return Refusal(r, "27", $"Autorizacao NSU {nsu} ja confirmada em venda");
            list.Add(a);
        }
        string documento;
        var fiscal = r.El("InformacaoFiscal");
        if (fiscal.El("ChaveNFe") != null)
        {
            string chave = fiscal.V("ChaveNFe", "NumeroChaveNfe");
            if (chave.Length != 44 || !chave.All(char.IsAsciiDigit))
                return Refusal(r, "28", $"Chave da NF-e invalida: '{chave}' (44 digitos)");
            documento = "NF-e " + chave;
        }
        else if (fiscal.El("DocumentoFiscal") != null)
        {
            string cupom = fiscal.V("DocumentoFiscal", "NumeroCupomFiscalPDV");
            if (cupom.Length == 0 || !cupom.All(char.IsAsciiDigit) || Norm(cupom).Length == 0)
                return Refusal(r, "28", $"Numero do cupom fiscal invalido: '{cupom}'");
            documento = "cupom " + cupom + " PDV " + fiscal.V("DocumentoFiscal", "NumeroPDVLoja");
        }
        else return Refusal(r, "28", "Documento fiscal ausente: envie ChaveNFe ou DocumentoFiscal");

        string terminal = Norm(r.V("CodigoTerminal")), farmacia = Norm(r.V("CodigoFarmacia"));
        var sale = new Sale
        {
            Nsu = NewNsu(), Auths = list, Data = DateTime.Now,
            Terminal = terminal.Length > 0 ? terminal : list[0].Terminal, Farmacia = farmacia.Length > 0 ? farmacia : list[0].Farmacia,
            Total = list.SelectMany(a => a.Meds).Sum(m => m.Pv * m.Qtd),
        };
        foreach (var a in list) a.Estado = "vendida";
        sales[sale.Nsu] = sale;
        return Reply(r, new XElement(A + "NSUHost", sale.Nsu), new XElement(A + "CodigoResposta", "00"),
            new XElement(A + "Mensagem", $"Venda confirmada: {list.Count} autorizacao(oes), {documento}, total {Money(sale.Total)}"));
    }

    XElement CancelaVenda(XElement r)
    {
        string nsu = r.V("NSUHost");
        // the sale's own NSUHost, or the NSUHost of an authorization confirmed in it
        var sale = sales.TryGetValue(Norm(nsu), out var s) ? s
                   : sales.Values.LastOrDefault(v => v.Auths.Any(a => a.Nsu == Norm(nsu)));
        if (sale == null) return Refusal(r, "25", $"Venda NSU {nsu} nao encontrada");
        if (sale.Cancelada) return Refusal(r, "26", $"Venda NSU {sale.Nsu} ja cancelada");
        sale.Cancelada = true;
        foreach (var a in sale.Auths) a.Estado = "cancelada";
        return Reply(r, new XElement(A + "NSUHost", NewNsu()), new XElement(A + "CodigoResposta", "00"),
            new XElement(A + "Mensagem", $"Venda NSU {sale.Nsu} cancelada"));
    }

    XElement Fechamento(XElement r)
    {
        string terminal = Norm(r.V("CodigoTerminal")), farmacia = Norm(r.V("CodigoFarmacia"));
        var dia = sales.Values.Where(s => !s.Cancelada && s.Data.Date == DateTime.Today
                                          && s.Terminal == terminal && s.Farmacia == farmacia).ToList();
        long total = dia.Sum(s => s.Total);
        string cupom = $"FECHAMENTO TERMINAL {terminal.PadLeft(8, '0')} FARMACIA {farmacia.PadLeft(15, '0')} "
                       + $"DATA {DateTime.Today:dd/MM/yyyy} QTDE VENDAS {dia.Count} TOTAL {Money(total)}";
        return Reply(r, new XElement(A + "Data", DateTime.Today.ToString("yyyyMMdd")),
            new XElement(A + "NSUHost", NewNsu()), new XElement(A + "CodigoResposta", "00"),
            new XElement(A + "Mensagem", "Fechamento realizado"), new XElement(A + "CupomImpresso", cupom),
            new XElement(A + "QuantidadeVendas", dia.Count), new XElement(A + "ValorTotalVendas", total.ToString("D9")));
    }

    // ---------------------------------------------------------------- helpers
    static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
    static string Norm(string s) => s.Trim().TrimStart('0');          // card, NSU, order, terminal: callers pad
    static long Cents(string s) => long.TryParse(s.Trim(), out long v) ? v : 0;
    static string Money(long cents) => $"R$ {cents / 100},{cents % 100:D2}";

    static string Iso(string date) =>
        DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-ddTHH:mm:ss") : date;

    // A copy of a data-file element with every element in the WsDelivery namespace.
    static XElement InDelivery(XElement e) => new(D + e.Name.LocalName, e.Attributes().Where(a => !a.IsNamespaceDeclaration),
        e.Nodes().Select<XNode, object>(n => n is XElement c ? InDelivery(c) : n is XText t && !string.IsNullOrWhiteSpace(t.Value) ? new XText(t.Value.Trim()) : null));
}

static class XmlExtensions
{
    // Element by local names (namespaces vary between requests), and its trimmed value ("" when absent).
    public static XElement El(this XElement e, params string[] path)
    {
        foreach (string name in path) e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        return e;
    }

    public static string V(this XElement e, params string[] path) => (e.El(path)?.Value ?? "").Trim();
}
