/*
 * A DataTable whose columns are named by its constructor, all typed object, that presents its rows
 * as typed row objects, so each table type in the other files only names its columns and adds
 * properties.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Tabulka s typovými řádky</para>
    /// <para lang="en">Table with typed rows</para>
    /// </summary>
    public class GTypedDataTable<TRow> : DataTable, IEnumerable<TRow> where TRow : GTypedDataRow, new()
    {
        public GTypedDataTable(params string[] columnNames)
        {
            foreach (string columnName in columnNames)
            {
                Columns.Add(columnName, typeof(object));
            }
        }

        public new List<TRow> Rows
        {
            // Each read builds a new list of new wrappers over the current rows, so it is a
            // snapshot that rows added later are not in. Being new rather than override, code
            // holding the object as a DataTable, such as FillDataTable, still gets DataTable.Rows.
            get { return base.Rows.Cast<DataRow>().Select(row => new TRow { Row = row }).ToList(); }
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
