/*
 * Typed table for the result of SeznamNeoverenePo24Hodinach, with columns ixb, ixp and
 * ixs_ulo_orig; the last matches the alias in that query, and each value is read from the row as
 * GInt32.
 */
using Telvovio.General;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Seznamy dokumentů</para>
    /// <para lang="en">Lists of documents</para>
    /// </summary>
    public class SeznamDokumentuPar
    {
        public class OvereniPo24hDataTable : GTypedDataTable<OvereniPo24hRow>
        {
            public OvereniPo24hDataTable() : base("ixb", "ixp", "ixs_ulo_orig")
            {
            }
        }

        public class OvereniPo24hRow : GTypedDataRow
        {
            public GInt32 ixb { get { return Get<GInt32>("ixb"); } }

            public GInt32 ixp { get { return Get<GInt32>("ixp"); } }

            public GInt32 ixs_ulo_orig { get { return Get<GInt32>("ixs_ulo_orig"); } }
        }
    }
}
