using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Telvovio.General;
using Telvovio.Par.Interface;
using Telvovio.Par.Server;
using Telvovio.Support.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvovio.Par.Server.Tests
{
    /// <summary>
    /// The database that db/start made, emptied for each test, and a storage folder of the test's own.
    /// </summary>
    public static class TestDb
    {
        public static void Reset()
        {
            Sql("TRUNCATE vas.wflsulo, vas.spitdel, vas.wflsixb, vas.wflhixb, vas.wflsepx, vas.wflspri, vas.wflvixb, vas.gincakt, vas.parcfmt, vas.wflsser, vas.wflsdis, vas.wflspth");
        }

        public static void Sql(string sql, params IGDbType[] values)
        {
            new GDatabase().SQL.Execute(sql, values);
        }

        /// <summary>An active storage server with one disk whose path is a new empty folder.</summary>
        public static string Storage()
        {
            string path = Directory.CreateTempSubdirectory("par-storage").FullName;
            Sql("INSERT INTO vas.wflsser VALUES ('srv1', 100)");
            Sql("INSERT INTO vas.wflsdis VALUES ('srv1', 'disk1')");
            Sql("INSERT INTO vas.wflspth VALUES ('srv1', 'disk1', ?)", new GString(path));
            return path;
        }

        /// <summary>A stored version of a document's file: its wflsulo and wflhixb rows and the file.</summary>
        public static void Store(string storage, string ixb, int verze, string ixsUlo, byte[] content, string datZmena = "LOCALTIMESTAMP")
        {
            Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES (?, 100)", new GString(ixsUlo));
            Sql($"INSERT INTO vas.wflhixb (ixb, ixp, verze, ixs_ulo, dat_zmena) VALUES (?, '1', ?, ?, {datZmena})", new GString(ixb), new GInt32(verze), new GString(ixsUlo));
            File.WriteAllBytes(Path.Combine(storage, ixsUlo + ".bin"), content);
        }

        /// <summary>Content signed as CMS SignedData by a new self-signed certificate.</summary>
        public static byte[] Sign(byte[] content)
        {
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 certificate = new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            {
                SignedCms signedCms = new SignedCms(new ContentInfo(content));
                signedCms.ComputeSignature(new CmsSigner(certificate));
                return signedCms.Encode();
            }
        }

        /// <summary>Runs the task as the host does and returns its reports, code with text.</summary>
        public static List<KeyValuePair<int, string>> RunTask(string inputJson)
        {
            List<KeyValuePair<int, string>> reports = new List<KeyValuePair<int, string>>();
            GStorageCheckAsyncTask task = new GStorageCheckAsyncTask();
            task.ProgressReported += (code, text) => { lock (reports) { reports.Add(new KeyValuePair<int, string>(code, text)); } };
            Assert.True(task.Start(JsonConvert.DeserializeObject<GStorageCheckAsyncInputDto>(inputJson)).Result);
            return reports;
        }

        /// <summary>Runs a check through the task; its items as "id result", sorted.</summary>
        public static List<string> Check(string checkType, string checkResult = "All", int threads = 2, string date = "{}")
        {
            return Items(RunTask($"{{\"Action\":\"Check\",\"CheckType\":\"{checkType}\",\"CheckResult\":[\"{checkResult}\"],\"NumThreadCountValue\":{threads},\"Date\":{date}}}"));
        }

        /// <summary>The items of the task's closing report (code 99), as "id result", sorted.</summary>
        public static List<string> Items(List<KeyValuePair<int, string>> reports)
        {
            return JsonConvert.DeserializeObject<List<GStorageCheckResultItem>>(reports.Single(report => report.Key == 99).Value)
                .Select(item => $"{item.SourceId.BaseValueTrimmed} {item.Result}").OrderBy(item => item).ToList();
        }
    }
}
