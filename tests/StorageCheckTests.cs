/*
 * Tests the storage check, both through GStorageCheck directly and through TestDb helpers. The
 * helpers run the check as a task from JSON input and give results as "id Result" strings. Data
 * comes from rows of vas.wflsulo and related tables, and from files written into the storage
 * directory. Several tests resume a run from a working directory that holds two kinds of file. A
 * data file lists the ids to check, and a "_checked" file records the "id|Result" lines already
 * done. A ProgressInfoDelegate that returns true stops a run partway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvovio.General;
using Telvovio.Par.Interface;
using Xunit;

namespace Telvovio.Par.Server.Tests
{
    public class StorageCheckTests
    {
        private readonly string m_Storage;

        /// <summary>
        /// This runs before every test, as xUnit builds a new instance for each.
        /// </summary>
        public StorageCheckTests()
        {
            TestDb.Reset();
            m_Storage = TestDb.Storage();
        }

        [Fact]
        public void EstimateOfDBIntegrityWithoutDatesCountsEveryRow()
        {
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) SELECT g::text, 100 FROM generate_series(1, 2000) g");

            // 2000 rows at a fixed 3 ms each on one thread: 2000 * 0.003 / 0.8 = 7.5 s.
            TimeSpan estimate = new GStorageCheck().GetEstimatedTimeSec(new GStorageCheckConfig { Type = GStorageCheckType.DBIntegrity, MaxProcessingThreadCount = 1 });
            // The estimate is compared to three decimal places.
            Assert.Equal(7.5, estimate.TotalSeconds, 3);

            // Through the task with two threads, the EstimatedTime action is expected to report
            // exactly once, with code 2.
            var reports = TestDb.RunTask("{\"Action\":\"EstimatedTime\",\"CheckType\":\"DBIntegrity\",\"CheckResult\":[\"All\"],\"NumThreadCountValue\":2,\"Date\":{}}");
            Assert.Equal(2, reports.Single().Key);
        }

        [Fact]
        public void DBIntegrityReportsBrokenKeysAttachmentsAndUnlinkedSignatures()
        {
            TestDb.Sql("INSERT INTO vas.wflsixb (ixb) VALUES ('B1')");
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES ('U1', 100)");
            // The P7S row of B9 has neither a wflsixb row nor a linking wflvixb row, which
            // accounts for both of B9's expected items.
            TestDb.Sql("INSERT INTO vas.wflhixb (ixb, ixp, verze, ixs_ulo, typ_soub) VALUES ('B1', 'P1', 1, 'U1', 'pdf'), ('B9', 'P1', 1, 'U1', 'P7S')");
            // B1/P2 has no wflspri row, and B1/P1 carries aktivita 100 here against 500 in
            // wflspri.
            TestDb.Sql("INSERT INTO vas.wflsepx (ixb, ixp, aktivita, typ_elp) VALUES ('B1', 'P1', 100, 20), ('B1', 'P2', 100, 20)");
            TestDb.Sql("INSERT INTO vas.wflspri (ixb, ixp, aktivita, s_ele) VALUES ('B1', 'P1', 500, 1)");

            var items = TestDb.Check("DBIntegrity", "Error");

            // B9 has no wflsixb row; B1/P2 has no wflspri row; B1/P1 differs in aktivita (both
            // Err_Common, from wflsepx); the P7S of B9 is linked by no wflvixb row.
            Assert.Equal(new[] { "B1 Err_Common", "B1 Err_Common", "B9 Err_Common", "B9 File_NotAllowed" }, items);

            // Narrowed to one stored file, the ixs_ulo keys are compared too: U2 has no wflsulo row.
            TestDb.Sql("INSERT INTO vas.wflhixb (ixb, ixp, verze, ixs_ulo) VALUES ('B1', 'P1', 2, 'U2')");
            // Narrowing by IxsUlo also compares ixs_ulo keys, and only errors are asked for. The
            // next line keeps just the wflsulo and wflhixb items, so any other results cannot
            // disturb the expectation.
            var narrowed = new GStorageCheck().CheckStorage(new GStorageCheckConfig { Type = GStorageCheckType.DBIntegrity, IxsUlo = new GString("U2"), ReturnResultTypes = GResult.Error }).Items;
            // SourceId is trimmed, so padding of char columns cannot enter the comparison.
            Assert.Equal(new[] { "U2 wflhixb wflsulo" }, narrowed.Where(item => item.SearchedTableName == "wflsulo" || item.SearchedTableName == "wflhixb")
                .Select(item => $"{item.SourceId.BaseValueTrimmed} {item.SourceTableName} {item.SearchedTableName}"));
        }

        [Fact]
        public void RegisteredFilesConfirmsStoredFilesOnEveryThreadCount()
        {
            // A4 has aktivita 300 and is expected to be skipped entirely, leaving the rows with
            // 100 and 500. A1 has content and counts as Ok. A2 has no file, and A3's file is
            // empty, so both are errors.
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES ('A1', 100), ('A2', 100), ('A3', 500), ('A4', 300)");
            File.WriteAllText(Path.Combine(m_Storage, "A1.pdf"), "data");
            File.WriteAllText(Path.Combine(m_Storage, "A3.pdf"), "");
            File.WriteAllText(Path.Combine(m_Storage, "A4.pdf"), "data");

            var expected = new[] { "A1 Ok", "A2 Err_Common", "A3 Err_Common" };
            // The same list on one and on three threads shows that the result set does not depend
            // on the thread count.
            Assert.Equal(expected, TestDb.Check("RegisteredFiles", threads: 1));
            Assert.Equal(expected, TestDb.Check("RegisteredFiles", threads: 3));
        }

        [Fact]
        public void ResultKindFilterKeepsOnlyTheAskedKinds()
        {
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES ('A1', 100), ('A2', 100)");
            File.WriteAllText(Path.Combine(m_Storage, "A1.pdf"), "data");

            // Asking for Error keeps only the missing file A2, and asking for Ok keeps only A1.
            Assert.Equal(new[] { "A2 Err_Common" }, TestDb.Check("RegisteredFiles", "Error"));
            Assert.Equal(new[] { "A1 Ok" }, TestDb.Check("RegisteredFiles", "Ok"));
        }

        [Fact]
        public void SpareFilesReportsFilesWithoutAnActiveRow()
        {
            // Files are searched in subdirectories too. X1's row has aktivita 300 and ZZ has no
            // row at all, so both files are not allowed, while A1 is Ok.
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES ('A1', 100), ('X1', 300)");
            Directory.CreateDirectory(Path.Combine(m_Storage, "sub"));
            File.WriteAllText(Path.Combine(m_Storage, "A1.pdf"), "data");
            File.WriteAllText(Path.Combine(m_Storage, "sub", "X1.pdf"), "data");
            File.WriteAllText(Path.Combine(m_Storage, "ZZ.pdf"), "data");

            Assert.Equal(new[] { "A1 Ok", "X1 File_NotAllowed", "ZZ File_NotAllowed" }, TestDb.Check("SpareFiles"));
        }

        [Fact]
        public void DeletedFilesReportsFilesStillOnDiskWithinTheDates()
        {
            // The deleted rows (aktivita 900) differ in deletion date and reason. D3 also gets a
            // vas.spitdel row, and A1 is active with no deletion.
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita, dat_del, typ_duv_del) VALUES ('D1', 900, '2026-02-01', 1), ('D2', 900, '2026-02-01', 2), " +
                "('D3', 900, '2026-02-01', 1), ('D4', 900, '2026-05-01', 1), ('A1', 100, NULL, 0)");
            TestDb.Sql("INSERT INTO vas.spitdel VALUES ('D3', 0)");
            foreach (string ixsUlo in new[] { "D1", "D3", "D4", "A1" })
            {
                File.WriteAllText(Path.Combine(m_Storage, ixsUlo + ".pdf"), "data");
            }

            // D1 and D4 are deleted but still on disk, so they are not allowed. D2 is gone, so it
            // is Ok. D3, with its spitdel row, and the active A1 are expected to be left out.
            Assert.Equal(new[] { "D1 File_NotAllowed", "D2 Ok", "D4 File_NotAllowed" }, TestDb.Check("DeletedFiles"));
            // The range covers only D4's later deletion date, so D1 drops out.
            Assert.Equal(new[] { "D4 File_NotAllowed" }, TestDb.Check("DeletedFiles", date: "{\"start\":\"2026-04-01\",\"end\":\"2026-06-01\"}"));
        }

        [Fact]
        public async Task CancelledCheckEndsWithTheItemsCheckedSoFar()
        {
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) SELECT g::text, 100 FROM generate_series(1, 300) g");
            GStorageCheckAsyncTask task = new GStorageCheckAsyncTask();
            string items = null;
            // Code 1 is a progress report, and cancelling on the first one stops the run early.
            // Any other code carries the checked items as JSON.
            task.ProgressReported += (code, text) =>
            {
                if (code == 1)
                {
                    task.Cancel();
                }
                else
                {
                    items = text;
                }
            };

            var input = new GStorageCheckAsyncInputDto { Action = GStorageCheckAction.Check, CheckType = GStorageCheckType.RegisteredFiles, CheckResult = new[] { GResult.All }, NumThreadCountValue = 1 };
            // Start is expected to return true even when cancelled, and the items checked by then
            // still arrive.
            Assert.True(await task.Start(input));

            // At least one of the 300 rows, but not all of them, must have been checked before the
            // cancel took effect.
            Assert.InRange(JsonConvert.DeserializeObject<List<GStorageCheckResultItem>>(items).Count, 1, 299);
        }

        [Fact]
        public void ResumeChecksOnlyTheLinesNotRecordedAsChecked()
        {
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES ('A1', 100), ('A2', 100), ('A3', 100), ('A4', 100)");
            File.WriteAllText(Path.Combine(m_Storage, "A3.pdf"), "data");
            string workingDirectory = Directory.CreateTempSubdirectory("par-resume").FullName;
            File.WriteAllLines(Path.Combine(workingDirectory, "StorageCheck_RegisteredFiles_2601011200_1.txt"), new[] { "A1", "A2", "A3", "A4" });
            // A1 and A2 are recorded as done, so the resume must check only A3, which has a file
            // and is Ok, and A4, which has none.
            File.WriteAllLines(Path.Combine(workingDirectory, "StorageCheck_RegisteredFiles_2601011200_1_checked.txt"), new[] { "A1|Err_Common", "A2|Err_Common" });

            var config = new GStorageCheckConfig { Type = GStorageCheckType.RegisteredFiles, WorkingDirectory = workingDirectory, MaxProcessingThreadCount = 1, ReturnResultTypes = GResult.All };
            var items = new GStorageCheck().ContinueInPreviousCheck(config).Items.Select(item => $"{item.SourceId} {item.Result}");

            Assert.Equal(new[] { "A3 Ok", "A4 Err_Common" }, items.OrderBy(item => item));

            // A resume stopped after 60 of its 90 lines, resumed once more: the other 30 are checked.
            config.WorkingDirectory = Directory.CreateTempSubdirectory("par-resume").FullName;
            File.WriteAllLines(Path.Combine(config.WorkingDirectory, "StorageCheck_RegisteredFiles_2601011200_1.txt"), Enumerable.Range(1, 100).Select(i => $"R{i}"));
            File.WriteAllLines(Path.Combine(config.WorkingDirectory, "StorageCheck_RegisteredFiles_2601011200_1_checked.txt"), Enumerable.Range(1, 10).Select(i => $"R{i}|Err_Common"));
            int calls = 0;
            // The delegate returns false for calls 1 to 60 and true on call 61. Of the 90
            // unrecorded lines (100 − 10), 60 are checked and recorded before the stop.
            config.ProgressInfoDelegate = (progress, info) => ++calls > 60;
            new GStorageCheck().ContinueInPreviousCheck(config);
            config.ProgressInfoDelegate = null;
            // 90 − 60 = 30 lines are left for the second resume.
            Assert.Equal(30, new GStorageCheck().ContinueInPreviousCheck(config).Items.Count());

            // Two runs of the 104 rows in one minute, the second stopped after 60 lines: the other 44 are resumed.
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) SELECT 'R' || g, 100 FROM generate_series(1, 100) g");
            config.WorkingDirectory = Directory.CreateTempSubdirectory("par-resume").FullName;
            // The table now has 104 rows: A1 to A4 plus R1 to R100. This first run in a fresh
            // directory completes, so none of its lines are left to resume.
            new GStorageCheck().CheckStorage(config);
            calls = 0;
            config.ProgressInfoDelegate = (progress, info) => ++calls > 60;
            new GStorageCheck().CheckStorage(config);
            config.ProgressInfoDelegate = null;
            // Only the second run was stopped, after 60 lines, so 104 − 60 = 44 lines are resumed.
            Assert.Equal(44, new GStorageCheck().ContinueInPreviousCheck(config).Items.Count());
        }

        [Fact]
        public void ResumeChecksTheDataFilesOfEveryRunOnAnyThreadCount()
        {
            File.WriteAllText(Path.Combine(m_Storage, "A3.pdf"), "data");
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) VALUES ('A3', 100)");
            foreach (int threads in new[] { 1, 3 })
            {
                string workingDirectory = Directory.CreateTempSubdirectory("par-resume").FullName;
                // Two data files with different stamps and no _checked file. Both runs must be
                // resumed, on one thread and on three.
                File.WriteAllLines(Path.Combine(workingDirectory, "StorageCheck_RegisteredFiles_2601011200_1.txt"), new[] { "A3" });
                File.WriteAllLines(Path.Combine(workingDirectory, "StorageCheck_RegisteredFiles_2601021200_1.txt"), new[] { "A4" });

                var config = new GStorageCheckConfig { Type = GStorageCheckType.RegisteredFiles, WorkingDirectory = workingDirectory, MaxProcessingThreadCount = threads, ReturnResultTypes = GResult.All };
                var items = new GStorageCheck().ContinueInPreviousCheck(config).Items.Select(item => $"{item.SourceId} {item.Result}");
                // A4 has neither a wflsulo row nor a file, so it is an error, and A3 is Ok.
                Assert.Equal(new[] { "A3 Ok", "A4 Err_Common" }, items.OrderBy(item => item));
            }
        }

        [Fact]
        public void RegisteredFilesFetchesEveryRowOfALargeCheckToTheDataFileItReads()
        {
            // 800000 ids of 12 characters a line make a data file of over ten megabytes.
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) SELECT g::text, 100 FROM generate_series(1, 800000) g");
            string workingDirectory = Directory.CreateTempSubdirectory("par-large").FullName;

            // Cancelled at its first line, once the rows are in the data file.
            var config = new GStorageCheckConfig { Type = GStorageCheckType.RegisteredFiles, WorkingDirectory = workingDirectory, MaxProcessingThreadCount = 1, ReturnResultTypes = GResult.All, ProgressInfoDelegate = (progress, info) => true };
            new GStorageCheck().CheckStorage(config);

            // Even though the run stopped at its first line, the data file must already hold all
            // 800000 ids. Single also requires that it is the only file in the working directory.
            Assert.Equal(800000, File.ReadLines(Directory.GetFiles(workingDirectory).Single()).Count());
            // The directory is deleted so the large data file does not stay on disk.
            Directory.Delete(workingDirectory, true);
        }
    }
}
