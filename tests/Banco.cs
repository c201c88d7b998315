/*
 * Shared database helpers for the tests. Exec and Consulta each open a new connection from the
 * defaultConnection string through Comando, bind the given values by position as @p0, @p1 and so
 * on, and dispose the connection when done. Preparar seeds ksParametrosConfig, the key/value table
 * IntegraEpharma reads, once per test run.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

// The tests share one database: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SYDALOR.Tests
{
    /// <summary>
    /// Test helper: runs SQL on the SQL Server stand-in and stores the parameters that IntegraEpharma reads
    /// (the Epharma URL points at the Epharma stand-in on this machine).
    /// </summary>
    public static class Banco
    {
        public const string Login = "farmacia";
        public const string Senha = "segredo";
        public const string UrlEpharma = "http://127.0.0.1:18085/WsConcentrador.asmx";
        /// <summary>
        /// trava and preparado make Preparar run its delete and inserts only once, even when
        /// several test classes call it.
        /// </summary>
        private static readonly object trava = new object();
        private static bool preparado;

        public static void Preparar()
        {
            lock (trava)
            {
                if (preparado) return;
                // Existing parameters are removed first so that each key is present once; the
                // array below holds key, value pairs read two at a time.
                Exec("DELETE FROM ksParametrosConfig");
                string[] parametros = { "UrlEpharma", UrlEpharma, "appServerName", "danfe",
                                        "appServerURL", "AppServer://127.0.0.1:5162/danfe", "programaDanfe", "ftp/ft0518.p" };
                for (int i = 0; i < parametros.Length; i += 2)
                    Exec("INSERT INTO ksParametrosConfig (parametroKey, parametroValue) VALUES (@p0, @p1)", parametros[i], parametros[i + 1]);
                preparado = true;
            }
        }

        public static int Exec(string sql, params object[] valores)
        {
            using (var c = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString))
            using (var cmd = Comando(c, sql, valores))
                return cmd.ExecuteNonQuery();
        }

        public static DataTable Consulta(string sql, params object[] valores)
        {
            using (var c = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString))
            using (var cmd = Comando(c, sql, valores))
            {
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        private static SqlCommand Comando(SqlConnection c, string sql, object[] valores)
        {
            // The connection is opened here, so the caller's using blocks own both it and the
            // returned command.
            c.Open();
            var cmd = new SqlCommand(sql, c);
            // A null value is sent as DBNull, because a parameter whose value is null counts as
            // not supplied.
            for (int i = 0; i < valores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, valores[i] ?? System.DBNull.Value);
            return cmd;
        }
    }
}
