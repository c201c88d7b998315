// Substituto da classe DataBaseAccess da DataBaseAccessLib do fabricante (biblioteca de acesso a dados
// que não está neste repositório): conexão System.Data.SqlClient pela connection string "defaultConnection",
// parâmetros @nome ligados às propriedades públicas do objeto e cópia de uma linha para o objeto.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataBaseAccessLib
{
    public class DataBaseAccess
    {
        private static readonly Regex rxParametro = new Regex(@"(?<![@\w])@(\w+)", RegexOptions.Compiled);

        public string LastMessage { get; private set; }

        /// <summary>A conexão aberta por open() (null antes dela ou depois de close()).</summary>
        public SqlConnection Connection { get; private set; }

        public bool open()
        {
            LastMessage = string.Empty;
            if (Connection != null && Connection.State == ConnectionState.Open) return true;
            try
            {
                ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["defaultConnection"];
                if (cs == null || string.IsNullOrEmpty(cs.ConnectionString))
                    throw new ConfigurationErrorsException("Connection string 'defaultConnection' não configurada.");
                Connection = new SqlConnection(cs.ConnectionString);
                Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                LastMessage = ex.Message;
                if (Connection != null) Connection.Dispose();
                Connection = null;
                return false;
            }
        }

        public void close()
        {
            if (Connection == null) return;
            try { Connection.Close(); Connection.Dispose(); }
            catch (Exception ex) { LastMessage = ex.Message; }
            Connection = null;
        }

        public DataTable getDataTable(string query, object obj)
        {
            LastMessage = string.Empty;
            try
            {
                using (SqlCommand cmd = CriarComando(query, obj))
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    return dt;
                }
            }
            catch (Exception ex)
            {
                LastMessage = ex.Message;
                return null;
            }
        }

        public bool executeNonQuery(string query, object obj)
        {
            LastMessage = string.Empty;
            try
            {
                using (SqlCommand cmd = CriarComando(query, obj))
                    cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                LastMessage = ex.Message;
                return false;
            }
        }

        /// <summary>Copia as colunas da primeira linha para as propriedades graváveis de mesmo nome de obj.</summary>
        public bool fillObject(DataTable dt, object obj)
        {
            LastMessage = string.Empty;
            if (obj == null) { LastMessage = "Objeto nulo."; return false; }
            if (dt == null || dt.Rows.Count == 0) { LastMessage = "Nenhum registro encontrado."; return false; }
            DataRow linha = dt.Rows[0];
            foreach (DataColumn col in dt.Columns)
            {
                PropertyInfo prop = Propriedade(obj.GetType(), col.ColumnName);
                object valor = linha[col];
                if (prop == null || !prop.CanWrite || prop.GetIndexParameters().Length > 0 || valor == DBNull.Value) continue;
                try
                {
                    prop.SetValue(obj, Converter(valor, prop.PropertyType), null);
                }
                catch (Exception ex)
                {
                    LastMessage = string.Format("Coluna {0}: {1}", col.ColumnName, ex.Message);
                    return false;
                }
            }
            return true;
        }

        private SqlCommand CriarComando(string query, object obj)
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Conexão não aberta: chame open() antes.");
            SqlCommand cmd = new SqlCommand(query, Connection);
            if (obj == null) return cmd;
            HashSet<string> ligados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in rxParametro.Matches(query))
            {
                string nome = m.Groups[1].Value;
                if (!ligados.Add(nome)) continue;
                PropertyInfo prop = Propriedade(obj.GetType(), nome);
                if (prop == null || !prop.CanRead || prop.GetIndexParameters().Length > 0) continue; // o SQL Server acusa o parâmetro que faltar
                object valor = prop.GetValue(obj, null);
                if (valor == null || (valor is DateTime && (DateTime)valor == DateTime.MinValue)) valor = DBNull.Value;
                cmd.Parameters.AddWithValue("@" + nome, valor);
            }
            return cmd;
        }

        private static PropertyInfo Propriedade(Type tipo, string nome)
        {
            PropertyInfo[] props = tipo.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            return props.FirstOrDefault(p => p.Name == nome)
                ?? props.FirstOrDefault(p => string.Equals(p.Name, nome, StringComparison.OrdinalIgnoreCase));
        }

        private static object Converter(object valor, Type destino)
        {
            Type tipo = Nullable.GetUnderlyingType(destino) ?? destino;
            if (tipo.IsInstanceOfType(valor)) return valor;
            if (valor is string && tipo != typeof(string)) valor = ((string)valor).Trim();
            return Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
        }
    }
}
