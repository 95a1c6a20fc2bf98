/*
 * Tests the event action providers and GParCommon against a test database and storage directory
 * that are reset before every test. Each test seeds rows and stored files, then runs an action or
 * a GParCommon method. TestDb.Store takes a document id, a version, a stored-file id and the
 * content, as the version comment in the signature test relies on. A test then checks the returned
 * values, or the code and inner-exception chain of what is thrown.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Telvovio.General;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;
using Xunit;

namespace Telvovio.Par.Server.Tests
{
    public class EventActionTests
    {
        private readonly string m_Storage;

        /// <summary>
        /// xUnit builds a new instance for each test method, so this reset runs before every test
        /// and no test sees another's rows or files.
        /// </summary>
        public EventActionTests()
        {
            TestDb.Reset();
            m_Storage = TestDb.Storage();
        }

        /// <summary>
        /// The action parameters are empty, so the provider sees exactly these event parameters.
        /// Ixp is always "1", and TypAkce chooses the checks, with '#' joining several. Run is
        /// synchronous, so its exception reaches the caller's Assert.Throws.
        /// </summary>
        private static void RunFileCheck(string ixsUlo, string ixb, string typAkce)
        {
            Hashtable parameters = new Hashtable { { "IxsUlo", ixsUlo }, { "Ixb", ixb }, { "Ixp", "1" }, { "TypAkce", typAkce } };
            new GFileCheckEventActionProvider(1, "FileCheck", DateTime.Now, parameters, "FileCheck", new Hashtable(), null).Run();
        }

        [Fact]
        public void SignPassesForTheSignedVersionAndFailsForUnsignedOrAltered()
        {
            byte[] signed = TestDb.Sign(Encoding.ASCII.GetBytes("%PDF-1.4 document"));
            byte[] altered = (byte[])signed.Clone();
            // This flips the low bit of the byte five past the first '%' of the signed bytes. If
            // that '%' starts the embedded "%PDF-1.4", the '1' becomes '0', so the content no
            // longer matches its signature while the CMS still decodes.
            altered[Array.IndexOf(signed, (byte)'%') + 5] ^= 1;
            TestDb.Store(m_Storage, "10", 1, "31", signed);
            TestDb.Store(m_Storage, "10", 2, "32", Encoding.ASCII.GetBytes("%PDF-1.4 unsigned"));
            TestDb.Store(m_Storage, "11", 1, "33", altered);

            // Version 1 is the one of IxsUlo 31, not the latest (unsigned) one.
            RunFileCheck("31", "10", "SIGN");

            // Assert.Throws matches the exact type, not a subclass. The unsigned version must
            // therefore surface as a GException with code 29500004, wrapping the
            // CryptographicException from decoding bytes that are not CMS.
            GException unsigned = Assert.Throws<GException>(() => RunFileCheck("32", "10", "SIGN"));
            Assert.Equal(29500004, unsigned.Code);
            Assert.IsAssignableFrom<CryptographicException>(unsigned.InnerException);
            GException invalid = Assert.Throws<GException>(() => RunFileCheck("33", "11", "SIGN#PRONOM"));
            Assert.IsAssignableFrom<CryptographicException>(invalid.InnerException);
        }

        [Fact]
        public void PronomIdentifiesKnownFormatsAndRefusesUnknownOnes()
        {
            TestDb.Sql("INSERT INTO vas.parcfmt VALUES (1, '255044462D'), (2, '89504e47')");
            TestDb.Store(m_Storage, "10", 1, "31", Encoding.ASCII.GetBytes("%PDF-1.4 document"));
            TestDb.Store(m_Storage, "11", 1, "32", Encoding.ASCII.GetBytes("GIF89a image"));

            short formatTypeNumber;
            // With GInt16.Null as the expected format, the detected format number comes back
            // through the out value. Here it is 1, for the PDF content of document 10.
            new GParCommon().KontrolaFormatuSouboru("10", -1, GInt16.Null, true, out formatTypeNumber);
            Assert.Equal(1, formatTypeNumber);
            RunFileCheck("31", "10", "PRONOM#OTHER");

            // Unlike the SIGN path, a refused format is expected as a plain Exception, with the
            // GException code 29500019 one level down.
            Exception unknown = Assert.Throws<Exception>(() => RunFileCheck("32", "11", "PRONOM"));
            Assert.Equal(29500019, ((GException)unknown.InnerException).Code);
            // Naming format 2 as expected for content detected as format 1 must throw.
            Assert.Throws<GException>(() => new GParCommon().KontrolaFormatuSouboru("10", -1, new GInt16(2), true, out formatTypeNumber));
        }

        [Fact]
        public void MissingParameterEndsInGException()
        {
            // The Ixp key is left out. The test expects this to end in code 29500004, the same
            // code as an unsigned file.
            Hashtable parameters = new Hashtable { { "IxsUlo", "31" }, { "Ixb", "10" }, { "TypAkce", "PRONOM" } };
            var provider = new GFileCheckEventActionProvider(1, "FileCheck", DateTime.Now, parameters, "FileCheck", new Hashtable(), null);

            Assert.Equal(29500004, Assert.Throws<GException>(() => provider.Run()).Code);
        }

        [Fact]
        public void LtvAndOvereniAreRefusedWithoutLicence()
        {
            // The licence stub refuses every module. LTV is expected to fail with code 29300002
            // wrapping 29500001, and Overeni with 29500003, each inside a plain Exception.
            Exception ltv = Assert.Throws<Exception>(() => new GLtvEventActionProvider(1, "Ltv", DateTime.Now, new Hashtable(), "Ltv", new Hashtable(), null).Run());
            Assert.Equal(29300002, ((GException)ltv.InnerException).Code);
            Assert.Equal(29500001, ((GException)ltv.InnerException.InnerException).Code);

            Exception overeni = Assert.Throws<Exception>(() => new GOvereniEventActionProvider(1, "Overeni", DateTime.Now, new Hashtable(), "Overeni", new Hashtable(), null).Run());
            Assert.Equal(29500003, ((GException)overeni.InnerException).Code);
        }

        [Fact]
        public void KompletaceLtvListsDueDocumentsAndCompletesSignedOnes()
        {
            // The values give ixb, serial number, stav_ltv and dat_max_crl. Rows 10 (20, no date)
            // and 11 (30, a day ago) match the filter. Row 12 is dated a day ahead and row 13 has
            // state 40, so both fall outside it.
            TestDb.Sql("INSERT INTO vas.wflsixb VALUES ('10', 1, 20, NULL), ('11', 2, 30, LOCALTIMESTAMP - INTERVAL '1 day'), " +
                "('12', 3, 20, LOCALTIMESTAMP + INTERVAL '1 day'), ('13', 4, 40, NULL)");
            TestDb.Store(m_Storage, "10", 1, "31", TestDb.Sign(Encoding.ASCII.GetBytes("document")));
            TestDb.Store(m_Storage, "11", 1, "32", Encoding.ASCII.GetBytes("unsigned"));

            // The filter that GParZudCommon.KompletaceLtv builds.
            GParCommon commonPar = new GParCommon();
            GParFilter filter = new GParFilter();
            filter.Add(" wflsixb.stav_ltv IN (20, 30)", null);
            filter.Add("((wflsixb.dat_max_crl<=?) OR (wflsixb.dat_max_crl IS NULL))", new IGDbType[] { (GDateTime)commonPar.GetServerDateTime() });
            var seznam = commonPar.SeznamKompletaceLTV(filter, true);
            Assert.Equal(new[] { "10 1", "11 2" }, seznam.Rows.Select(doc => $"{doc.ixb.BaseValueTrimmed} {doc.ser_cislo}").OrderBy(doc => doc));

            string chyba = String.Empty;
            Assert.True(commonPar.KompletaceLTV("10", 1, ref chyba));
            // The unsigned document cannot be completed. The method returns false and leaves its
            // reason in chyba.
            Assert.False(commonPar.KompletaceLTV("11", 2, ref chyba));
            Assert.NotEmpty(chyba);
            // Completing document 10 takes it off the due list, while 11 stays on it.
            Assert.Equal(new[] { "11 2" }, commonPar.SeznamKompletaceLTV(filter, true).Rows.Select(doc => $"{doc.ixb.BaseValueTrimmed} {doc.ser_cislo}"));
        }

        [Fact]
        public void OvereniPo24hVerifiesAndMarksDocumentsOlderThan24Hours()
        {
            // The fifth argument sets the stored time as SQL. Documents 10 and 12 are 25 hours old
            // and 11 is one hour old. Document 12 is marked verified next, so only 10 should be
            // listed.
            TestDb.Store(m_Storage, "10", 1, "31", TestDb.Sign(Encoding.ASCII.GetBytes("document")), "LOCALTIMESTAMP - INTERVAL '25 hours'");
            TestDb.Store(m_Storage, "11", 1, "32", TestDb.Sign(Encoding.ASCII.GetBytes("document")), "LOCALTIMESTAMP - INTERVAL '1 hour'");
            TestDb.Store(m_Storage, "12", 1, "33", TestDb.Sign(Encoding.ASCII.GetBytes("document")), "LOCALTIMESTAMP - INTERVAL '25 hours'");
            TestDb.Sql("UPDATE vas.wflhixb SET s_overeno_zud = 1 WHERE ixb = '12'");

            var zaznam = new GParCommon().SeznamNeoverenePo24Hodinach(true).Rows.Single();
            // ixb is read as a GInt32. The stub takes the text id '10' by its digits.
            Assert.Equal(10, zaznam.ixb.BaseValue);

            GWflEle electro = new GWflEle();
            // The version is looked up from the listed stored file, here 1, instead of -1 for the
            // latest. This ensures the listed file is the one verified.
            GWflSignVerifyConfig config = new GWflSignVerifyConfig(zaznam.ixp, zaznam.ixb) { Verze = electro.GetVerzeDleIxsUlo(zaznam.ixb, zaznam.ixs_ulo_orig) };
            Assert.Equal(1, config.Verze.BaseValue);
            // Verification throws on any failure, so reaching the marking step means every
            // signature checked out.
            new GWflSecurity().VerifySignaturesOfFile(config);
            electro.OznacZeJePodpisOverenyZUD(zaznam.ixb, zaznam.ixs_ulo_orig, true);

            Assert.Empty(new GParCommon().SeznamNeoverenePo24Hodinach(true).Rows);
        }
    }
}
