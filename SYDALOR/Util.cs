using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace SYDALOR
{
    public static class Util
    {
        /// <summary>
        /// Valor para o SqlParameter: DBNull para nulo, texto vazio e data mínima.
        /// </summary>
        public static object GetDataValue(object value)
        {
            // Empty text and DateTime.MinValue count as no value, so the parameter is sent as NULL
            // rather than as an empty string or year 1.
            if (value == null || (value is string && ((string)value).Length == 0) || (value is DateTime && (DateTime)value == DateTime.MinValue))
                return DBNull.Value;
            return value;
        }

        /// <summary>
        /// Grava a mensagem no arquivo de log do dia (pasta da chave LOGDIRECTORY, ou Log ao lado da aplicação).
        /// </summary>
        public static void WriteLog(string mensagem)
        {
            string pasta = ConfigurationManager.AppSettings["LOGDIRECTORY"];
            if (string.IsNullOrEmpty(pasta))
                pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // write.
            Directory.CreateDirectory(pasta);
            File.AppendAllText(Path.Combine(pasta, string.Format("Log_{0:dd-MM-yyyy}.txt", DateTime.Now)),
                string.Format("[{0:dd/MM/yyyy HH:mm:ss}] {1}{2}", DateTime.Now, mensagem, Environment.NewLine));
        }

        public static void WriteLog(Exception ex)
        {
            // ToString writes the type, message, stack trace and inner exceptions to the log.
            WriteLog(ex.ToString());
        }

        /// <summary>
        /// Converte para maiúsculas as propriedades texto públicas do objeto.
        /// </summary>
        public static void SetStringToUpper(object obj)
        {
            foreach (PropertyInfo prop in obj.GetType().GetProperties())
            {
                // Indexers are skipped because GetValue with null index arguments throws for them.
                if (prop.PropertyType == typeof(string) && prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                {
                    string valor = (string)prop.GetValue(obj, null);
                    if (valor != null)
                        prop.SetValue(obj, valor.ToUpper(), null);
                }
            }
        }
    }
}
