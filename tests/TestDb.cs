using System.Collections.Generic;
using System.IO;
using System.Linq;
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
