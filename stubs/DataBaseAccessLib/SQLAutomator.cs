// Substituto da classe SQLAutomator da DataBaseAccessLib do fabricante (não está neste repositório).
// As classes de dados só a constroem (objeto, tabela, chave e até dois argumentos a mais); nenhum outro membro é chamado.
using System;

namespace DataBaseAccessLib
{
    [Serializable]
    public class SQLAutomator
    {
        public SQLAutomator(object objeto, string tabela, string chave, object opcao = null, object opcao2 = null)
        {
        }
    }
}
