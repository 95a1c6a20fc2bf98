/*
 * Typed tables and rows for the storage check's data: column-and-table lists, pairs of a source id
 * and a joined id, and two sets of document columns. Each table only names its columns for
 * GTypedDataTable, and each row property reads the column of the same name each time it is
 * accessed, converted to the G-type shown.
 */
using Telvovio.General;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Data kontroly úložiště</para>
    /// <para lang="en">Storage check data</para>
    /// </summary>
    public class StorageCheckDS
    {
        public class ColumnsInTablesDataTable : GTypedDataTable<ColumnsInTablesRow>
        {
            public ColumnsInTablesDataTable() : base("ColumnName", "TableName")
            {
            }
        }

        public class ColumnsInTablesRow : GTypedDataRow
        {
            public GString ColumnName { get { return Get<GString>("ColumnName"); } }

            public GString TableName { get { return Get<GString>("TableName"); } }
        }

        public class PairedColValuesDataTable : GTypedDataTable<PairedColValuesRow>
        {
            public PairedColValuesDataTable() : base("SourceId", "JoinedId")
            {
            }
        }

        public class PairedColValuesRow : GTypedDataRow
        {
            public GString SourceId { get { return Get<GString>("SourceId"); } }

            public GString JoinedId { get { return Get<GString>("JoinedId"); } }
        }

        public class AttachmentsCheckDataTable : GTypedDataTable<AttachmentsCheckRow>
        {
            /// <summary>
            /// The row properties below read these exact names, so renaming a column here needs the
            /// same change in its property's key; a key that is not among the columns makes
            /// DataRow's indexer throw.
            /// </summary>
            public AttachmentsCheckDataTable() : base("ixb", "ixp", "aktivita", "aktivita_txt", "aktivita_txt_wflspri", "ixb_wflspri")
            {
            }
        }

        public class AttachmentsCheckRow : GTypedDataRow
        {
            public GString ixb { get { return Get<GString>("ixb"); } }

            public GString ixp { get { return Get<GString>("ixp"); } }

            /// <summary>
            /// aktivita is the only column in these tables read as a number (GInt16); every other
            /// value is read as GString.
            /// </summary>
            public GInt16 aktivita { get { return Get<GInt16>("aktivita"); } }

            public GString aktivita_txt { get { return Get<GString>("aktivita_txt"); } }

            public GString aktivita_txt_wflspri { get { return Get<GString>("aktivita_txt_wflspri"); } }

            public GString ixb_wflspri { get { return Get<GString>("ixb_wflspri"); } }
        }

        public class ExternalP7sTstCheckDataTable : GTypedDataTable<ExternalP7sTstCheckRow>
        {
            /// <summary>
            /// These three names are also the keys read by ExternalP7sTstCheckRow, so the two lists
            /// must stay in step.
            /// </summary>
            public ExternalP7sTstCheckDataTable() : base("ixb", "typ_soub", "ixb_elp_wflvixb")
            {
            }
        }

        public class ExternalP7sTstCheckRow : GTypedDataRow
        {
            public GString ixb { get { return Get<GString>("ixb"); } }

            public GString typ_soub { get { return Get<GString>("typ_soub"); } }

            public GString ixb_elp_wflvixb { get { return Get<GString>("ixb_elp_wflvixb"); } }
        }
    }
}
