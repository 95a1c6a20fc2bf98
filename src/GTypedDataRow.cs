using System.Data;
using Telvovio.General;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Řádek typové tabulky, hodnoty sloupců jako G-typy</para>
    /// <para lang="en">Row of a typed table, column values as G-types</para>
    /// </summary>
    public abstract class GTypedDataRow
    {
        internal DataRow Row { get; set; }

        protected T Get<T>(string columnName) where T : IGDbType, new()
        {
            T value = new T();
            value.SetDbValue(Row[columnName]);
            return value;
        }
    }
}
