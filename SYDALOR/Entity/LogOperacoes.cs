/*
 * Records one service call in ksPedidoEpharmaLog. Callers set the public fields, call GravarLog,
 * then read retorno_erro. Failures to open the connection or to insert are reported through
 * retorno_erro instead of being thrown.
 */
using System.Data.SqlClient;
using DataBaseAccessLib;
using System;

namespace SYDALOR.Entity
{
    public class LogOperacoes
    {
        public string retorno_erro;
        public string CodPedidoPortal;
        public string Action;
        public string Protocolo;
        public string Request;
        public string Response;

        public void GravarLog()
        {
            // Cleared first so that an error left by an earlier call on the same instance is not
            // reported again.
            retorno_erro = "";
            DataBaseAccess db = new DataBaseAccess();
            try
            {
                //Abrir Conexão    
                if (!db.open())
                {
                    retorno_erro = db.LastMessage;
                    return;
                }

                //Criar SQL

                SqlConnection con = db.Connection;

                string sql = "INSERT INTO ksPedidoEpharmaLog (DataHora,CodPedidoPortal,Action,Protocolo,Request,Response) VALUES (@DataHora,@CodPedidoPortal,@Action,@Protocolo,@Request,@Response)";
                SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sql, con);
                // The timestamp comes from the application's local clock, not from the database
                // server.
                cmd.Parameters.AddWithValue("@DataHora", DateTime.Now);
                // If a field is null, AddWithValue leaves the parameter value null rather than
                // DBNull. Execution then fails because the parameter is not supplied, and the
                // catch block stores that message in retorno_erro.
                cmd.Parameters.AddWithValue("@CodPedidoPortal", CodPedidoPortal);
                cmd.Parameters.AddWithValue("@Action", Action);
                cmd.Parameters.AddWithValue("@Protocolo", Protocolo);
                cmd.Parameters.AddWithValue("@Request", Request);
                cmd.Parameters.AddWithValue("@Response", Response);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                retorno_erro = ex.Message;
                return;
            }
            finally
            {
                // This runs even after the early return for a failed open, because a return inside
                // try still passes through finally.
                db.close();

            }
        }
    }
}
