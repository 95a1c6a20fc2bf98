using System;
using System.IO;
using System.Linq;
using Telvovio.Ele.Server;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Společná logika PAR: kontrola formátu, seznamy k ověření a kompletace LTV</para>
    /// <para lang="en">Common PAR logic: file format check, lists to verify and LTV completion</para>
    /// </summary>
    public class GParCommon : GAppLogic
    {
        /// <summary>
        /// <para lang="cs">Určí formát uloženého souboru verze dokumentu (-1: poslední) podle jeho úvodních bajtů</para>
        /// <para lang="en">Identifies the format of the stored file of a version (-1: latest) by its leading bytes</para>
        /// </summary>
        /// <param name="typFormatu"><para lang="cs">Očekávaný formát, pokud má hodnotu</para><para lang="en">Expected format, when it has a value</para></param>
        public void KontrolaFormatuSouboru(GString ixb, GInt32 verze, GInt16 typFormatu, bool ownTransaction, out short formatTypeNumber)
        {
            try
            {
                if (ownTransaction)
                {
                    ReinitServerContext();
                }

                GString ixsUlo = GString.Null;
                Database.SQL.SelectImmediate("SELECT ixs_ulo FROM vas.wflhixb WHERE ixb = ? AND verze = (SELECT MAX(verze) FROM vas.wflhixb WHERE ixb = ? AND (verze = ? OR ? = -1))",
                    new IGDbType[] { ixb, ixb, verze, verze }, new IGDbType[] { ixsUlo });

                // Signatura je hex úvodních bajtů, nejvýše 32 bajtů (varchar(64))
                string hlavicka;
                using (Stream soubor = new GEle().TestDownload(Database, ixsUlo, 32, false))
                {
                    hlavicka = Convert.ToHexString(new BinaryReader(soubor).ReadBytes(32));
                }

                GInt16 format = new GInt16();
                Database.SQL.SelectImmediate("SELECT typ_formatu FROM vas.parcfmt WHERE ? LIKE UPPER(signatura) || '%' ORDER BY LENGTH(signatura) DESC",
                    new IGDbType[] { new GString(hlavicka) }, new IGDbType[] { format });
                if (format.IsNull)
                {
                    throw new GException(29500019, 29550029, null, ixb.BaseValueTrimmed);
                }

                formatTypeNumber = (short)format.DbValue;
                if (!typFormatu.IsNull && typFormatu != formatTypeNumber)
                {
                    throw new GException(29500020, 29550030, null, ixb.BaseValueTrimmed, formatTypeNumber);
                }
            }
            finally
            {
                if (ownTransaction)
                {
                    CondDbDisconnect();
                }
            }
        }

        /// <summary>
        /// <para lang="cs">Verze dokumentů dosud neověřené, změněné nejméně před 24 hodinami (čas serveru)</para>
        /// <para lang="en">Versions not yet verified, changed at least 24 hours before the server's time</para>
        /// </summary>
        public SeznamDokumentuPar.OvereniPo24hDataTable SeznamNeoverenePo24Hodinach(bool ownTransaction)
        {
            try
            {
                if (ownTransaction)
                {
                    ReinitServerContext();
                }

                SeznamDokumentuPar.OvereniPo24hDataTable seznam = new SeznamDokumentuPar.OvereniPo24hDataTable();
                FillDataTable(seznam, "SELECT ixb, ixp, ixs_ulo AS ixs_ulo_orig FROM vas.wflhixb WHERE s_overeno_zud = 0 AND dat_zmena <= ?",
                    new GDateTime(GetServerDateTime().AddHours(-24)));
                return seznam;
            }
            finally
            {
                if (ownTransaction)
                {
                    CondDbDisconnect();
                }
            }
        }

        /// <summary>
        /// <para lang="cs">Dokumenty ke kompletaci LTV podle podmínek filtru</para>
        /// <para lang="en">Documents for LTV completion under the filter's conditions</para>
        /// </summary>
        public DsKompletaceLTV.KompletaceLTVDataTable SeznamKompletaceLTV(GParFilter filter, bool ownTransaction)
        {
            try
            {
                if (ownTransaction)
                {
                    ReinitServerContext();
                }

                DsKompletaceLTV.KompletaceLTVDataTable seznam = new DsKompletaceLTV.KompletaceLTVDataTable();
                string where = filter.Count == 0 ? "" : " WHERE " + String.Join(" AND ", filter.Keys.Select(podminka => $"({podminka})"));
                FillDataTable(seznam, "SELECT wflsixb.ixb, wflsixb.ser_cislo FROM vas.wflsixb" + where,
                    filter.Values.Where(hodnoty => hodnoty != null).SelectMany(hodnoty => hodnoty).ToArray());
                return seznam;
            }
            finally
            {
                if (ownTransaction)
                {
                    CondDbDisconnect();
                }
            }
        }

        /// <summary>
        /// <para lang="cs">Ověří podpisy poslední verze a označí dokument jako kompletní (stav_ltv 40)</para>
        /// <para lang="en">Verifies the signatures of the latest version and marks the document complete (stav_ltv 40)</para>
        /// </summary>
        /// <param name="chyba"><para lang="cs">Popis chyby, když vrací false</para><para lang="en">Error message when it returns false</para></param>
        public bool KompletaceLTV(GString ixb, GInt32 serCislo, ref string chyba)
        {
            try
            {
                new GWflSecurity().VerifySignaturesOfFile(new GWflSignVerifyConfig(GString.Null, ixb));
                Database.SQL.Execute("UPDATE vas.wflsixb SET stav_ltv = 40 WHERE ixb = ? AND ser_cislo = ?", ixb, serCislo);
                return true;
            }
            catch (Exception ex)
            {
                chyba = ex.Message;
                return false;
            }
        }
    }
}
