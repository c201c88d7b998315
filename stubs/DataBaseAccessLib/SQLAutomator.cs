// Substituto da classe SQLAutomator da DataBaseAccessLib do fabricante (não está neste repositório).
// As classes de dados só a constroem (objeto, tabela, chave e até dois argumentos a mais): guarda os valores.
using System;

namespace DataBaseAccessLib
{
    [Serializable]
    public class SQLAutomator
    {
        public object Objeto { get; private set; }
        public string Tabela { get; private set; }
        public string Chave { get; private set; }
        public object[] Opcoes { get; private set; }

        /// <summary>Para serializadores (XmlSerializer, BinaryFormatter) das classes que têm o campo sa.</summary>
        public SQLAutomator() { Opcoes = new object[0]; }

        public SQLAutomator(object objeto, string tabela, string chave) : this(objeto, tabela, chave, new object[0]) { }

        public SQLAutomator(object objeto, string tabela, string chave, object opcao) : this(objeto, tabela, chave, new[] { opcao }) { }

        public SQLAutomator(object objeto, string tabela, string chave, object opcao, object opcao2) : this(objeto, tabela, chave, new[] { opcao, opcao2 }) { }

        private SQLAutomator(object objeto, string tabela, string chave, object[] opcoes)
        {
            Objeto = objeto; Tabela = tabela; Chave = chave; Opcoes = opcoes;
        }
    }
}
