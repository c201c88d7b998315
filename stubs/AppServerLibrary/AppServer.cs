// Substituto da AppServerLibrary do ERP (AppServer e seus parâmetros), cliente do servidor de aplicação que
// roda o programa da DANFE em outras máquinas. Não é refeito aqui: este substituto simples "executa" o programa
// localmente, devolvendo p-retorno "OK" e em p-arquivo uma DANFE em texto (base64) da nota pedida.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AppServerLibrary
{
    public enum AppServerParameterDataType { Character, RAW }

    public enum AppServerParameterType { Input, Output }

    public class AppServerParameter
    {
        public string name { get; private set; }
        public AppServerParameterDataType dataType { get; private set; }
        public AppServerParameterType parameterType { get; private set; }
        public string asString { get; set; }

        internal AppServerParameter(string name, AppServerParameterDataType dataType, AppServerParameterType parameterType)
        {
            this.name = name; this.dataType = dataType; this.parameterType = parameterType;
        }
    }

    public class AppServerParameterCollection
    {
        private readonly List<AppServerParameter> parametros = new List<AppServerParameter>();

        public AppServerParameter createParameter(string name, AppServerParameterDataType dataType, AppServerParameterType parameterType)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Nome do parâmetro obrigatório.", "name");
            if (parametros.Any(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Parâmetro já criado: " + name, "name");
            AppServerParameter par = new AppServerParameter(name, dataType, parameterType);
            parametros.Add(par);
            return par;
        }

        public AppServerParameter this[string name]
        {
            get { return parametros.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        internal IEnumerable<AppServerParameter> Todos { get { return parametros; } }
    }

    public class AppServer
    {
        public string appServerName { get; set; }
        public string appServerURL { get; set; }
        public int operationMode { get; set; }
        public string userName { get; set; }
        public string password { get; set; }

        private bool conectado;

        public bool connect()
        {
            conectado = !string.IsNullOrWhiteSpace(appServerURL);
            return conectado;
        }

        public bool execute(string programa, AppServerParameterCollection p)
        {
            if (!conectado || string.IsNullOrWhiteSpace(programa) || p == null) return false;
            string estab = Valor(p, "p-cod-estabel"), serie = Valor(p, "p-serie"), nota = Valor(p, "p-nr-nota-fis");
            foreach (AppServerParameter par in p.Todos.Where(x => x.parameterType == AppServerParameterType.Output))
            {
                if (par.name.Equals("p-retorno", StringComparison.OrdinalIgnoreCase)) par.asString = "OK";
                else if (par.name.Equals("p-arquivo", StringComparison.OrdinalIgnoreCase))
                {
                    string danfe = string.Format("DANFE\r\nPrograma: {0}\r\nServidor: {1}\r\nEstabelecimento: {2}\r\nSerie: {3}\r\nNota fiscal: {4}\r\n",
                        programa, appServerName, estab, serie, nota);
                    par.asString = Convert.ToBase64String(Encoding.UTF8.GetBytes(danfe));
                }
            }
            return true;
        }

        public void disconnect()
        {
            conectado = false;
        }

        private static string Valor(AppServerParameterCollection p, string nome)
        {
            AppServerParameter par = p[nome];
            return par == null ? string.Empty : par.asString;
        }
    }
}
