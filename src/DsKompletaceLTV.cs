/*
 * Typed table for the rows that SeznamKompletaceLTV fills: the ixb and ser_cislo columns, read as
 * GString and GInt32 from the underlying DataRow each time a property is read.
 */
using Telvovio.General;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Dokumenty ke kompletaci LTV</para>
    /// <para lang="en">Documents for LTV completion</para>
    /// </summary>
    public class DsKompletaceLTV
    {
        public class KompletaceLTVDataTable : GTypedDataTable<KompletaceLTVRow>
        {
            public KompletaceLTVDataTable() : base("ixb", "ser_cislo")
            {
            }
        }

        public class KompletaceLTVRow : GTypedDataRow
        {
            public GString ixb { get { return Get<GString>("ixb"); } }

            public GInt32 ser_cislo { get { return Get<GInt32>("ser_cislo"); } }
        }
    }
}
