// Substituto de KraftSalesBusiness.IntegracoesExternasBusiness e RetornoNota, o serviço de notas fiscais (NF-e)
// do ERP, que não está neste repositório: acha a nota em ksNotaFiscal (e o CNPJ/UF do estabelecimento em
// KsEstabelecimentoCNPJ) pela connection string "defaultConnection" e devolve o XML nfeProc com a chave de acesso.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security;

namespace KraftSalesBusiness
{
    public class RetornoNota
    {
        /// <summary>"OK" ou "ERRO".</summary>
        public string Status { get; set; }
        /// <summary>O XML da NF-e (Status "OK") ou o motivo do erro.</summary>
        public string XML { get; set; }
    }

    public class IntegracoesExternasBusiness
    {
        private const string CabecalhoXml = "<?xml version='1.0' encoding='UTF-8'?>";

        private static readonly Dictionary<string, int> CodigosUF = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {"RO",11},{"AC",12},{"AM",13},{"RR",14},{"PA",15},{"AP",16},{"TO",17},
            {"MA",21},{"PI",22},{"CE",23},{"RN",24},{"PB",25},{"PE",26},{"AL",27},{"SE",28},{"BA",29},
            {"MG",31},{"ES",32},{"RJ",33},{"SP",35},{"PR",41},{"SC",42},{"RS",43},
            {"MS",50},{"MT",51},{"GO",52},{"DF",53}
        };

        private const string Query = @"SELECT NF.dt_emis_nota, EST.CNPJ, EST.UF
FROM ksNotaFiscal NF WITH (NOLOCK)
INNER JOIN KsEstabelecimentoCNPJ EST WITH (NOLOCK) ON EST.estabelecimentoId = NF.cod_estabel
WHERE NF.nr_nota_fis = @nota AND NF.serie = @serie AND NF.cod_estabel = @estab";

        public RetornoNota RetornoXMLNotas(string numeroNota, string serieNota, string estabelecimentoId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(numeroNota) || string.IsNullOrWhiteSpace(serieNota) || string.IsNullOrWhiteSpace(estabelecimentoId))
                    return Erro("Número, série e estabelecimento da nota são obrigatórios.");
                ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["defaultConnection"];
                if (cs == null) return Erro("Connection string 'defaultConnection' não configurada.");

                DateTime emissao; string cnpj, uf;
                using (SqlConnection con = new SqlConnection(cs.ConnectionString))
                using (SqlCommand cmd = new SqlCommand(Query, con))
                {
                    cmd.Parameters.AddWithValue("@nota", numeroNota.Trim());
                    cmd.Parameters.AddWithValue("@serie", serieNota.Trim());
                    cmd.Parameters.AddWithValue("@estab", estabelecimentoId.Trim());
                    con.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (!dr.Read())
                            return Erro(string.Format("Nota fiscal {0} série {1} do estabelecimento {2} não encontrada.", numeroNota, serieNota, estabelecimentoId));
                        if (dr.IsDBNull(0) || dr.IsDBNull(1) || dr.IsDBNull(2))
                            return Erro(string.Format("Nota fiscal {0} série {1}: data de emissão, CNPJ ou UF do estabelecimento {2} em branco.", numeroNota, serieNota, estabelecimentoId));
                        emissao = Convert.ToDateTime(dr[0], CultureInfo.InvariantCulture);
                        cnpj = Convert.ToString(dr[1], CultureInfo.InvariantCulture);
                        uf = Convert.ToString(dr[2], CultureInfo.InvariantCulture).Trim();
                    }
                }

                string erro;
                string chave = ChaveAcesso(uf, emissao, cnpj, serieNota, numeroNota, out erro);
                if (chave == null) return Erro(erro);
                // The nfeProc returned here is built only from the access key, issue date, CNPJ
                // and UF, and no XML is read from the database, so it lacks the item, total and
                // signature groups that a complete NF-e XML under the public layout carries.
                return new RetornoNota { Status = "OK", XML = XmlNfeProc(chave, emissao, cnpj, uf) };
            }
            catch (Exception ex)
            {
                return Erro(ex.Message);
            }
        }

        /// <summary>Chave de acesso de 44 dígitos: cUF, AAMM, CNPJ, modelo 55, série, número, tpEmis 1, cNF e DV (módulo 11).</summary>
        private static string ChaveAcesso(string uf, DateTime emissao, string cnpj, string serie, string numero, out string erro)
        {
            erro = null;
            int cUF;
            string cnpjDig = SoDigitos(cnpj);
            long nSerie, nNota;
            if (uf == null || !CodigosUF.TryGetValue(uf.Trim(), out cUF)) erro = "UF do estabelecimento inválida: " + uf;
            else if (cnpjDig.Length == 0 || cnpjDig.Length > 14) erro = "CNPJ do estabelecimento inválido: " + cnpj;
            else if (!long.TryParse(SoDigitos(serie), out nSerie) || nSerie > 999) erro = "Série inválida para NF-e: " + serie;
            else if (!long.TryParse(SoDigitos(numero), out nNota) || nNota < 1 || nNota > 999999999) erro = "Número inválido para NF-e: " + numero;
            else
            {
                // Código numérico derivado da própria nota (não aleatório) e diferente do número da nota.
                long cNF = (nNota * 7919L + nSerie * 104729L + long.Parse(cnpjDig.Substring(Math.Max(0, cnpjDig.Length - 8))) + emissao.Year * 12L + emissao.Month) % 100000000L;
                if (cNF == nNota) cNF = (cNF + 1) % 100000000L;
                string semDV = string.Format(CultureInfo.InvariantCulture, "{0:00}{1:yyMM}{2}55{3:000}{4:000000000}1{5:00000000}",
                    cUF, emissao, cnpjDig.PadLeft(14, '0'), nSerie, nNota, cNF);
                return semDV + DigitoVerificador(semDV);
            }
            return null;
        }

        /// <summary>Módulo 11 com pesos 2 a 9 da direita para a esquerda; resto 0 ou 1 dá 0.</summary>
        private static int DigitoVerificador(string chave43)
        {
            int soma = 0, peso = 2;
            for (int i = chave43.Length - 1; i >= 0; i--)
            {
                soma += (chave43[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        private static string XmlNfeProc(string chave, DateTime emissao, string cnpj, string uf)
        {
            // The offset is always -03:00, whatever the establishment's UF or the date, and the
            // same value is reused below as the receipt time.
            string dh = emissao.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "-03:00";
            return CabecalhoXml +
                "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">" +
                "<NFe><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\"><ide>" +
                "<cUF>" + chave.Substring(0, 2) + "</cUF><cNF>" + chave.Substring(35, 8) + "</cNF><mod>55</mod>" +
                "<serie>" + int.Parse(chave.Substring(22, 3)) + "</serie><nNF>" + long.Parse(chave.Substring(25, 9)) + "</nNF>" +
                "<dhEmi>" + dh + "</dhEmi><tpEmis>1</tpEmis><cDV>" + chave.Substring(43) + "</cDV></ide>" +
                "<emit><CNPJ>" + SoDigitos(cnpj).PadLeft(14, '0') + "</CNPJ><enderEmit><UF>" + SecurityElement.Escape(uf.ToUpperInvariant()) + "</UF></enderEmit></emit>" +
                "</infNFe></NFe>" +
                "<protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><chNFe>" + chave + "</chNFe><dhRecbto>" + dh + "</dhRecbto>" +
                "<nProt>1" + chave.Substring(0, 2) + chave.Substring(34, 10) + "00</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe>" +
                "</nfeProc>";
        }

        private static string SoDigitos(string s)
        {
            return new string((s ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray());
        }

        private static RetornoNota Erro(string motivo)
        {
            return new RetornoNota { Status = "ERRO", XML = motivo };
        }
    }
}
