/*
 * Looks up one configuration parameter: ListarFiltro returns the parametroKey and parametroValue
 * columns of dbo.ksParametrosConfig for @parametroKey, passing this object, which holds
 * parametroKey, to getDataTable.
 */
using System;
using DataBaseAccessLib;

namespace JALLENIX.DATAENTITIES
{
    [System.Serializable]
    public class ParametrosConfig
    {
        public string parametroKey { get; set; }

        /// <summary>
        /// Consultar o valor do parâmetro pela chave
        /// </summary>
        public System.Data.DataTable ListarFiltro()
        {
            DataBaseAccess axD = new DataBaseAccess();
            try
            {
                if (!axD.open())
                    throw new Exception(axD.LastMessage);
                return axD.getDataTable("SELECT parametroKey, parametroValue FROM dbo.ksParametrosConfig WITH(NOLOCK) WHERE parametroKey=@parametroKey", this);
            }
            finally
            {
                // Runs on every path, so close is called whether open failed, the query threw or a
                // table was returned.
                axD.close();
            }
        }
    }
}
