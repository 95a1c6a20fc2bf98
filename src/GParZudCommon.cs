/*
 * Runs two batch jobs over stored documents, each gated on the same licence certificate check. One
 * re-verifies the electronic signatures of documents the list query returns as still unverified
 * and marks each one verified on success. The other completes long-term validation data for
 * documents in LTV state 20 or 30 whose maximum CRL date has passed or is unset. Signature
 * failures are caught per document so the loop carries on, while LTV failures are counted and
 * summarised in the shared log.
 */
using System;
using System.Collections.Generic;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.ApplicationServer;
using Telvovio.General.GeneratedBy;
using Telvovio.Gin.Server;
using Telvovio.DocConv.Common;
using Telvovio.Support.Database;
using Telvovio.Support.Dms;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;
using Telvovio.Ele.Interface;
using Telvovio.Ele.Server;

namespace Telvovio.Par.Server
{
    public class GParZudCommon : GAppLogic, GALServerGenerator482
    {
        /// <summary>
        /// Progress log written only by KompletaceLtv: one line per document plus a final summary.
        /// </summary>
        GWflLog m_Log = new GWflLog();

        public void OvereniPo24Hodinach()
        {
            // bude se po 24 hodinach provadet overovani jednou za hodinu

            if (!SharedLogic.LicencniCertifikatExists((GString)"1100", (GString)"316"))
            {
                throw new GException(29500003, 29550003);
            }

            GParFilter filter = new GParFilter();

            // The three keys of each row are passed to the per-document check, which swallows its
            // own errors, so one bad document does not end the loop.
            foreach (SeznamDokumentuPar.OvereniPo24hRow zaznam in (new GParCommon()).SeznamNeoverenePo24Hodinach(true).Rows)
            {
                OvereniPo24hodinach_2(zaznam.ixb, zaznam.ixp, zaznam.ixs_ulo_orig);
            }
        }

        /// <summary>
        /// Finds the signature version stored for the row, verifies the file's signatures at that
        /// version, then flags the record; on any exception the message goes to SetStatusError and
        /// the record stays unflagged.
        /// </summary>
        void OvereniPo24hodinach_2(GInt32 ixb, GInt32 ixp, GInt32 ixs_ulo_orig)
        {
            try
            {
                GWflEle electro = new GWflEle();

                GInt32 sz_verze = electro.GetVerzeDleIxsUlo(ixb, ixs_ulo_orig);
                GWflSignVerifyConfig config = new GWflSignVerifyConfig(ixp, ixb);
                // pokud je sz_verze -1, tak se to ověří jakok poslední
                config.Verze = sz_verze;
                new GWflSecurity().VerifySignaturesOfFile(config);
                // Reached only when VerifySignaturesOfFile returned without throwing.
                electro.OznacZeJePodpisOverenyZUD(ixb, ixs_ulo_orig, true);
            }
            catch (Exception ex)
            {
                //pokud chyba neni zavazna, pouze se nastavi do S_INFO_OVERENI JSON - error s popisem
                new GWflOverInfoItem().SetStatusError(ex.Message, new GDateTime(new DateTime(1900, 1, 1)));
            }
        }

        public void KompletaceLtv()
        {
            try
            {
                if (!SharedLogic.LicencniCertifikatExists((GString)"1100", (GString)"316"))
                    throw new GException(29500001, 29550001);

                m_Log.Log("Zahajeni kompletace");

                GParCommon commonPar = new GParCommon();
                GParFilter filter = new GParFilter();
                ((Dictionary<string, IGDbType[]>)filter).Add(" wflsixb.stav_ltv IN (20, 30)", null);
                GDateTime serverDatum = (GDateTime)GetServerDateTime();
                ((Dictionary<string, IGDbType[]>)filter).Add("((wflsixb.dat_max_crl<=?) OR (wflsixb.dat_max_crl IS NULL))", new IGDbType[] { serverDatum });
                var seznam = commonPar.SeznamKompletaceLTV(filter, false);

                String chybovaHlaska = String.Empty;
                Int32 pocetProblematickych = 0;

                foreach (DsKompletaceLTV.KompletaceLTVRow doc in seznam.Rows)
                {
                    m_Log.Log(String.Format("Kompletuji dokument ixb: {0} ser_cislo: {1}", doc.ixb, doc.ser_cislo));
                    // Reset so that a message from the previous document is not logged again.
                    chybovaHlaska = String.Empty;

                    if (commonPar.KompletaceLTV(doc.ixb, (GInt32)doc.ser_cislo, ref chybovaHlaska))
                        m_Log.Log(String.Format("Kompletace dopadla s vysledkem OK!"));
                    else
                    {
                        pocetProblematickych++;
                        m_Log.Log(String.Format("Chyba pri kompletaci: {0}", chybovaHlaska));
                    }
                }
                // With 10 rows and 3 failures this logs 7 successful and 3 unsuccessful.
                m_Log.Log(String.Format("Uspesne zkompletovano: {0}, neuspesne: {1}", seznam.Rows.Count - pocetProblematickych, pocetProblematickych));
            }
            catch (Exception ex)
            {
                // Every exception, including the licence failure above, is rewrapped with this
                // code pair and keeps the original as the inner exception.
                throw new GException(29300002, 29350002, ex);
            }
        }
	}
}
