/*
 * Writes pairs of request and reply XML to the ksLogEpharma table, with each row timestamped by
 * the database clock through GETDATE(). Each call opens its own connection from the
 * defaultConnection string. The three-argument overload also stores an order number and rethrows
 * any failure as a plain Exception.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
namespace SYDALOR.Entity
{
    public static class LogEpharma
    {      
        public static void SalvarLog(string xmlEntrada, string xmlRetorno)
        {
         // If no connection string named defaultConnection is configured, the indexer returns null
         // and reading ConnectionString throws before any insert.
         using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString))
            {
                string cmdText = @"
                                INSERT INTO [dbo].[ksLogEpharma]
                                           ([dataLog]
                                           ,[xmlEntrada]
                                           ,[xmlRetorno])
                                     VALUES
                                           (GETDATE(),@xmlEntrada,@xmlRetorno)";
                using (SqlCommand cmd = new SqlCommand(cmdText, connection))
                {
                    // Single quotes become spaces before the text is stored, although the values
                    // are passed as parameters. A null xmlEntrada or xmlRetorno throws
                    // NullReferenceException here.
                    cmd.Parameters.AddWithValue("@xmlEntrada", xmlEntrada.Replace("'", " "));
                    cmd.Parameters.AddWithValue("@xmlRetorno", xmlRetorno.Replace("'", " "));
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Same insert as the two-argument overload, with an NumeroPedido column added.
        /// </summary>
        public static void SalvarLog(string NumeroPedido, string xmlEntrada, string xmlRetorno)
        {
            SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString);

            try
            {
                using (connection)
                {
                    string cmdText = @"
                                INSERT INTO [dbo].[ksLogEpharma]
                                           (
                                            [dataLog]
                                           ,[xmlEntrada]
                                           ,[xmlRetorno]
                                           ,[NumeroPedido])
                                     VALUES
                                           (GETDATE(),@xmlEntrada,@xmlRetorno,@NumeroPedido)";
                    using (SqlCommand cmd = new SqlCommand(cmdText, connection))
                    {
                        cmd.Parameters.AddWithValue("@xmlEntrada", xmlEntrada.Replace("'", " "));
                        cmd.Parameters.AddWithValue("@xmlRetorno", xmlRetorno.Replace("'", " "));
                        // A null order number is stored as an empty string rather than as SQL
                        // NULL.
                        cmd.Parameters.AddWithValue("@NumeroPedido", NumeroPedido ?? string.Empty);
                        connection.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception that carries only the original message; the
                // original exception type and stack trace are not passed on.
                throw new Exception(ex.Message);
            }
            finally
            {
                connection.Close();
            }
        }


    }
}
