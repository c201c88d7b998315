/*
 * Reads and writes customer data in SQL Server: card-holder fields linked to an order in
 * ksClienteEpharma, and a commercial customer record in ksCliente with lookups into ksMedico,
 * ksCondicaoPagamento and ksClienteEndereco. The instance's properties are the shared state:
 * callers fill them, each method reads them to build its SQL, and several methods write results
 * back onto them. Most operations exist in two forms. One form opens its own connection, through
 * DataBaseAccess or a SqlConnection built from the "defaultConnection" string. The other form runs
 * on a caller's SqlCommand, whose connection the caller owns and must already have opened. The
 * validators report the first failed rule in _ultimaMensagem, but the insert and update methods do
 * not call them.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using DataBaseAccessLib;
using System.Configuration;
using System.Web.Configuration;

namespace SYDALOR
{
    /// <summary>
    /// Binary serialization covers every auto-property declared below. Only the sa field is opted
    /// out, through [NonSerialized], so a deserialized instance comes back with sa set to null.
    /// </summary>
    [Serializable()]
    public class ClienteEpharma
    {
        /// <summary>
        /// Key of the ksCliente row. IncluirCliente and Incluir(SqlCommand) set it from
        /// SCOPE_IDENTITY, and SetClienteDados sets it from a fetched row. The update and address
        /// methods read it for their WHERE clauses. Incluir() neither reads nor sets it.
        /// </summary>
        public int clienteId { get; set; }
        /// <summary>
        /// Written by Incluir(). ListarFiltro also uses it as a filter, and a value of zero or
        /// below means that method returns every row.
        /// </summary>
        public int pedidoId { get; set; }

        /// <summary>
        /// Card-holder fields of the ksClienteEpharma row. Incluir() writes these seven strings
        /// together with pedidoId, and ListarFiltro returns them under the same column names.
        /// </summary>
        public string Cartao { get; set; }
        public string CodigoCartao { get; set; }
        public string Cpf { get; set; }
        public string Matricula { get; set; }
        public string Nome { get; set; }
        public string NomeCartao { get; set; }
        public string Email { get; set; } 

        #region [ TABELA DE CLIENTE COMERCIAL ]

        /// <summary>
        /// Holds the last failure reason. The validators and the lookup methods set it just before
        /// they return false, an empty string or zero. A successful call does not reset it, so a
        /// caller should read it only right after a failed result.
        /// </summary>
        public string _ultimaMensagem { get; set; }
        /// <summary>
        /// Lookup key for ClienteExiste, RetornarIdCliente and DefinirMedicoCRM(). It is also the
        /// CPF branch of ObterPorCpfCnpj. Both validators require 11 numeric characters once dots
        /// and dashes are removed.
        /// </summary>
        public string clienteCPF { get; set; }
        public string clienteCnpj { get; set; }
        public string clienteRazaoSocial { get; set; }
        public string clienteRG { get; set; }
        public string clienteRGOrgao { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so an unset value stays at DateTime.MinValue. The validators
        /// reject only dates later than the current clock.
        /// </summary>
        public DateTime clienteRGDataEmissao { get; set; }
        /// <summary>
        /// Kept as a string, but the insert and update methods bind it with DbType.Int32, and the
        /// DefinirMedicoCRM overloads run it through int.Parse. It therefore has to hold digits by
        /// the time it reaches those calls.
        /// </summary>
        public string medicoId { get; set; }
        public string clienteEmailComercial { get; set; }
        /// <summary>
        /// The validators reject only the literal "0" here. A null or empty value is not caught by
        /// that check.
        /// </summary>
        public string transportadoraId { get; set; }
        /// <summary>
        /// Must match a row in ksCondicaoPagamento for either validator to return true.
        /// CondicaoPagamentoExiste does that lookup as the last step of validation.
        /// </summary>
        public string condicaoPagamentoId { get; set; }
        public string clienteIE { get; set; }
        public bool clienteIsentoIE { get; set; }
        public string clienteNomeMatriz { get; set; }
        public string clienteObservacaoFiscal { get; set; }
        public string clienteInscricaoMunicipal { get; set; }
        public string clienteInfoAtendentes { get; set; }
        public string clienteEmail2 { get; set; }
        public string clienteTelefoneContato1 { get; set; }
        public string clienteRamal1 { get; set; }
        public string clienteTelefoneContato2 { get; set; }
        public string clienteRamal2 { get; set; }
        public string nomePaciente { get; set; }
        public string nomeResponsavel { get; set; }
        public string posologia { get; set; }

        public string grupoComercialId { get; set; }
        public string canalVendaId { get; set; }
        public string categoriaClienteId { get; set; }
        public string representanteId { get; set; }
        public string clienteTipoCredito { get; set; }
        public string clienteStatus { get; set; }
        /// <summary>
        /// ObterPorCpfCnpj compares this to "F" without regard to case. A match searches by CPF,
        /// and any other non-null value searches by CNPJ.
        /// </summary>
        public string clienteTipoPessoa { get; set; }
        public DateTime clienteDataCadastro { get; set; }
        public string usuarioIdCadastro { get; set; }
        public bool clienteSimplesNacional { get; set; }
        /// <summary>
        /// Both insert methods write this property as it stands. Alterar and AlterarCliente ignore
        /// it and bind true, and so does AlterarMedicoCRM.
        /// </summary>
        public bool clienteAlterado { get; set; }
        public bool emiteBoleto { get; set; }
        public int avaliacao { get; set; }
        public int avaliacaoEmbarque { get; set; }
        public int periodoAtraso { get; set; }
        /// <summary>
        /// Both insert methods replace this once the new id is known. The new value is the first
        /// three characters of clienteRazaoSocial followed by the id left-padded to nine digits.
        /// For example, "FARMACIA" with id 1234 gives "FAR000001234".
        /// </summary>
        public string clienteNomeAbreviado { get; set; }

        public string medicoCRM { get; set; }
        public string medicoUFidCRM { get; set; }
        public string medicoConsProfissional { get; set; }
        public string clienteObservacao { get; set; }
        public string clienteEmailNFE { get; set; }

        /// <summary>
        /// The update methods bind usuarioAlteracao from this property. They bind dataAlteracao
        /// from DateTime.Now, so the dataAlteracao property is not read by them.
        /// </summary>
        public string usuarioAlteracao { get; set; }
        public DateTime dataAlteracao { get; set; }

        /// <summary>
        /// Both insert methods bind a literal false for this column, so setting this property has
        /// no effect on inserts.
        /// </summary>
        public bool clienteContribuinteICMS { get; set; }

        #endregion

        [NonSerialized()]
        public SQLAutomator sa = null;

        /// <summary>
        /// Builds the SQLAutomator from this instance, the table name ksClienteEpharma, the key
        /// column clienteId and two null arguments. The result is stored in sa.
        /// </summary>
        private void CreateSA()
        {
            sa = new SQLAutomator( this, "ksClienteEpharma", "clienteId", null, null);
        }

        /// <summary>
        /// Doubles every single quote so that the value can be placed inside a quoted SQL literal.
        /// For example, D'AVILA becomes D''AVILA. A null input yields string.Empty, so the query
        /// compares against an empty literal instead of failing.
        /// </summary>
        private static string TratarAspas(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Inserts the card-holder fields into ksClienteEpharma over a connection it opens and
        /// disposes itself. It returns the identity value of the new row. That id is not copied
        /// onto clienteId or any other property, so the caller has to keep the returned value.
        /// </summary>
        public int Incluir()
        {
            SqlConnection _sqlConn = null;
            SqlCommand _comm = null;
            int intclienteEpharmaId = 0;

            try
            {
                string _query;

                // The INSERT and the SELECT go in one batch, so SCOPE_IDENTITY returns the
                // identity generated by this statement in this scope. An identity created by a
                // trigger writing to another table is not returned.
                _query = @"                                                             
                       INSERT INTO ksClienteEpharma
                           (pedidoId
                           ,Cartao
                           ,CodigoCartao
                           ,Cpf
                           ,Matricula
                           ,Nome
                           ,NomeCartao
                           ,Email)
                     VALUES
                           (@pedidoId
                           ,@Cartao
                           ,@CodigoCartao
                           ,@Cpf
                           ,@Matricula
                           ,@Nome
                           ,@NomeCartao
                           ,@Email)
                  SELECT CAST(SCOPE_IDENTITY() AS INT) ";


                using (_sqlConn = new SqlConnection())
                {
                    // Reads the "defaultConnection" entry through ConfigurationManager. The other
                    // methods read the same entry name through WebConfigurationManager.
                    _sqlConn.ConnectionString = ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;

                    _comm = new SqlCommand();
                    _comm.CommandType = CommandType.Text;
                    _comm.CommandText = _query;
                    _comm.Connection = _sqlConn;
                    _comm.Parameters.Clear();
                    // Setting DbType after AddWithValue replaces the type that AddWithValue
                    // inferred from the value. Every parameter of this insert is pinned this way.
                    _comm.Parameters.AddWithValue("@pedidoId", Util.GetDataValue(pedidoId)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@Cartao", Util.GetDataValue(Cartao)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@CodigoCartao", Util.GetDataValue(CodigoCartao)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@Cpf", Util.GetDataValue(Cpf)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@Matricula", Util.GetDataValue(Matricula)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@Nome", Util.GetDataValue(Nome)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@NomeCartao", Util.GetDataValue(NomeCartao)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@Email", Util.GetDataValue(Email)).DbType = DbType.String;
                   

                    _sqlConn.Open();

                    // ExecuteScalar returns the first column of the first row, which here is the
                    // CAST id. If the batch yields no row, ToString on the null result throws. A
                    // NULL identity becomes an empty string, which int.Parse rejects.
                    intclienteEpharmaId = int.Parse(_comm.ExecuteScalar().ToString());
                }

                return intclienteEpharmaId;

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                _sqlConn.Close();
            }

        }

        /// <summary>
        /// Inserts the commercial customer into ksCliente on its own SqlConnection and stores the
        /// new id in clienteId. It then computes clienteNomeAbreviado and clienteNomeMatriz from
        /// that id and writes them through DataBaseAccess. It returns true only when the id is
        /// positive and the follow-up update succeeds.
        /// </summary>
        public bool IncluirCliente()
        {
            DataBaseAccess db = new DataBaseAccess();
            try
            {


                // DataBaseAccess is opened before the insert. A connection failure therefore
                // throws with its LastMessage before any row is written. This connection is used
                // only for the name update that follows the insert.
                if (!db.open())
                    throw new Exception(db.LastMessage);

                // The column list and the VALUES list follow the same order. Adding a column means
                // extending both lists and adding a parameter with the same name below.
                string _query = @"
                            INSERT INTO ksCliente
                            (
	                             [condicaoPagamentoId]
	                            ,[clienteTipoPessoa]
	                            ,[clienteNomeAbreviado]
	                            ,[clienteRazaoSocial]
	                            ,[clienteCPF]
                                ,[clienteCnpj]
	                            ,[clienteRG]
	                            ,[clienteRGOrgao]
	                            ,[clienteRGDataEmissao]
	                            ,[clienteDataCadastro]
	                            ,[grupoComercialId]
	                            ,[canalVendaId]
	                            ,[medicoConsProfissional]
	                            ,[medicoCRM]
	                            ,[medicoUFidCRM]
	                            ,[clienteSimplesNacional]
	                            ,[representanteId]
	                            ,[clienteStatus]
	                            ,[usuarioIdCadastro]
	                            ,[transportadoraId]
	                            ,[clienteEmailComercial]
	                            ,[clienteAlterado]
	                            ,[emiteBoleto]
	                            ,[avaliacao]
	                            ,[avaliacaoEmbarque]
	                            ,[periodoAtraso]
	                            ,[medicoId]
                                ,[clienteObservacao]
                                ,[clienteIsentoIE]
                                ,[clienteIE]
                                ,[clienteNomeMatriz]
                                ,[clienteEmailNFE]
                                ,[clienteContribuinteICMS]
                                ,[clienteObservacaoFiscal]
                                ,[clienteInscricaoMunicipal]
                                ,[clienteInfoAtendentes]
                                ,[clienteEmail2]
                                ,[clienteTelefoneContato1]
                                ,[clienteRamal1]
                                ,[clienteTelefoneContato2]
                                ,[clienteRamal2]
                                ,[nomePaciente]
                                ,[nomeResponsavel]
                                ,[posologia]
                            )
                            VALUES
                            (
	                            @condicaoPagamentoId
	                            ,@clienteTipoPessoa
	                            ,@clienteNomeAbreviado
	                            ,@clienteRazaoSocial
	                            ,@clienteCPF
                                ,@clienteCnpj
	                            ,@clienteRG
	                            ,@clienteRGOrgao
	                            ,@clienteRGDataEmissao
	                            ,@clienteDataCadastro
	                            ,@grupoComercialId
	                            ,@canalVendaId
	                            ,@medicoConsProfissional
	                            ,@medicoCRM
	                            ,@medicoUFidCRM
	                            ,@clienteSimplesNacional
	                            ,@representanteId
	                            ,@clienteStatus
	                            ,@usuarioIdCadastro
	                            ,@transportadoraId
	                            ,@clienteEmailComercial
	                            ,@clienteAlterado
	                            ,@emiteBoleto
	                            ,@avaliacao
	                            ,@avaliacaoEmbarque
	                            ,@periodoAtraso
	                            ,@medicoId
                                ,@clienteObservacao
                                ,@clienteIsentoIE
                                ,@clienteIE
                                ,@clienteNomeMatriz
                                ,@clienteEmailNFE
                                ,@clienteContribuinteICMS
                                ,@clienteObservacaoFiscal
                                ,@clienteInscricaoMunicipal
                                ,@clienteInfoAtendentes
                                ,@clienteEmail2
                                ,@clienteTelefoneContato1
                                ,@clienteRamal1
                                ,@clienteTelefoneContato2
                                ,@clienteRamal2
                                ,@nomePaciente
                                ,@nomeResponsavel
                                ,@posologia
                            )

                            SELECT CAST(SCOPE_IDENTITY() AS INT)";

                SqlConnection _sqlConn = null;
                SqlCommand _comm = null;

                using (_sqlConn = new SqlConnection())
                {
                    _sqlConn.ConnectionString = WebConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;


                    _comm = new SqlCommand();
                    _comm.CommandType = CommandType.Text;
                    _comm.CommandText = _query;
                    _comm.Connection = _sqlConn;
                    _comm.Parameters.Clear();
                    // Values added directly, without going through Util.GetDataValue, are passed
                    // as they are. SqlClient does not send a C# null parameter value as SQL NULL,
                    // so properties such as condicaoPagamentoId, clienteRazaoSocial or
                    // clienteStatus must be set before the call.
                    _comm.Parameters.AddWithValue("@condicaoPagamentoId", this.condicaoPagamentoId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteTipoPessoa", this.clienteTipoPessoa).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteNomeAbreviado", Util.GetDataValue(this.clienteNomeAbreviado)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRazaoSocial", this.clienteRazaoSocial).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteCPF", Util.GetDataValue(this.clienteCPF)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteCnpj", Util.GetDataValue(this.clienteCnpj)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRG", Util.GetDataValue(this.clienteRG)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRGOrgao", Util.GetDataValue(this.clienteRGOrgao)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRGDataEmissao", Util.GetDataValue(this.clienteRGDataEmissao)).DbType = DbType.DateTime;
                    // clienteDataCadastro is not defaulted here. If the caller leaves it unset,
                    // DateTime.MinValue is what reaches the DateTime parameter.
                    _comm.Parameters.AddWithValue("@clienteDataCadastro", this.clienteDataCadastro).DbType = DbType.DateTime;
                    _comm.Parameters.AddWithValue("@grupoComercialId", this.grupoComercialId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@canalVendaId", this.canalVendaId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoConsProfissional", Util.GetDataValue(this.medicoConsProfissional)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoCRM", Util.GetDataValue(this.medicoCRM)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoUFidCRM", Util.GetDataValue(this.medicoUFidCRM)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteSimplesNacional", Util.GetDataValue(this.clienteSimplesNacional)).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@representanteId", this.representanteId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteStatus", this.clienteStatus).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@usuarioIdCadastro", this.usuarioIdCadastro).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@transportadoraId", this.transportadoraId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteEmailComercial", this.clienteEmailComercial).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteAlterado", this.clienteAlterado).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@emiteBoleto", this.emiteBoleto).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@avaliacao", this.avaliacao).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@avaliacaoEmbarque", this.avaliacaoEmbarque).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@periodoAtraso", this.periodoAtraso).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@medicoId", Util.GetDataValue(this.medicoId)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@clienteObservacao", Util.GetDataValue(this.clienteObservacao)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteIsentoIE", Util.GetDataValue(this.clienteIsentoIE)).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@clienteIE", Util.GetDataValue(this.clienteIE)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteNomeMatriz", Util.GetDataValue(this.clienteNomeMatriz)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteEmailNFE", Util.GetDataValue(this.clienteEmailNFE)).DbType = DbType.String;
                    // From here down, every column receives a fixed value: false for
                    // clienteContribuinteICMS and empty strings for the rest. The matching
                    // properties, such as clienteEmail2 or posologia, are not read by this insert.
                    _comm.Parameters.AddWithValue("@clienteContribuinteICMS", false).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@clienteObservacaoFiscal", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteInscricaoMunicipal", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteInfoAtendentes", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteEmail2", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteTelefoneContato1", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRamal1", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteTelefoneContato2", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRamal2", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@nomePaciente", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@nomeResponsavel", string.Empty).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@posologia", string.Empty).DbType = DbType.String;

                    _sqlConn.Open();

                    // The new identity comes back from the trailing SELECT and becomes the key
                    // used by the name update below.
                    this.clienteId = int.Parse(_comm.ExecuteScalar().ToString());


                    // Closes the insert connection before the second round trip, which runs on the
                    // DataBaseAccess connection. The two statements are therefore not part of one
                    // transaction.
                    _sqlConn.Close();

                }

                // A non-positive id skips the name update and returns false. The inserted row then
                // keeps whatever abbreviated and parent names the caller supplied.
                if (this.clienteId > 0)
                {
                    try
                    {

                        string _query2 = @"
                            UPDATE	ksCliente SET 
		                            clienteNomeAbreviado = @clienteNomeAbreviado,
                                    clienteNomeMatriz = @clienteNomeMatriz

                            WHERE	clienteId = @clienteId
                         ";

                        // Both names take up to three leading characters of the company name plus
                        // the zero-padded id. For example, "AB" with id 7 gives "AB000000007". A
                        // null clienteRazaoSocial throws at this point, after the INSERT has
                        // already run.
                        this.clienteNomeAbreviado = string.Format("{0}{1}", this.clienteRazaoSocial.Substring(0, Math.Min(3, this.clienteRazaoSocial.Length)), this.clienteId.ToString().PadLeft(9, '0'));
                        this.clienteNomeMatriz = string.Format("{0}{1}", this.clienteRazaoSocial.Substring(0, Math.Min(3, this.clienteRazaoSocial.Length)), this.clienteId.ToString().PadLeft(9, '0'));

                        // The UPDATE text uses @clienteId, @clienteNomeAbreviado and
                        // @clienteNomeMatriz but adds no parameters itself. Only this object is
                        // passed along with the text, so the properties have to be assigned before
                        // this call.
                        if (!db.executeNonQuery(_query2, this))
                            throw new Exception(db.LastMessage);


                    }
                    catch (Exception e)
                    {
                        throw e;
                    }


                    return true;
                }

                return false;


            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Runs the same ksCliente insert and name update as IncluirCliente, but on a command
        /// supplied by the caller. The caller's connection must already be open, and any
        /// transaction attached to the command covers both statements. It returns true when the new
        /// id is positive.
        /// </summary>
        public bool Incluir(SqlCommand _comm)
        {
            try
            {
                // Runs before any parameter is bound, so whatever SetStringToUpper changes on the
                // properties is what gets written. The derived names below are also built from the
                // changed company name.
                Util.SetStringToUpper(this);

                _comm.CommandText = @"
                            INSERT INTO ksCliente
                            (
	                             [condicaoPagamentoId]
	                            ,[clienteTipoPessoa]
	                            ,[clienteNomeAbreviado]
	                            ,[clienteRazaoSocial]
	                            ,[clienteCPF]
                                ,[clienteCnpj]
	                            ,[clienteRG]
	                            ,[clienteRGOrgao]
	                            ,[clienteRGDataEmissao]
	                            ,[clienteDataCadastro]
	                            ,[grupoComercialId]
	                            ,[canalVendaId]
	                            ,[medicoConsProfissional]
	                            ,[medicoCRM]
	                            ,[medicoUFidCRM]
	                            ,[clienteSimplesNacional]
	                            ,[representanteId]
	                            ,[clienteStatus]
	                            ,[usuarioIdCadastro]
	                            ,[transportadoraId]
	                            ,[clienteEmailComercial]
	                            ,[clienteAlterado]
	                            ,[emiteBoleto]
	                            ,[avaliacao]
	                            ,[avaliacaoEmbarque]
	                            ,[periodoAtraso]
	                            ,[medicoId]
                                ,[clienteObservacao]
                                ,[clienteIsentoIE]
                                ,[clienteIE]
                                ,[clienteNomeMatriz]
                                ,[clienteEmailNFE]
                                ,[clienteContribuinteICMS]
                                ,[clienteObservacaoFiscal]
                                ,[clienteInscricaoMunicipal]
                                ,[clienteInfoAtendentes]
                                ,[clienteEmail2]
                                ,[clienteTelefoneContato1]
                                ,[clienteRamal1]
                                ,[clienteTelefoneContato2]
                                ,[clienteRamal2]
                                ,[nomePaciente]
                                ,[nomeResponsavel]
                                ,[posologia]
                            )
                            VALUES
                            (
	                            @condicaoPagamentoId
	                            ,@clienteTipoPessoa
	                            ,@clienteNomeAbreviado
	                            ,@clienteRazaoSocial
	                            ,@clienteCPF
                                ,@clienteCnpj
	                            ,@clienteRG
	                            ,@clienteRGOrgao
	                            ,@clienteRGDataEmissao
	                            ,@clienteDataCadastro
	                            ,@grupoComercialId
	                            ,@canalVendaId
	                            ,@medicoConsProfissional
	                            ,@medicoCRM
	                            ,@medicoUFidCRM
	                            ,@clienteSimplesNacional
	                            ,@representanteId
	                            ,@clienteStatus
	                            ,@usuarioIdCadastro
	                            ,@transportadoraId
	                            ,@clienteEmailComercial
	                            ,@clienteAlterado
	                            ,@emiteBoleto
	                            ,@avaliacao
	                            ,@avaliacaoEmbarque
	                            ,@periodoAtraso
	                            ,@medicoId
                                ,@clienteObservacao
                                ,@clienteIsentoIE
                                ,@clienteIE
                                ,@clienteNomeMatriz
                                ,@clienteEmailNFE
                                ,@clienteContribuinteICMS
                                ,@clienteObservacaoFiscal
                                ,@clienteInscricaoMunicipal
                                ,@clienteInfoAtendentes
                                ,@clienteEmail2
                                ,@clienteTelefoneContato1
                                ,@clienteRamal1
                                ,@clienteTelefoneContato2
                                ,@clienteRamal2
                                ,@nomePaciente
                                ,@nomeResponsavel
                                ,@posologia
                            )

                            SELECT CAST(SCOPE_IDENTITY() AS INT)";

                // The command may arrive carrying parameters from earlier use, so it is cleared
                // before the insert's own set is bound.
                _comm.Parameters.Clear();
                _comm.Parameters.AddWithValue("@condicaoPagamentoId", this.condicaoPagamentoId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteTipoPessoa", this.clienteTipoPessoa).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteNomeAbreviado", Util.GetDataValue(this.clienteNomeAbreviado)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRazaoSocial", this.clienteRazaoSocial).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteCPF", Util.GetDataValue(this.clienteCPF)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteCnpj", Util.GetDataValue(this.clienteCnpj)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRG", Util.GetDataValue(this.clienteRG)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRGOrgao", Util.GetDataValue(this.clienteRGOrgao)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRGDataEmissao", Util.GetDataValue(this.clienteRGDataEmissao)).DbType = DbType.DateTime;
                _comm.Parameters.AddWithValue("@clienteDataCadastro", this.clienteDataCadastro).DbType = DbType.DateTime;
                _comm.Parameters.AddWithValue("@grupoComercialId", this.grupoComercialId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@canalVendaId", this.canalVendaId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoConsProfissional", Util.GetDataValue(this.medicoConsProfissional)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoCRM", Util.GetDataValue(this.medicoCRM)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoUFidCRM", Util.GetDataValue(this.medicoUFidCRM)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteSimplesNacional", Util.GetDataValue(this.clienteSimplesNacional)).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@representanteId", this.representanteId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteStatus", this.clienteStatus).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@usuarioIdCadastro", this.usuarioIdCadastro).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@transportadoraId", this.transportadoraId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteEmailComercial", this.clienteEmailComercial).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteAlterado", this.clienteAlterado).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@emiteBoleto", this.emiteBoleto).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@avaliacao", this.avaliacao).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@avaliacaoEmbarque", this.avaliacaoEmbarque).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@periodoAtraso", this.periodoAtraso).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@medicoId", Util.GetDataValue(this.medicoId)).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@clienteObservacao", Util.GetDataValue(this.clienteObservacao)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteIsentoIE", Util.GetDataValue(this.clienteIsentoIE)).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@clienteIE", Util.GetDataValue(this.clienteIE)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteNomeMatriz", Util.GetDataValue(this.clienteNomeMatriz)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteEmailNFE", Util.GetDataValue(this.clienteEmailNFE)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteContribuinteICMS", false).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@clienteObservacaoFiscal", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteInscricaoMunicipal", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteInfoAtendentes", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteEmail2", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteTelefoneContato1", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRamal1", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteTelefoneContato2", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRamal2", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@nomePaciente", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@nomeResponsavel", string.Empty).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@posologia", string.Empty).DbType = DbType.String;

                // Stores the new identity on the instance before the name update reads it.
                this.clienteId = int.Parse(_comm.ExecuteScalar().ToString());

            }
            catch (Exception e)
            {
                throw e;
            }

            if (this.clienteId > 0)
            {
                try
                {
                    // Reuses the same command object, and so the same connection and transaction,
                    // for the follow-up UPDATE.
                    _comm.CommandText = @"
                            UPDATE	ksCliente SET 
		                            clienteNomeAbreviado = @clienteNomeAbreviado,
                                    clienteNomeMatriz = @clienteNomeMatriz

                            WHERE	clienteId = @clienteId
                         ";
                    // Clearing again leaves only the three parameters of the UPDATE bound. Unlike
                    // IncluirCliente, the derived names are bound directly and are not assigned
                    // back to clienteNomeAbreviado or clienteNomeMatriz.
                    _comm.Parameters.Clear();
                    _comm.Parameters.AddWithValue("@clienteId", this.clienteId).DbType = DbType.Int32;
                    // Same rule as in IncluirCliente: up to three leading characters of
                    // clienteRazaoSocial plus clienteId padded to nine digits. For example, "BETA"
                    // with id 98765 gives "BET000098765".
                    _comm.Parameters.AddWithValue("@clienteNomeAbreviado", string.Format("{0}{1}", this.clienteRazaoSocial.Substring(0, Math.Min(3, this.clienteRazaoSocial.Length)), this.clienteId.ToString().PadLeft(9, '0'))).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteNomeMatriz", string.Format("{0}{1}", this.clienteRazaoSocial.Substring(0, Math.Min(3, this.clienteRazaoSocial.Length)), this.clienteId.ToString().PadLeft(9, '0'))).DbType = DbType.String;

                    // Any exception from the first attempt triggers exactly one more try after a
                    // one-second pause. An error on the second try propagates to the caller.
                    try
                    {
                        _comm.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Thread.Sleep blocks the calling thread for the whole second. The
                        // command, and any open transaction on it, is held during that time.
                        System.Threading.Thread.Sleep(1000);
                        _comm.ExecuteNonQuery();
                    }


                }
                catch (Exception e)
                {
                    throw e;
                }

            }

            // A positive id means the insert produced a row. The UPDATE's row count is not
            // inspected for this result.
            return (this.clienteId > 0 ? true : false);
        }

        /// <summary>
        /// Rewrites the editable columns of the ksCliente row identified by clienteId, using the
        /// caller's open command. It returns true when at least one row was affected. A clienteId
        /// that matches no row yields false rather than an exception.
        /// </summary>
        public bool Alterar(SqlCommand _comm)
        {
            try
            {
                Util.SetStringToUpper(this);

                // The SET list is assembled in two pieces joined by tabs, spaces and a CRLF. The
                // SQL meaning is unchanged by that whitespace.
                _comm.CommandText = @"
                            UPDATE	ksCliente SET
		                             [condicaoPagamentoId]     = @condicaoPagamentoId
		                            ,[clienteTipoPessoa]	  = @clienteTipoPessoa
		                            ,[clienteRazaoSocial]	  = @clienteRazaoSocial	";
                
                // Columns absent from this SET list keep their stored values. These include
                // clienteCPF, clienteCnpj, clienteNomeAbreviado, clienteNomeMatriz,
                // representanteId and usuarioIdCadastro.
                _comm.CommandText = _comm.CommandText + "\t\t                           \r\n" +

                        @"		    ,[clienteRG]			  = @clienteRG
		                            ,[clienteRGOrgao]		  = @clienteRGOrgao
		                            ,[clienteRGDataEmissao]	  = @clienteRGDataEmissao
		                            ,[grupoComercialId]		  = @grupoComercialId
		                            ,[canalVendaId]			  = @canalVendaId
		                            ,[medicoConsProfissional] = @medicoConsProfissional
		                            ,[medicoCRM]			  = @medicoCRM
		                            ,[medicoUFidCRM]		  = @medicoUFidCRM
		                            ,[clienteSimplesNacional] = @clienteSimplesNacional
		                            ,[clienteStatus]		  = @clienteStatus
		                            ,[transportadoraId]		  = @transportadoraId
		                            ,[clienteEmailComercial]  = @clienteEmailComercial
		                            ,[clienteAlterado]		  = @clienteAlterado
		                            ,[emiteBoleto]			  = @emiteBoleto
		                            ,[avaliacao]			  = @avaliacao
		                            ,[avaliacaoEmbarque]	  = @avaliacaoEmbarque
		                            ,[periodoAtraso]		  = @periodoAtraso
		                            ,[medicoId]				  = @medicoId
                                    ,[dataAlteracao]    	  = @dataAlteracao
                                    ,[usuarioAlteracao]    	  = @usuarioAlteracao                  
                                    ,[clienteIsentoIE]        = @clienteIsentoIE                      
                                    ,[clienteIE]              = @clienteIE
                                    ,[clienteEmailNFE]        = @clienteEmailNFE

                            WHERE	clienteId = @clienteId
                         ";

                _comm.Parameters.Clear();

                _comm.Parameters.AddWithValue("@clienteId", this.clienteId).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@condicaoPagamentoId", this.condicaoPagamentoId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteTipoPessoa", this.clienteTipoPessoa).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRazaoSocial", this.clienteRazaoSocial).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRG", Util.GetDataValue(this.clienteRG)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRGOrgao", Util.GetDataValue(this.clienteRGOrgao)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteRGDataEmissao", Util.GetDataValue(this.clienteRGDataEmissao)).DbType = DbType.DateTime;
                _comm.Parameters.AddWithValue("@grupoComercialId", this.grupoComercialId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@canalVendaId", this.canalVendaId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoConsProfissional", Util.GetDataValue(this.medicoConsProfissional)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoCRM", Util.GetDataValue(this.medicoCRM)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoUFidCRM", Util.GetDataValue(this.medicoUFidCRM)).DbType = DbType.String;
                // No DbType is set on this parameter or on @dataAlteracao. AddWithValue infers
                // their types from the runtime values.
                _comm.Parameters.AddWithValue("@clienteSimplesNacional", Util.GetDataValue(this.clienteSimplesNacional));
                _comm.Parameters.AddWithValue("@clienteStatus", this.clienteStatus).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@transportadoraId", this.transportadoraId).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteEmailComercial", this.clienteEmailComercial).DbType = DbType.String;
                // Marks the row as changed on every update, whatever clienteAlterado holds on the
                // instance.
                _comm.Parameters.AddWithValue("@clienteAlterado", true).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@emiteBoleto", this.emiteBoleto).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@avaliacao", this.avaliacao).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@avaliacaoEmbarque", this.avaliacaoEmbarque).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@periodoAtraso", Util.GetDataValue(this.periodoAtraso)).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@medicoId", Util.GetDataValue(this.medicoId)).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@usuarioAlteracao", this.usuarioAlteracao).DbType = DbType.String;
                // The timestamp comes from the application server's local clock, not from the
                // database server.
                _comm.Parameters.AddWithValue("@dataAlteracao", DateTime.Now);
                _comm.Parameters.AddWithValue("@clienteIsentoIE", Util.GetDataValue(this.clienteIsentoIE)).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@clienteIE", Util.GetDataValue(this.clienteIE)).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteEmailNFE", Util.GetDataValue(this.clienteEmailNFE)).DbType = DbType.String;
                

                // As in the insert, one failure is retried once after a one-second pause. The
                // second attempt's result or exception is the outcome.
                try
                {
                    return (_comm.ExecuteNonQuery() > 0);
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(1000);
                    return (_comm.ExecuteNonQuery() > 0);
                }




            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Performs the same UPDATE as Alterar, but on a SqlConnection it creates itself from
        /// "defaultConnection". Before that it opens DataBaseAccess, and a failed open throws. It
        /// returns true when at least one row was affected.
        /// </summary>
        public bool AlterarCliente()
        {
            DataBaseAccess db = new DataBaseAccess();
            SqlConnection _sqlConn = null;
            SqlCommand _comm = null;

            try
            {
                if (!db.open())
                    throw new Exception(db.LastMessage);

                // Applied before binding, as in Alterar, so the transformed property values are
                // the ones written.
                Util.SetStringToUpper(this);

                string _query = @"
                            UPDATE	ksCliente SET
		                             [condicaoPagamentoId]     = @condicaoPagamentoId
		                            ,[clienteTipoPessoa]	  = @clienteTipoPessoa
		                            ,[clienteRazaoSocial]	  = @clienteRazaoSocial	
                                    ,[clienteRG]			      = @clienteRG
		                            ,[clienteRGOrgao]		  = @clienteRGOrgao
		                            ,[clienteRGDataEmissao]	  = @clienteRGDataEmissao
		                            ,[grupoComercialId]		  = @grupoComercialId
		                            ,[canalVendaId]			  = @canalVendaId
		                            ,[medicoConsProfissional] = @medicoConsProfissional
		                            ,[medicoCRM]			  = @medicoCRM
		                            ,[medicoUFidCRM]		  = @medicoUFidCRM
		                            ,[clienteSimplesNacional] = @clienteSimplesNacional
		                            ,[clienteStatus]		  = @clienteStatus
		                            ,[transportadoraId]		  = @transportadoraId
		                            ,[clienteEmailComercial]  = @clienteEmailComercial
		                            ,[clienteAlterado]		  = @clienteAlterado
		                            ,[emiteBoleto]			  = @emiteBoleto
		                            ,[avaliacao]			  = @avaliacao
		                            ,[avaliacaoEmbarque]	  = @avaliacaoEmbarque
		                            ,[periodoAtraso]		  = @periodoAtraso
		                            ,[medicoId]				  = @medicoId
                                    ,[dataAlteracao]    	  = @dataAlteracao
                                    ,[usuarioAlteracao]    	  = @usuarioAlteracao                  
                                    ,[clienteIsentoIE]        = @clienteIsentoIE                      
                                    ,[clienteIE]              = @clienteIE
                                    ,[clienteEmailNFE]        = @clienteEmailNFE

                            WHERE	clienteId = @clienteId
                         ";

                // The using block disposes the connection. The finally block also calls Close when
                // the connection was created, which covers exits through an exception.
                using (_sqlConn = new SqlConnection())
                {
                    _sqlConn.ConnectionString = WebConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString;

                    _comm = new SqlCommand();
                    _comm.CommandType = CommandType.Text;
                    _comm.CommandText = _query;
                    _comm.Connection = _sqlConn;

                    _comm.Parameters.Clear();

                    _comm.Parameters.AddWithValue("@clienteId", this.clienteId).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@condicaoPagamentoId", this.condicaoPagamentoId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteTipoPessoa", this.clienteTipoPessoa).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRazaoSocial", this.clienteRazaoSocial).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRG", Util.GetDataValue(this.clienteRG)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRGOrgao", Util.GetDataValue(this.clienteRGOrgao)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteRGDataEmissao", Util.GetDataValue(this.clienteRGDataEmissao)).DbType = DbType.DateTime;
                    _comm.Parameters.AddWithValue("@grupoComercialId", this.grupoComercialId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@canalVendaId", this.canalVendaId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoConsProfissional", Util.GetDataValue(this.medicoConsProfissional)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoCRM", Util.GetDataValue(this.medicoCRM)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@medicoUFidCRM", Util.GetDataValue(this.medicoUFidCRM)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteSimplesNacional", Util.GetDataValue(this.clienteSimplesNacional));
                    _comm.Parameters.AddWithValue("@clienteStatus", this.clienteStatus).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@transportadoraId", this.transportadoraId).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteEmailComercial", this.clienteEmailComercial).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteAlterado", true).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@emiteBoleto", this.emiteBoleto).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@avaliacao", this.avaliacao).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@avaliacaoEmbarque", this.avaliacaoEmbarque).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@periodoAtraso", Util.GetDataValue(this.periodoAtraso)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@medicoId", Util.GetDataValue(this.medicoId)).DbType = DbType.Int32;
                    _comm.Parameters.AddWithValue("@usuarioAlteracao", this.usuarioAlteracao).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@dataAlteracao", DateTime.Now);
                    _comm.Parameters.AddWithValue("@clienteIsentoIE", Util.GetDataValue(this.clienteIsentoIE)).DbType = DbType.Boolean;
                    _comm.Parameters.AddWithValue("@clienteIE", Util.GetDataValue(this.clienteIE)).DbType = DbType.String;
                    _comm.Parameters.AddWithValue("@clienteEmailNFE", Util.GetDataValue(this.clienteEmailNFE)).DbType = DbType.String;


                    // The connection is opened only after every parameter is bound. A binding
                    // error therefore never leaves an open connection behind.
                    _sqlConn.Open();

                    // Retries once after a one-second pause, on the same open connection, if the
                    // first ExecuteNonQuery throws.
                    try
                    {
                        return (_comm.ExecuteNonQuery() > 0);
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(1000);
                        return (_comm.ExecuteNonQuery() > 0);
                    }
                }







            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_sqlConn != null)
                    _sqlConn.Close();
            }

        }
     
        /// <summary>
        /// Returns the card-holder rows from ksClienteEpharma, read WITH(NOLOCK). When pedidoId is
        /// above zero, only rows for that order are returned. Failures opening or querying the
        /// database are thrown.
        /// </summary>
        public DataTable ListarFiltro()
        {
            DataBaseAccess db = new DataBaseAccess();

            try
            {
                if (!db.open())
                    throw new Exception(db.LastMessage);

                // "WHERE 1=1" lets the optional clause be appended as a plain "AND ..." string.
                // For example, pedidoId 321 appends "AND pedidoId=321". Zero or below appends
                // nothing.
                string stQuery = string.Format(@"SELECT PJ.clienteId, 
                                                    PJ.pedidoId, 
                                                    PJ.Cartao, 
                                                    PJ.CodigoCartao, 
                                                    PJ.Cpf, 
                                                    PJ.Matricula, 
                                                    PJ.Nome, 
                                                    PJ.NomeCartao, 
                                                    PJ.Email
                                            FROM ksClienteEpharma PJ WITH(NOLOCK)  WHERE 1=1  {0} ",
                               (pedidoId > 0) ? "AND pedidoId=" + pedidoId.ToString() : string.Empty);

                // The table comes straight from getDataTable and is returned unchanged, including
                // a null result.
                DataTable resultado = db.getDataTable(stQuery, this);
           

                return resultado;


            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                db.close();
            }
        }




        /// <summary>
        /// Checks the fields needed to update a customer in a fixed order and stops at the first
        /// failure. The reason goes into _ultimaMensagem and the method returns false. The
        /// payment-condition lookup, the only database access here, runs only after every local
        /// check has passed.
        /// </summary>
        public bool validaAlteracao()
        {
            if (string.IsNullOrEmpty(clienteCPF))
            {
                _ultimaMensagem = "Campo CPF deve ser preenchido";
                return false;
            }


            // Strips dots and dashes, then trims surrounding blanks, before counting. For example,
            // "123.456.789-09" becomes "12345678909", whose length of 11 passes this check.
            if (clienteCPF.Replace(".", "").Replace("-", "").Trim().Length != 11)
            {
                _ultimaMensagem = "Campo CPF inválido";
                return false;
            }

            try
            {
                // The same stripped value must parse as a 64-bit integer. Any value that Int64
                // parsing rejects produces the "apenas números" message.
                Convert.ToInt64(clienteCPF.Replace(".", "").Replace("-", "").Trim());
            }
            catch (Exception)
            {
                _ultimaMensagem = "Campo CPF deve conter apenas números";
                return false;
            }

            if (string.IsNullOrEmpty(clienteRazaoSocial))
            {
                _ultimaMensagem = "Campo razão social deve ser preenchido";
                return false;
            }


            if (string.IsNullOrEmpty(clienteRG))
            {
                _ultimaMensagem = "Campo RG deve ser preenchido";
                return false;
            }


            if (string.IsNullOrEmpty(clienteRGOrgao))
            {
                _ultimaMensagem = "Campo Orgão Expedidor deve ser preenchido";
                return false;
            }


            if (string.IsNullOrEmpty(medicoId))
            {
                _ultimaMensagem = "Campo Médico deve ser preenchido";
                return false;
            }


            if (string.IsNullOrEmpty(clienteEmailComercial))
            {
                _ultimaMensagem = "Campo Email deve ser preenchido";
                return false;
            }


            if (transportadoraId == "0")
            {
                _ultimaMensagem = "Campo Transportador deve ser preenchido";
                return false;
            }
            

            DateTime vTemp = DateTime.MinValue;

            if (!DateTime.TryParse(clienteRGDataEmissao.ToString(), out vTemp))
            {
                _ultimaMensagem = "Campo data de emissão do RG inválido";
                return false;
            }

            // The comparison includes the time of day. A date equal to or earlier than the current
            // moment passes.
            if (clienteRGDataEmissao > DateTime.Now)
            {
                _ultimaMensagem = "Data de emissão do RG não pode ser maior que a data atual";
                return false;
            }

            //VALIDA CONDIÇÃO DE PAGAMENTO
            if (!CondicaoPagamentoExiste())
            {
                // This message replaces anything CondicaoPagamentoExiste left in _ultimaMensagem,
                // including a database error text. A failed lookup and a missing condition
                // therefore report the same reason.
                _ultimaMensagem = "Condição de pagamento inválida";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same ordered rules as validaAlteracao. The one difference is that the CPF is
        /// not trimmed before its length and numeric checks.
        /// </summary>
        public bool validaInclusao()
        {
            if (string.IsNullOrEmpty(clienteCPF))
            {
                _ultimaMensagem = "Campo CPF deve ser preenchido";
                return false;
            }


            // Without Trim, surrounding blanks count toward the length. For example, "12345678909
            // " has 12 characters and fails here, although validaAlteracao would accept it.
            if (clienteCPF.Replace(".", "").Replace("-", "").Length != 11)
            {
                _ultimaMensagem = "Campo CPF inválido";
                return false;
            }

            try
            {
                Convert.ToInt64(clienteCPF.Replace(".", "").Replace("-", ""));
            }
            catch (Exception)
            {
                _ultimaMensagem = "Campo CPF deve conter apenas números";
                return false;
            }






            if (string.IsNullOrEmpty(clienteRazaoSocial))
            {
                _ultimaMensagem = "Campo razão social deve ser preenchido";
                return false;
            }


            if (string.IsNullOrEmpty(clienteRG))
            {
                _ultimaMensagem = "Campo RG deve ser preenchido";
                return false;
            }


            if (string.IsNullOrEmpty(clienteRGOrgao))
            {
                _ultimaMensagem = "Campo Orgão Expedidor deve ser preenchido";
                return false;
            }
            

            if (string.IsNullOrEmpty(medicoId))
            {
                _ultimaMensagem = "Campo Médico deve ser preenchido";
                return false;
            }
            

            if (string.IsNullOrEmpty(clienteEmailComercial))
            {
                _ultimaMensagem = "Campo Email deve ser preenchido";
                return false;
            }
            

            if (transportadoraId == "0")
            {
                _ultimaMensagem = "Campo Transportador deve ser preenchido";
                return false;
            }
            

            DateTime vTemp = DateTime.MinValue;

            if (!DateTime.TryParse(clienteRGDataEmissao.ToString(), out vTemp))
            {
                _ultimaMensagem = "Campo data de emissão do RG inválido";
                return false;
            }

            if (clienteRGDataEmissao > DateTime.Now)
            {
                _ultimaMensagem = "Data de emissão do RG não pode ser maior que a data atual";
                return false;
            }

            //VALIDA CONDIÇÃO DE PAGAMENTO
            if (!CondicaoPagamentoExiste())
            {
                _ultimaMensagem = "Condição de pagamento inválida";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up condicaoPagamentoId in ksCondicaoPagamento and returns true when at least one
        /// row matches. It returns false when no row matches and also when the database cannot be
        /// opened or queried. In the error cases it copies db.LastMessage into _ultimaMensagem.
        /// </summary>
        public bool CondicaoPagamentoExiste()
        {
            DataBaseAccess db = new DataBaseAccess();

            // Opening happens outside the try block, so the finally below runs only for a
            // connection that actually opened.
            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return false;
            }

            try
            {
                 // The id is embedded as a quoted literal after TratarAspas. Only the row count of
                 // the result is used, not the selected columns.
                 string stSQL  = @"SELECT kcp.condicaoPagamentoId, 
                               kcp.condicaoPagamentoDescricao, 
                               kcp.condicaoPagamentoObservacao, 
                               kcp.condicaoPagamentoCartaoRede, 
                               kcp.condicaoPagamentoDelivery
                                FROM dbo.ksCondicaoPagamento kcp WITH(NOLOCK)  Where condicaoPagamentoId = '" + TratarAspas(condicaoPagamentoId) + "'";

            DataTable vDT = db.getDataTable(stSQL, this);

                         // A null table marks a query failure and is reported through
                         // db.LastMessage. An empty table means the condition does not exist.
                         if (vDT == null)
            {
                _ultimaMensagem = db.LastMessage;
                return false;
            }

            if (vDT.Rows.Count > 0)
                return true;

            return false;
            }
            finally
            {
                

                db.close();
            }


        }

        /// <summary>
        /// Returns true when any ksCliente row has this clienteCPF. It returns false both when no
        /// row matches and when the database fails. Only the failure paths set _ultimaMensagem.
        /// </summary>
        public bool ClienteExiste()
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return false;
            }

            try
            {

                // Many columns are selected, but only the presence of a row matters to the result.
                // The CPF is compared exactly as stored, with quotes doubled by TratarAspas.
                string stSQL = @"SELECT kc.clienteId, 
       kc.clienteIdERP, 
       kc.condicaoPagamentoId, 
       kc.clienteTipoPessoa, 
       kc.clienteNomeAbreviado, 
       kc.clienteNomeMatriz, 
       kc.clienteRazaoSocial, 
       kc.clienteCNPJ, 
       kc.clienteIsentoIE, 
       kc.clienteIE, 
       kc.clienteCPF, 
       kc.clienteRG, 
       kc.clienteRGOrgao, 
       kc.clienteRGDataEmissao, 
       kc.clienteDataCadastro, 
       kc.grupoFinanceiroId, 
       kc.matrizFinanceira, 
       kc.grupoComercialId, 
       kc.canalVendaId, 
       kc.categoriaClienteId, 
       kc.mercadoId, 
       kc.clienteTipoCredito, 
       kc.clienteValorCredito, 
       kc.clienteDataPriCompra, 
       kc.medicoConsProfissional, 
       kc.medicoCRM, 
       kc.medicoUFidCRM, 
       kc.clienteObservacao, 
       kc.clienteContribuinteICMS, 
       kc.clienteSimplesNacional, 
       kc.clienteObservacaoFiscal, 
       kc.clientePortador, 
       kc.clientePortadorPreferencial, 
       kc.clienteLimiteCredito, 
       kc.clienteDataLimiteCredito, 
       kc.clienteInscricaoMunicipal, 
       kc.representanteId, 
       kc.clienteStatus, 
       kc.usuarioIdCadastro, 
       kc.usuarioAlteracao, 
       kc.dataAlteracao, 
       kc.transportadoraId, 
       kc.clienteEmailNFE, 
       kc.clienteInfoAtendentes, 
       kc.clienteEmailComercial, 
       kc.clienteEmail2, 
       kc.clienteTelefoneContato1, 
       kc.clienteRamal1, 
       kc.clienteTelefoneContato2, 
       kc.clienteRamal2, 
       kc.clienteObservacaoFinanceiro, 
       kc.clienteAlterado, 
       kc.nomePaciente, 
       kc.nomeResponsavel, 
       kc.posologia, 
       kc.clienteSitIntegracao, 
       kc.emiteBoleto, 
       kc.avaliacao, 
       kc.avaliacaoEmbarque, 
       kc.periodoAtraso, 
       kc.medicoId, 
       kc.contribICMS, 
       kc.clienteAutorizacaoEspecial, 
       kc.operadorPadraoId, 
       kc.vendaES, 
       kc.clienteIdSap, 
       kc.clienteRemConsig, 
       kc.BloqAudicon, 
       kc.BloqVacinas, 
       kc.BloqRetinoide, 
       kc.BloqMisoprostol, 
       kc.BloqFinanceiro, 
       kc.clienteStatusSap, 
       kc.Bloq_Psico, 
       kc.Bloq_Medic, 
       kc.Autoriza_Medic, 
       kc.Autoriza_Psico, 
       kc.AutorizaVacinas, 
       kc.AutorizaRetinoide, 
       kc.MailBloqueto, 
       kc.TipoBloqueto
FROM dbo.ksCliente kc WITH(NOLOCK) Where clienteCPF = '" + TratarAspas(clienteCPF) + "'";
                
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT == null)
                    {
                        _ultimaMensagem = db.LastMessage;
                        return false;
                    }

                    if (vDT.Rows.Count > 0)
                        return true;

                return false;
            }
            finally
            { 

                db.close();
            }
        }

        /// <summary>
        /// Returns the medicoId of a ksMedico row matching both the CRM and the UF, as a string. It
        /// returns an empty string when nothing matches or the database fails. With several matches
        /// and no ORDER BY, the row returned is the first one the server produces.
        /// </summary>
        public string RetornaMedicoId(string strCRM, string strUF)
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return string.Empty;
            }

            try
            {
                string stSQL = "select medicoId from ksMedico  WITH (NOLOCK) Where medicoCRM = '" + TratarAspas(strCRM) + "' And medicoUFidCRM = '" + TratarAspas(strUF) + "'";
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT == null)
                {
                    _ultimaMensagem = db.LastMessage;
                    return string.Empty;
                }

                // DefinirMedicoCRM feeds this result into int.Parse, so an empty return there
                // raises a FormatException.
                return vDT.Rows.Count > 0 ? vDT.Rows[0]["medicoId"].ToString() : string.Empty;
            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Returns medicoConsProfissional for a doctor id, or an empty string when the doctor is
        /// absent or the database fails.
        /// </summary>
        public string RetornaMedicoConsProfissional(Int32 intIdMedico)
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return "";
            }

            try
            {
                // The id is an Int32 and is appended unquoted. Its ToString output contains only
                // digits and an optional minus sign.
                string stSQL = "select medicoConsProfissional from ksMedico (nolock) Where medicoId = " + intIdMedico.ToString();
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT == null)
                    {
                        _ultimaMensagem = db.LastMessage;
                        return "";
                    }

                return vDT.Rows.Count > 0 ? vDT.Rows[0]["medicoConsProfissional"].ToString() : "";
            }
            finally
            {
                db.close();
            }
            
  
        }

        /// <summary>
        /// Reads representanteId from the ksMedico row whose medicoId equals this.medicoId. It
        /// returns an empty string when there is no match or the database fails.
        /// </summary>
        public string ObterRepresentante()
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return "";
            }

            try
            {
                string stSQL = "select representanteId from ksMedico (nolock) Where medicoId = '" + TratarAspas(medicoId) + "'";
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT == null)
                {
                    _ultimaMensagem = db.LastMessage;
                    return "";
                }

                return vDT.Rows.Count > 0 ? vDT.Rows[0]["representanteId"].ToString() : "";

            }
            finally
            {
                db.close();
            }


        }

        /// <summary>
        /// Returns the clienteId of the first ksCliente row with this clienteCPF. Zero covers three
        /// cases: no match, an open failure and a query failure.
        /// </summary>
        public int RetornarIdCliente()
        {

            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return 0;
            }

            try
            {
                string stSQL = "select clienteId from ksCliente (nolock) Where clienteCPF = '" + TratarAspas(clienteCPF) + "'";
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT == null)
                {
                    _ultimaMensagem = db.LastMessage;
                    return 0;
                }

                // Convert.ToInt32 takes the column value as it is. A NULL clienteId in a matching
                // row would throw rather than return zero.
                return vDT.Rows.Count > 0 ? Convert.ToInt32(vDT.Rows[0]["clienteId"]) : 0;

            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Looks up the customer by CPF or CNPJ, depending on clienteTipoPessoa, and hands the
        /// result to db.fillObject together with this instance. It returns false with
        /// _ultimaMensagem set when the open, the query or fillObject fails.
        /// </summary>
        public bool ObterPorCpfCnpj()
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return false;
            }

            try
            {
                string stSQL = string.Empty;

                // A null clienteTipoPessoa makes Equals throw here. The finally block still closes
                // the database.
                if (clienteTipoPessoa.Equals("F", StringComparison.InvariantCultureIgnoreCase))
                {
                    stSQL = string.Format("SELECT clienteId FROM ksCliente (NOLOCK) WHERE clienteCPF = '{0}'", TratarAspas(clienteCPF));
                }
                else
                {
                    stSQL = string.Format("SELECT clienteId FROM ksCliente (NOLOCK) WHERE clienteCnpj = '{0}'", TratarAspas(clienteCnpj));
                }

                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT == null)
                {
                    _ultimaMensagem = db.LastMessage;
                    return false;
                }

                // Only clienteId is selected, so that is the only column available to fillObject
                // for this instance.
                if (!db.fillObject(vDT, this))
                {
                    _ultimaMensagem = db.LastMessage;
                    return false;
                }

                return true;
            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Loads the customer with the given clienteId through the caller's open command and copies
        /// a subset of the columns onto this instance. It returns false when no row matches and
        /// rethrows database errors.
        /// </summary>
        public bool ObterPorId(SqlCommand _comm)
        {
            SqlDataAdapter _adapter = null;
            DataSet _dataSet = new DataSet();

            try
            {

                _comm.CommandText = @"
                            SELECT	clienteId
		                            ,clienteIdERP
		                            ,condicaoPagamentoId
		                            ,clienteTipoPessoa
		                            ,clienteNomeAbreviado
		                            ,clienteRazaoSocial
		                            ,clienteCPF
		                            ,clienteRG
		                            ,grupoComercialId
		                            ,canalVendaId
		                            ,clienteTipoCredito
		                            ,representanteId
		                            ,clienteStatus
		                            ,usuarioIdCadastro
		                            ,transportadoraId
		                            ,medicoId

                            FROM	ksCliente (nolock)
                            WHERE	clienteId = @clienteId
                         ";

                _comm.Parameters.Clear();
                _comm.Parameters.AddWithValue("@clienteId", this.clienteId).DbType = DbType.Int32;

                _adapter = new SqlDataAdapter(_comm);
                // Fill creates a result table even when the query returns no rows, so Tables[0]
                // exists and the row count decides the outcome.
                _adapter.Fill(_dataSet);

                if (_dataSet != null)
                {
                    // Only the first row is applied. The id is the table key, so at most one row
                    // is expected.
                    if (_dataSet.Tables[0].Rows.Count > 0)
                        SetClienteDados(_dataSet.Tables[0].Rows[0]);
                    else
                        return false;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }

            return true;
        }

        /// <summary>
        /// Copies fifteen named columns from the row onto the properties. Every other property
        /// keeps its current value. A column name missing from the row throws ArgumentException.
        /// </summary>
        private void SetClienteDados(DataRow row)
        {
            try
            {
                // A NULL key becomes 0. For the string columns below, a NULL value's ToString
                // returns an empty string, so NULL becomes "".
                this.clienteId = !Convert.IsDBNull(row["clienteId"]) ? int.Parse(row["clienteId"].ToString()) : 0;
                this.condicaoPagamentoId = row["condicaoPagamentoId"].ToString();
                this.clienteTipoPessoa = row["clienteTipoPessoa"].ToString();
                this.clienteNomeAbreviado = row["clienteNomeAbreviado"].ToString();
                this.clienteRazaoSocial = row["clienteRazaoSocial"].ToString();
                this.clienteCPF = row["clienteCPF"].ToString();
                this.clienteRG = row["clienteRG"].ToString();
                this.grupoComercialId = row["grupoComercialId"].ToString();
                this.canalVendaId = row["canalVendaId"].ToString();
                this.clienteTipoCredito = row["clienteTipoCredito"].ToString();
                this.representanteId = row["representanteId"].ToString();
                this.clienteStatus = row["clienteStatus"].ToString();
                this.usuarioIdCadastro = row["usuarioIdCadastro"].ToString();
                this.transportadoraId = row["transportadoraId"].ToString();
                this.medicoId = row["medicoId"].ToString();
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Fills the doctor fields for this customer. It reads the CRM and UF stored on the
        /// ksCliente row with this clienteCPF, then resolves medicoId and medicoConsProfissional
        /// from ksMedico. When the customer has no row, or the stored values are blank, it uses the
        /// fixed CRM "000001" with UF "SP" instead.
        /// </summary>
        public void DefinirMedicoCRM()
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return;
            }

            try
            {

                // RetornaMedicoId and RetornaMedicoConsProfissional each open their own
                // DataBaseAccess while this connection is still open. Each call therefore holds a
                // second connection for its duration.
                string stSQL = "select medicoCRM, medicoUFidCRM from ksCliente (nolock) Where clienteCPF = '" + TratarAspas(clienteCPF) + "'";
                DataTable vDT = db.getDataTable(stSQL, this);

                // No stored customer means the fixed CRM and UF are used. medicoId must be
                // assigned before medicoConsProfissional, because the second lookup parses it.
                if (vDT.Rows.Count == 0)
                {
                    this.medicoId = RetornaMedicoId("000001", "SP");
                    this.medicoCRM = "000001";
                    this.medicoUFidCRM = "SP";
                    this.medicoConsProfissional = RetornaMedicoConsProfissional(int.Parse(this.medicoId));
                    return;
                }

                // A value that is blank after trimming is replaced by "000001". Any other value is
                // left-padded with zeros to six characters, so "4521" becomes "004521". A value
                // longer than six characters is kept as it is.
                this.medicoCRM = (string.IsNullOrEmpty(vDT.Rows[0]["medicoCRM"].ToString().Trim())) ? "000001" : vDT.Rows[0]["medicoCRM"].ToString().PadLeft(6, '0');
                this.medicoUFidCRM = (string.IsNullOrEmpty(vDT.Rows[0]["medicoUFidCRM"].ToString().Trim())) ? "SP" : vDT.Rows[0]["medicoUFidCRM"].ToString();

                // The order matters: medicoId is resolved from the CRM and UF just set, and then
                // parsed for the second lookup. An unknown CRM/UF pair returns an empty string,
                // which int.Parse rejects.
                this.medicoId = RetornaMedicoId(this.medicoCRM, this.medicoUFidCRM);
                this.medicoConsProfissional = RetornaMedicoConsProfissional(int.Parse(this.medicoId));
            }
            finally
            {
                db.close();
            }

        }


        /// <summary>
        /// Fills the doctor fields from the ksMedico row with the given id. It falls back to the
        /// fixed CRM "000001" with UF "SP" when no such doctor exists. The parameter shadows the
        /// medicoId property, which is assigned only at the end.
        /// </summary>
        public void DefinirMedicoCRM(string medicoId)
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                _ultimaMensagem = db.LastMessage;
                return;
            }

            try
            {
                string stSQL = @"SELECT km.medicoId, 
                                       km.medicoNome, 
                                       km.paisId, 
                                       km.ufId, 
                                       km.medicoMedico, 
                                       km.medicoRG, 
                                       km.medicoCRM, 
                                       km.medicoUFidCRM, 
                                       km.medicoEspecialidade1, 
                                       km.medicoEspecialidade2, 
                                       km.medicoDtNascto, 
                                       km.medicoSexo, 
                                       km.medicoCEPCom, 
                                       km.medicoEnderecoCom, 
                                       km.medicoBairroCom, 
                                       km.medicoMunicCom, 
                                       km.medicoDDD, 
                                       km.medicoFax, 
                                       km.medicoTelCom1, 
                                       km.medicoDDD2, 
                                       km.medicoTelCom2, 
                                       km.medicoDDD4, 
                                       km.medicoTelCelular, 
                                       km.medicoEmail1, 
                                       km.medicoEmail2, 
                                       km.medicoDtInclusao, 
                                       km.medicoDtAlteracao, 
                                       km.medicoDiaAniversario, 
                                       km.medicoMesAniversario, 
                                       km.medicoConsProfissional, 
                                       km.medicoObservacao, 
                                       km.medicoEspecialidadeId1, 
                                       km.medicoEspecialidadeId2, 
                                       km.representanteId, 
                                       km.medicoNascimento, 
                                       km.medicoFone1, 
                                       km.medicoCurva, 
                                       km.medicoSecretaria1, 
                                       km.medicoSecretaria1Nascimento, 
                                       km.medicoSecretaria2, 
                                       km.medicoSecretaria2Nascimento, 
                                       km.medicoSecretaria3, 
                                       km.medicoSecretaria3Nascimento, 
                                       km.medicoBloqueado, 
                                       km.medicoSecretariaEmail1, 
                                       km.medicoSecretariaEmail2, 
                                       km.medicoSecretariaEmail3, 
                                       km.usuarioId
                                FROM dbo.ksMedico km WITH(NOLOCK) WHERE medicoId ='" + TratarAspas(medicoId) + "'";
                // All columns of the doctor row are fetched, but only medicoCRM and medicoUFidCRM
                // are read from it.
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT.Rows.Count == 0)
                {
                    this.medicoId = RetornaMedicoId("000001", "SP");
                    this.medicoCRM = "000001";
                    this.medicoUFidCRM = "SP";
                    this.medicoConsProfissional = RetornaMedicoConsProfissional(int.Parse(this.medicoId));
                    return;
                }

                // Unlike the CPF-based overload, a non-blank CRM is kept as stored, without zero
                // padding.
                this.medicoCRM = (string.IsNullOrEmpty(vDT.Rows[0]["medicoCRM"].ToString().Trim())) ? "000001" : vDT.Rows[0]["medicoCRM"].ToString();
                this.medicoUFidCRM = (string.IsNullOrEmpty(vDT.Rows[0]["medicoUFidCRM"].ToString().Trim())) ? "SP" : vDT.Rows[0]["medicoUFidCRM"].ToString();

                // The property takes the id that was passed in, not one looked up again from the
                // CRM and UF.
                this.medicoId = medicoId;
                this.medicoConsProfissional = RetornaMedicoConsProfissional(int.Parse(this.medicoId));
            }
            finally
            {
                db.close();
            }

        }


        /// <summary>
        /// Returns the stored CRM concatenated with the UF for a customer id. For example, "004521"
        /// and "RJ" give "004521RJ". When no row exists it returns "000001SP", and when the
        /// database cannot be opened it returns an empty string.
        /// </summary>
        public string BuscaMedicoCRMCliente(int clienteID)
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                return string.Empty;
            }

            try
            {

                string stSQL = "select medicoCRM, medicoUFidCRM from ksCliente (nolock) Where clienteId = '" + clienteID.ToString() + "'";
                DataTable vDT = db.getDataTable(stSQL, this);

                if (vDT.Rows.Count == 0)
                {
                    return "000001SP";
                }
                else
                {
                    // NULL columns become empty strings through ToString. A customer with a CRM
                    // but no UF therefore returns only the CRM digits.
                    return vDT.Rows[0]["medicoCRM"].ToString() + vDT.Rows[0]["medicoUFidCRM"].ToString();
                }



            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Sets the doctor columns of one ksCliente row through the caller's open command. It also
        /// stamps fixed audit and status values on that row. A DataBaseAccess is opened and closed
        /// around the call. If that open fails, the method returns false before the UPDATE runs.
        /// </summary>
        public bool AlterarMedicoCRM(SqlCommand _comm, string medicoCRM, string medicoUFidCRM, string medicoID, string clienteId)
        {
            DataBaseAccess db = new DataBaseAccess();

            if (!db.open())
            {
                return false;
            }

            try
            {


                // The SET list also writes the status, the changed flag and the audit columns, so
                // every call moves the customer to the fixed status bound below.
                _comm.CommandText = @"UPDATE	ksCliente SET
		                             [medicoConsProfissional] = @medicoConsProfissional
		                            ,[medicoCRM]			  = @medicoCRM
		                            ,[medicoUFidCRM]		  = @medicoUFidCRM
                                    ,[usuarioAlteracao]       = @usuarioAlteracao
                                    ,[dataAlteracao]          = @dataAlteracao
                                    ,[clienteAlterado]        = @clienteAlterado
                                    ,[clienteStatus]          = @clienteStatus
                                    ,[medicoID]               = @medicoID                                    
                                    WHERE	clienteId = @clienteId";

                _comm.Parameters.Clear();

                _comm.Parameters.AddWithValue("@medicoCRM", medicoCRM).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoUFidCRM", medicoUFidCRM).DbType = DbType.String;
                // The key is received and bound as a string. SQL Server converts it when comparing
                // it with the clienteId column.
                _comm.Parameters.AddWithValue("@clienteId", clienteId).DbType = DbType.String;
                // Fixed values: the user name "WEBUSER", the status "IMPLANTADO" and the
                // professional council "CRM". They are written whatever the instance's properties
                // hold.
                _comm.Parameters.AddWithValue("@usuarioAlteracao", "WEBUSER").DbType = DbType.String;
                _comm.Parameters.AddWithValue("@clienteStatus", "IMPLANTADO").DbType = DbType.String;
                _comm.Parameters.AddWithValue("@medicoID", medicoID).DbType = DbType.String;
                _comm.Parameters.AddWithValue("@dataAlteracao", DateTime.Now);
                _comm.Parameters.AddWithValue("@clienteAlterado", true).DbType = DbType.Boolean;
                _comm.Parameters.AddWithValue("@medicoConsProfissional", "CRM").DbType = DbType.String;


                return (_comm.ExecuteNonQuery() > 0);
            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Reports whether ksClienteEndereco has a row for this instance's clienteId with the given
        /// address type. The query runs on the caller's open command, and errors are rethrown.
        /// </summary>
        public bool ExisteEndereco(SqlCommand _comm, string tipoEnderecoId)
        {

            SqlDataAdapter _adapter = null;

            DataTable dt = new DataTable();

            try
            {

                _comm.CommandText = @"
                            SELECT	clienteId, 
		                            tipoEnderecoId,
                                    ufId,
                                    clienteEnderecoCidade

                            FROM	ksClienteEndereco (NOLOCK)
                            WHERE	clienteId = @clienteId 
                            AND		tipoEnderecoId = @tipoEnderecoId
                         ";

                _comm.Parameters.Clear();
                // The key comes from the clienteId property, so it must be set, for example by an
                // insert or ObterPorId, before this call.
                _comm.Parameters.AddWithValue("@clienteId", clienteId).DbType = DbType.Int32;
                _comm.Parameters.AddWithValue("@tipoEnderecoId", tipoEnderecoId).DbType = DbType.String;

                _adapter = new SqlDataAdapter(_comm);
                _adapter.Fill(dt);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {

                throw e;
            }

        }


        /// <summary>
        /// Performs the same address existence check as the command-based overload, but through its
        /// own DataBaseAccess connection. It throws when that connection cannot be opened.
        /// </summary>
        public bool ExisteEndereco(string tipoEnderecoId)
        {
            DataBaseAccess db = new DataBaseAccess();
            try
            {
                if (!db.open())
                    throw new Exception(db.LastMessage);
                // The address type is embedded as a quoted literal. @clienteId is not bound in
                // this method; the text is passed to getDataTable together with this instance.
                string stQuery = @"
                            SELECT	clienteId, 
		                            tipoEnderecoId,
                                    ufId,
                                    clienteEnderecoCidade

                            FROM	ksClienteEndereco (NOLOCK)
                            WHERE	clienteId = @clienteId 
                            AND		tipoEnderecoId = '" + TratarAspas(tipoEnderecoId) + "'";

                DataTable dt = db.getDataTable(stQuery, this);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                db.close();
            }
        }

      
    }
}
