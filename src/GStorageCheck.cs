using Telvovio.DocConv.Common;
using Telvovio.Ele.Interface;
using Telvovio.Ele.Server;
using Telvovio.Gin.Server;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Par.Interface;
using Telvovio.Support.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Třída pro kontrolu konzistence dat a existence souborů v úložišti</para>
    /// <para lang="en">Class for checking of storage data consistence</para>
    /// </summary>
    public class GStorageCheck : GAppLogic, IGStorageCheck
    {
        private static readonly ReaderWriterLockSlim ReadWriteLock = new ReaderWriterLockSlim();

        /// <summary>
        /// <para lang="cs">Progress bar typ</para>
        /// <para lang="en">Type of progress</para>
        /// </summary>
        public int ProgressType = 0;

        /// <summary>
        /// <para lang="cs">Spuštění kontroly</para>
        /// <para lang="en">Start check</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        public GStorageCheckResult CheckStorage(GStorageCheckConfig config)
        {
            switch (config.Type)
            {
                case GStorageCheckType.DBIntegrity:
                    return CheckTableValuesIntegrity(config);
                case GStorageCheckType.RegisteredFiles:
                    return CheckRegisteredFilesExistence(config);
                case GStorageCheckType.SpareFiles:
                    return CheckSpareFilesExistence(config);
                case GStorageCheckType.DeletedFiles:
                    return CheckDeletedFilesExistence(config);
                default:
                    throw new GException(29500007, 29550006);
            }

        }

        /// <summary>
        /// <para lang="cs">Speciální kontrola nedokončená předešlou spuštěnou kontrolou</para>
        /// <para lang="en">Special check unfinished by previous started check</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        public GStorageCheckResult ContinueInPreviousCheck(GStorageCheckConfig config)
        {
            try
            {
                /* Na výchozí cestě hledám všechny textové soubory
                 *  - pro každý soubor zkontroluji, zda je v něm každý řádek odkontrolován tzn. přítomen v souboru "xxx_checked.txt"
                 *  - pokud není odkontrolován lze jej ještě zkontrolovat
                 *  
                 * */

                string[] txtFiles = Directory.GetFiles(config.WorkingDirectory, GStorageCheckCommon.GetFileWithDataNameWithoutExt(config) + "*.txt");
                Dictionary<string, int> FileLines = new Dictionary<string, int>();
                if (txtFiles != null)
                {
                    foreach (string FilePath in txtFiles)
                    {
                        // Skips the *_checked.txt progress files, which match the same search
                        // pattern as the data files.
                        if (!FilePath.Contains("checked"))
                        {
                            string FileName = Path.GetFileNameWithoutExtension(FilePath);
                            string FilePathChecked = Path.Combine(config.WorkingDirectory, $"{FileName}_checked.txt");

                            // ProcessFile appends one line to the checked file for each line it
                            // finishes, in file order, so the number of lines there equals the
                            // number of leading lines of the data file that are already done.
                            int LineOfCheckedFileCounter = 0;
                            if (File.Exists(FilePathChecked))
                            {
                                using (StreamReader sr = System.IO.File.OpenText(FilePathChecked))
                                {
                                    while (sr.ReadLine() != null)
                                    {
                                        LineOfCheckedFileCounter++;
                                    }
                                }
                            }

                            int LineOfFileCounter = 1;
                            string TempFilePath = GTempFiles.CreateRegisteredTempFile(GTempFiles.GetTempDirectory(), "txt");

                            int lintoken = 0;
                            using (StreamReader sr = System.IO.File.OpenText(FilePath))
                            {
                                List<string> LinesToWrite = new List<string>();
                                string line;
                                while ((line = sr.ReadLine()) != null)
                                {
                                    // Lines are counted from 1, so this keeps exactly the lines
                                    // after the first LineOfCheckedFileCounter lines. For example,
                                    // 120 checked lines in a 500-line file keep lines 121 to 500,
                                    // which is 380 lines.
                                    if (LineOfFileCounter > LineOfCheckedFileCounter)
                                    {
                                        LinesToWrite.Add(line);
                                        lintoken++;
                                    }

                                    // Flushes every 5000 kept lines so a large data file is not
                                    // held in memory all at once.
                                    if (LinesToWrite.Count == 5000)
                                    {
                                        File.AppendAllLines(TempFilePath, LinesToWrite);
                                        LinesToWrite.Clear();
                                    }
                                    LineOfFileCounter++;
                                }
                                // Writes the remainder. For a data file with no unchecked lines
                                // this still creates the temp file, so the Move below has a
                                // source.
                                File.AppendAllLines(TempFilePath, LinesToWrite);
                            }

                            //Všechny řádky nezkontrolované ze souboru byli zapsány tedy původní již můžeme dále nepotřebný smazat
                            File.Delete(FilePath);
                            File.Move(TempFilePath, FilePath);
                            // The data file now holds only the unchecked lines, so its checked
                            // lines are counted again from zero.
                            File.Delete(FilePathChecked);
                            FileLines.Add(FilePath, lintoken);
                        }

                    }
                }

                // Resumed files go through the same worker processing as a fresh run. lintoken is
                // the number of lines each worker still has to check, which is used for progress.
                return ProcessFiles(FileLines, config);
            }
            catch (Exception ex)
            {
                // Any I/O or processing failure while resuming is wrapped in a single GException.
                throw new GException(29500017, 29550026, ex);
            }
        }

        /// <summary>
        /// <para lang="cs">Do zadaného where přidej podmínku na datum</para>
        /// <para lang="en">Add date condition to specified where</para>
        /// </summary>
        /// <param name="where"><para lang="cs">Where</para><para lang="en">Where</para></param>
        private void AddWhereOnDate(GWhereBuilder where, GStorageCheckConfig config, string tableName, string columnName)
        {
            if (config.From.HasValue)
            {
                where.Add($"{tableName}.{columnName} >= ?", new IGDbType[] { new GDateTime(config.From) });
            }

            if (config.To.HasValue)
            {
                where.Add($"{tableName}.{columnName} <= ?", new IGDbType[] { new GDateTime(config.To) });
            }
        }

        /// <summary>
        /// <para lang="cs">Odhad času běhu kontroly v sekundách</para>
        /// <para lang="en">Estimated check lenght in seconds</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Čas v sekundách, který bude trvat kontrola</para><para lang="en">Time in seconds needed to check</para></returns>
        public TimeSpan GetEstimatedTimeSec(GStorageCheckConfig config)
        {
            string select = GetSelectForCheck(config, true, out GWhereBuilder where, out string OrderByClause);
            // The per-check time is divided by the thread count times 0.8, a discount for
            // imperfect parallel speedup. For example, 1000 rows at 200 ms each on 4 threads take
            // 1000 * 0.2 / 3.2 = 62.5 seconds.
            return TimeSpan.FromSeconds(Database.SQL.SelectCount(select + where.Where) * (this.GetEstimatedSingleCheckTimeMs(config) / 1000) / (config.MaxProcessingThreadCount * 0.8));
        }

        /// <summary>
        /// <para lang="cs">Odhad času jedné kontroly v milisekundách</para>
        /// <para lang="en">Estimated time of a single check in milliseconds</para>
        /// </summary>
        private double GetEstimatedSingleCheckTimeMs(GStorageCheckConfig config)
        {
            switch (config.Type)
            {
                case GStorageCheckType.DeletedFiles:
                    // The time is measured on one real check of a sample record. Errors are
                    // swallowed, so a failing sample still yields a duration.
                    DateTime timeOld = DateTime.Now;

                    try
                    {
                        // The sample is the highest ixs_ulo with the given aktivita value, picked
                        // in a transaction of its own.
                        GString fakeIxsUlo = GetRandomIxsUlo(new GInt16(900), true);
                        CheckDeletedFileExistence(this.Database, fakeIxsUlo);
                    }
                    catch { }

                    DateTime timeNew = DateTime.Now;
                    return timeNew.Subtract(timeOld).TotalMilliseconds;
                case GStorageCheckType.RegisteredFiles:
                    DateTime timeOld1 = DateTime.Now;

                    try
                    {
                        GString ixsUlo = GetRandomIxsUlo(new GInt16(100), true);
                        CheckRegisteredFileExistence(this.Database, ixsUlo);
                    }
                    catch (Exception ex)
                    {
                        // If the sample check throws, a fixed 500 ms is used in place of a
                        // measured value.
                        return 500;
                    }

                    DateTime timeNew1 = DateTime.Now;
                    return timeNew1.Subtract(timeOld1).TotalMilliseconds;
                case GStorageCheckType.SpareFiles:
                    DateTime time = DateTime.Now;

                    try
                    {
                        // Only the lookup query is timed here, not a directory scan, and the
                        // measured time is scaled by 1.5 below.
                        GetRandomIxsUlo(GInt16.Null, true);

                    }
                    catch (Exception ex)
                    {
                        // If the lookup fails, a fixed 10 ms is used.
                        return 10;
                    }

                    DateTime time2 = DateTime.Now;
                    //Pro kontrolu souboru je nutno pracovat s adresářovou strukturu přes disk server tedy je tu větší míra nejistoty
                    return time2.Subtract(time).TotalMilliseconds * 1.5;
                case GStorageCheckType.DBIntegrity:
                    // The integrity check is given a fixed 3 ms per record, with no measurement.
                    return 3;
                default:
                    break;
            }

            return 0;
        }

        /// <summary>
        /// <para lang="cs">Získání náhodného ixs_ulo dokumentu</para>
        /// <para lang="en">Get random ixs_ulo of document</para>
        /// </summary>
        private GString GetRandomIxsUlo(GInt16 activity, bool handleTransaction)
        {
            try
            {
                if (handleTransaction)
                {
                    ReinitServerContext();
                }
                string sql = "";
                // With no activity value, MAX(ixs_ulo) is taken over the whole table. The
                // parameter array is still passed, which the unfiltered query does not use.
                if (activity == null || activity.IsNull)
                {
                    sql = $"SELECT MAX(ixs_ulo) FROM vas.wflsulo";
                }
                else
                {
                    sql = $"SELECT MAX(ixs_ulo) FROM vas.wflsulo WHERE aktivita = ?";
                }


                // 12 matches the length of the ixs_ulo columns that GetTablesWithColumn selects.
                GString result = new GString(12);
                Database.SQL.SelectImmediate(sql, new IGDbType[] { activity }, new IGDbType[] { result });

                return result;
            }
            catch (Exception ex)
            {
                // Rolls back before rethrowing, so a failed lookup leaves no open transaction.
                // Disconnecting happens only when this method opened the context.
                Rollback();
                throw;
            }
            finally
            {
                if (handleTransaction)
                {
                    CondDbDisconnect();
                }
            }
        }

        /// <summary>
        /// <para lang="cs">Kontrola smazaných souborů</para>
        /// <para lang="en">Deleted files existence</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        private GStorageCheckResult CheckDeletedFilesExistence(GStorageCheckConfig config)
        {
            try
            {
                /* vybere všechny smazané soubory z wflsulo, jejichž typ důvodu smazání != 0 a které nebyly z vas smazány,
                 * a pro každý ixs_ulo zkontroluje jeho existenci
                 * */

                this.ReinitServerContext();
                // The same builder is called twice, once for the row select and once for the
                // count. The second call replaces where with an equal builder, so both use the
                // same conditions.
                string selectOnIds = this.GetSelectForCheck(config, false, out GWhereBuilder where, out string orderBy);
                // The count is only a guide for splitting rows across files. Rows added or removed
                // between the count and the fetch change how many land in the last file.
                int expectedRecordCount = Database.SQL.SelectCount(this.GetSelectForCheck(config, true, out where, out orderBy) + where.Where);

                var files = this.FetchSelectResultsToFiles(config, expectedRecordCount, selectOnIds, where);

                return this.ProcessFiles(files, config);
            }
            catch (Exception ex)
            {
                throw new GException(29500008, 29550009, ex);
            }
            finally
            {
                CondDbDisconnect();
            }
        }

        /// <summary>
        /// <para lang="cs">Získání selectu pro kontrolu</para>
        /// <para lang="en">Get check select</para>
        /// </summary>
        /// <param name="doCount"><para lang="cs">Vrátí i sql s count() místo *</para><para lang="en">Returns sql with count()</para></param>
        private string GetSelectForCheck(GStorageCheckConfig config, bool doCount, out GWhereBuilder where, out string orderBy)
        {
            where = null;
            string select = "";
            orderBy = "";
            switch (config.Type)
            {
                case GStorageCheckType.DBIntegrity:
                    // Each select ends in WHERE, so the where builder must add at least one
                    // condition; this one keeps every counted row.
                    select = $"SELECT {(doCount ? "COUNT(ixs_ulo)" : "ixs_ulo")} FROM vas.wflsulo WHERE ";
                    where = new GWhereBuilder();
                    where.Add("ixs_ulo IS NOT NULL");
                    AddWhereOnDate(where, config, "wflsulo", "dat_zmena");
                    break;
                case GStorageCheckType.DeletedFiles:
                    select = $"SELECT {(doCount ? "COUNT(ixs_ulo)" : "ixs_ulo")} FROM vas.wflsulo WHERE ";
                    where = new GWhereBuilder();
                    where.Add($"typ_duv_del != 0 ");
                    where.Add($"NOT EXISTS (SELECT 1 FROM vas.spitdel spitdel WHERE spitdel.ixs_ulo = wflsulo.ixs_ulo AND spitdel.priz_del_ulo IN (0, 1))");
                    AddWhereOnDate(where, config, "wflsulo", "dat_del");
                    // The ORDER BY strings are returned but not appended to the select by the
                    // callers here.
                    orderBy = " ORDER BY dat_del";
                    break;
                case GStorageCheckType.RegisteredFiles:
                    select = $"SELECT {(doCount ? "COUNT(ixs_ulo)" : "ixs_ulo")} FROM vas.wflsulo WHERE ";
                    where = new GWhereBuilder();
                    where.Add("aktivita IN (100, 500)");
                    AddWhereOnDate(where, config, "wflsulo", "dat_zmena");
                    orderBy = " ORDER BY dat_zmena";
                    break;
                case GStorageCheckType.SpareFiles:
                    // SpareFiles also selects aktivita, and its count select has no date filter.
                    select = $"SELECT {(doCount ? "COUNT(ixs_ulo)" : "ixs_ulo, aktivita")} FROM vas.wflsulo WHERE ";
                    where = new GWhereBuilder();
                    where.Add("aktivita IN (100, 500)");
                    break;
                default:
                    break;
            }

            // A given IxsUlo narrows every check type to that single record.
            if (config.IxsUlo != null && !config.IxsUlo.IsNullOrEmpty)
            {
                where.Add(new GWhere("ixs_ulo", OperatorEnum.EqualOp, config.IxsUlo));
            }

            return select;
        }

        /// <summary>
        /// <para lang="cs">Kontroluje existenci souboru, na který ukazuje ixs_ulo dokumentu</para>
        /// <para lang="en">Register file and ixs_ulo of document</para>
        /// </summary>
        /// <param name="file"><para lang="cs">Cesta k textovému souboru s ixs_ulo (new line)</para><para lang="en">Path to txt file with ixs_ulo (new line)</para></param>
        private GThreadSafeList<GStorageCheckResultItem> ProcessFile(GDatabase db, string file, int lineCount, GStorageCheckConfig config)
        {
            GThreadSafeList<GStorageCheckResultItem> itemList = new GThreadSafeList<GStorageCheckResultItem>();
            string FileName = Path.GetFileNameWithoutExtension(file);

            // The progress file sits next to the data file with a _checked suffix before the same
            // extension, the name that ContinueInPreviousCheck builds.
            string FilePathChecked = Path.Combine(Path.GetDirectoryName(file), $"{FileName}_checked{Path.GetExtension(file)}");

            List<string> CheckedLines = new List<string>();

            using (StreamReader sr = new StreamReader(file))
            {
                int lineCounter = 0;
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    lineCounter++;

                    GStorageCheckResultItem result = null;
                    switch (config.Type)
                    {
                        case GStorageCheckType.RegisteredFiles:
                            CallDelegate(config, this.GetProgress(0, 100, lineCounter, lineCount), $"Kontrola existence souboru {line}", out bool cancelCheck);
                            if (cancelCheck)
                            {
                                // Cancelling returns at once without flushing CheckedLines, so up
                                // to 59 lines already checked are not recorded and are checked
                                // again when the run resumes.
                                return itemList;
                            }

                            // Lines are trimmed because values read from the database may carry
                            // padding.
                            result = this.CheckRegisteredFileExistence(db, line.Trim());

                            break;
                        case GStorageCheckType.DeletedFiles:
                            {
                                CallDelegate(config, this.GetProgress(0, 100, lineCounter, lineCount), $"Kontrola existence smazaného souboru {line}", out cancelCheck);
                                if (cancelCheck)
                                {
                                    return itemList;
                                }
                                result = this.CheckDeletedFileExistence(db, line.Trim());
                            }
                            break;
                        default:
                            break;
                    }

                    // Each processed line is recorded with its result. The number of these records
                    // is what lets a resumed run skip finished lines.
                    CheckedLines.Add(line + "|" + result.Result.ToString());

                    // Flushing every 60 lines limits how much progress is lost if the run is
                    // interrupted, without opening the file for every line.
                    if (lineCounter % 60 == 0)
                    {
                        File.AppendAllLines(FilePathChecked, CheckedLines);
                        CheckedLines.Clear();
                    }


                    // Only result types requested in ReturnResultTypes are kept, but every line is
                    // still written to the checked file so resume counting stays exact.
                    if (this.CanAddResult(result, config))
                    {
                        this.AddResult(result, itemList, config);
                    }
                }
                File.AppendAllLines(FilePathChecked, CheckedLines);
                CheckedLines.Clear();
            }
            return itemList;
        }

        /// <summary>
        /// <para lang="cs">Zjištění zda lze výsledek zapsat do seznamu nebo ne?</para>
        /// <para lang="en">Determining whether a result can be written to the list or not?</para>
        /// </summary>
        private bool CanAddResult(GStorageCheckResultItem result, GStorageCheckConfig config)
        {
            // HasFlag treats ReturnResultTypes as a flag set, so several result types can be
            // requested together.
            return result != null && config.ReturnResultTypes.HasFlag(result.Result);
        }

        /// <summary>
        /// <para lang="cs">Projít každý soubor řádek po řádku a kontrolovat</para>
        /// <para lang="en">Process each file line by line bz workers threads</para>
        /// </summary>
        private GStorageCheckResult ProcessFiles(Dictionary<string, int> files, GStorageCheckConfig config)
        {
            GStorageCheckResult l_Result = new GStorageCheckResult(config.Type);
            List<Task> taskList = new List<Task>();
            // One task is started per data file. A fresh run writes one file per configured
            // thread; a resume takes every data file it found.
            for (int i = 0; i < files.Count; i++)
            {
                KeyValuePair<string, int> l_File = files.ElementAt(i);

                Task task = GServerThread.StartTask(() =>
                    {
                        bool createdNewTransaction;
                        // Each task gets its own database instance, so parallel checks do not
                        // share one connection.
                        GDatabase db = ServerContext.GetNewDatabase(out createdNewTransaction);
                        // Items from all workers go into a single list, so the order of results
                        // across workers is not fixed.
                        l_Result.Items.AddRange(this.ProcessFile(db, l_File.Key, l_File.Value, config));
                        return true;
                    }
                );

                taskList.Add(task);
            }

            // Blocks until every worker has finished. A worker exception comes back from WaitAll
            // as an AggregateException.
            Task.WaitAll(taskList.ToArray());
            return l_Result;
        }

        /// <summary>
        /// <para lang="cs">Vyselektuje vyhledané hodnoty a udělá rozkopírování do textových souborů</para>
        /// <para lang="en">Getting of data and write them in to N files that workerThreads can work</para>
        /// </summary>
        /// <param name="expectedCount"><para lang="cs">Počet záznamů k vyhledání</para><para lang="en">Count of selected rows (not guaranteed)</para></param>
        private Dictionary<string, int> FetchSelectResultsToFiles(GStorageCheckConfig config, long expectedCount, string select, GWhereBuilder where)
        {
            Dictionary<string, int> FilesAndLinesCount = new Dictionary<string, int>();

            // All data files are created empty up front, one per worker thread, so each worker has
            // a file even if the select returns fewer rows than there are threads.
            for (int i = 1; i <= config.MaxProcessingThreadCount; i++)
            {
                // The minute-precision timestamp keeps runs started in different minutes from
                // overwriting each other's data files; the shared prefix is what
                // ContinueInPreviousCheck searches for.
                string FileName = Path.Combine(config.WorkingDirectory.IsNullOrEmpty() ? GTempFiles.GetTempDirectory() : config.WorkingDirectory, $"{GStorageCheckCommon.GetFileWithDataNameWithoutExt(config)}_{DateTime.Now.ToString("yyMMddHHmm")}_{i}.txt");
                FilesAndLinesCount.Add(FileName, 0);

                using (File.Create(FileName))
                {
                }
                // A run started in the same minute leaves a checked file of this name, whose lines
                // are not of the new data file.
                File.Delete(Path.ChangeExtension(FileName, null) + "_checked.txt");
            }

            // Rounds up and adds one spare row per file, so the rows always fit in
            // MaxProcessingThreadCount files. For example, 10 rows and 4 threads give (10+4)/4 = 3
            // rows per file, split as 3, 3, 3 and 1. With 0 rows the result is still 1.
            long rowsPerFile = (expectedCount + config.MaxProcessingThreadCount) / config.MaxProcessingThreadCount;

            int currentFilesRowCounter = 0;
            int filesIndex = 0;
            // The reader is always closed in the finally block, even if a write or a fetch throws.
            Database.SQL.SelectPrepare(select + where.Where);
            try
            {
                if (Database.SQL.SelectOpen())
                {
                    List<string> lines = new List<string>();
                    IDataRecord record;
                    while ((record = Database.SQL.SelectFetchRecord()) != null)
                    {
                        currentFilesRowCounter++;

                        KeyValuePair<string, int> file = FilesAndLinesCount.ElementAt(filesIndex);
                        FilesAndLinesCount[file.Key] = FilesAndLinesCount[file.Key] + 1;

                        // Only ixs_ulo is written, one value per line. ProcessFile reads this
                        // format back line by line.
                        GString ixsUlo = new GString(record["ixs_ulo"].ToString());
                        lines.Add(ixsUlo);

                        // When the current file reaches its share, its buffer is flushed and the
                        // next rows go to the next file. The counts in FilesAndLinesCount stay in
                        // step with the rows written because both are kept in the same loop.
                        if (currentFilesRowCounter == rowsPerFile)
                        {
                            string err;
                            // A write that still fails after the timeout is only logged. The row
                            // count for that file has already been raised, so the count can be
                            // higher than the number of lines actually on disk.
                            if (!this.WriteLinesToFileWithTimeout(FilesAndLinesCount, filesIndex, lines, out err, 5))
                            {
                                new GWflLog().Log(err);
                            }

                            filesIndex++;
                            lines.Clear();
                            currentFilesRowCounter = 0;
                        }
                        else if (currentFilesRowCounter % 5000 == 0)
                        {
                            string err;
                            if (!this.WriteLinesToFileWithTimeout(FilesAndLinesCount, filesIndex, lines, out err, 5))
                            {
                                new GWflLog().Log(err);
                            }
                            lines.Clear();
                        }
                    }

                    // Writes the remainder for the last file in use, which may hold fewer than
                    // rowsPerFile rows.
                    if (lines.Count > 0)
                    {
                        string err;
                        if (!this.WriteLinesToFileWithTimeout(FilesAndLinesCount, filesIndex, lines, out err, 5))
                        {
                            new GWflLog().Log(err);
                        }
                        lines.Clear();
                    }
                }
            }
            finally
            {
                Database.SQL.CloseReader();
            }

            return FilesAndLinesCount;
        }

        /// <summary>
        /// <para lang="cs">Zapsání nacteních hodnot do textového souboru</para>
        /// <para lang="en">Write gast names from query to files</para>
        /// </summary>
        private void WriteLinesToFile(Dictionary<string, int> files, int fileIndex, List<string> lines)
        {
            // Lines are joined into one text and written under the shared lock as a single
            // WriteLine, always to the data file itself, which is the one ProcessFile reads.
            LockedWritting(files.ElementAt(fileIndex).Key, string.Join(Environment.NewLine, lines), false);
        }

        /// <summary>
        /// <para lang="cs">Zapsání nacteních hodnot do textového souboru s explicitním timeoutem, metoda selže kvůli zámku souboru jinou aplikací</para>
        /// <para lang="en">Write gast names from query to files with explicit timeout, the method fails because of locking the file by another application</para>
        /// </summary>
        /// <param name="timeoutSec"><para lang="cs">Timeout v sekundáchě</para><para lang="en">Timeout in seconds</para></param>
        private bool WriteLinesToFileWithTimeout(Dictionary<string, int> files, int fileIndex, List<string> lines, out string err, int timeoutSec = 5)
        {
            err = "";
            KeyValuePair<string, int> file = files.ElementAt(fileIndex);
            try
            {
                DateTime writeLinesDateTime = DateTime.Now;
                bool writeLinesFailed = true;
                do
                {
                    try
                    {
                        this.WriteLinesToFile(files, fileIndex, lines);
                        writeLinesFailed = false;
                    }
                    catch (Exception ex)
                    {
                        TimeSpan ts = DateTime.Now.Subtract(writeLinesDateTime);
                        // Math.Abs keeps a clock change during the retry loop from giving a
                        // negative elapsed time that never reaches the timeout.
                        if (Math.Abs(ts.TotalSeconds) > timeoutSec)
                        {
                            GFileLockInfo lockInfo = new GFileLockInfo();
                            // After the timeout, the error names any processes that still hold the
                            // file, so the log shows what blocked the write.
                            List<string> lockerProcesses = lockInfo.GetProcessesLockingFile(file.Key);

                            if (lockerProcesses != null && lockerProcesses.Count > 0)
                            {
                                throw new Exception($"File locked by: {string.Join(", ", lockerProcesses)}");
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        else
                        {
                            // Waits 110 ms between attempts, so the default 5-second timeout gives
                            // about 45 tries.
                            Thread.Sleep(110);
                        }
                    }
                } while (writeLinesFailed);

            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }

            // Success also needs the file to exist after the write.
            return File.Exists(file.Key);
        }

        /// <summary>
        /// <para lang="cs">Kontrola registrovaných souborů, zda jsou na disku a v daném stavu</para>
        /// <para lang="en">Register files existence</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        private GStorageCheckResult CheckRegisteredFilesExistence(GStorageCheckConfig config)
        {
            try
            {
                this.ReinitServerContext();
                string selectOnIds = this.GetSelectForCheck(config, false, out GWhereBuilder where, out string orderBy);
                int expectedRecordCount = Database.SQL.SelectCount(this.GetSelectForCheck(config, true, out where, out orderBy) + where.Where);

                var files = this.FetchSelectResultsToFiles(config, expectedRecordCount, selectOnIds, where);

                return this.ProcessFiles(files, config);
            }
            catch (Exception ex)
            {
                throw new GException(29500016, 29550009, ex);
            }
            finally
            {
                CondDbDisconnect();
            }
        }

        /// <summary>
        /// <para lang="cs">Kontrola existence smazaného souboru</para>
        /// <para lang="en">Check deleted file existence</para>
        /// </summary>
        /// <param name="ixsUlo"><para lang="cs">Ixs_ulo</para><para lang="en">Ixs_ulo</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of checking</para></returns>
        private GStorageCheckResultItem CheckDeletedFileExistence(GDatabase db, GString ixsUlo)
        {
            try
            {
                // TestDownload with 100 reads a deleted record. If it opens without error, the
                // deleted file can still be read, and that is reported as File_NotAllowed.
                using (Stream fileReader = new GEle().TestDownload(db, ixsUlo, 100, false))
                {
                    return new GStorageCheckResultItem()
                    {
                        Description = GResources.GetResourceText(29550015, ixsUlo),
                        Result = GResult.File_NotAllowed,
                        SourceColumnName = "ixs_ulo",
                        SourceId = ixsUlo,
                        SourceTableName = "wflsulo"
                    };
                }
            }
            catch (Exception ex)
            {
                new GWflLog().Log(ex);
                return new GStorageCheckResultItem()
                {
                    Description = GResources.GetResourceText(29550016, ixsUlo, ex.Message),
                    Result = GResult.Confirm,
                    SourceColumnName = "ixs_ulo",
                    SourceId = ixsUlo,
                    SourceTableName = "wflsulo"
                };
            }
        }

        /// <summary>
        /// <para lang="cs">Kontrola existence registrovaného souboru, pokud není vypisuje chybovou hlášku</para>
        /// <para lang="en">Check register file existence, if not write error list</para>
        /// </summary>
        /// <param name="ixsUlo"><para lang="cs">Ixs_ulo</para><para lang="en">Ixs_ulo</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of checking</para></returns>
        private GStorageCheckResultItem CheckRegisteredFileExistence(GDatabase db, GString ixsUlo)
        {
            try
            {
                GEle ele = new GEle();
                using (Stream fileReader = ele.TestDownload(db, ixsUlo, 100, true))
                {
                    // A file that opens but has zero length counts as an error, the same as a
                    // missing file.
                    if (fileReader.Length == 0)
                    {
                        return new GStorageCheckResultItem()
                        {
                            Description = GResources.GetResourceText(29550025, ixsUlo),
                            Result = GResult.Err_Common,
                            SourceColumnName = "ixs_ulo",
                            SourceId = ixsUlo,
                            SourceTableName = "wflsulo"
                        };
                    }

                    return new GStorageCheckResultItem()
                    {
                        Description = GResources.GetResourceText(29550011, ixsUlo),
                        Result = GResult.Confirm,
                        SourceColumnName = "ixs_ulo",
                        SourceId = ixsUlo,
                        SourceTableName = "wflsulo"
                    };
                }
            }
            catch (Exception ex)
            {
                new GWflLog().Log(ex);
                return new GStorageCheckResultItem()
                {
                    Description = GResources.GetResourceText(29550012, ixsUlo, ex.Message.Replace('\n', '.')),
                    Result = GResult.Err_Common,
                    SourceColumnName = "ixs_ulo",
                    SourceId = ixsUlo,
                    SourceTableName = "wflsulo"
                };
            }
        }


        /// <summary>
        /// <para lang="cs">Kontrola přebylých souborů</para>
        /// <para lang="en">Spare files check</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        private GStorageCheckResult CheckSpareFilesExistence(GStorageCheckConfig config)
        {
            try
            {
                /*vybere  aktivních diskových serverů - potom = SERVER_NAME z WFLSSER
                 * vybere  všechny disky daného serveru z wflsdis = WFLSDISK
                 * pro každý adresář z WFLSDISK načte všechny soubory v něm obsažené + adresáře rekursivně
                 * a pak hledá jejich ixs_ulo v databázi a zda je v ní obsaženo
                 * */
                GStorageCheckResult checkResult = new GStorageCheckResult(config.Type);
                this.ReinitServerContext();
                GEleAdmGorDatasetDataSet admData = new GEleAdm().GetAdmDataset();
                foreach (GEleAdmGorDatasetDataSet.WFLSSERRow server in admData.WFLSSER)
                {
                    // Only servers whose AKTIVITA is 100 are scanned.
                    if (server.AKTIVITA == 100)
                    {
                        foreach (GEleAdmGorDatasetDataSet.WFLSDISRow disk in GAdmSupport.GetDiscOfServer(server, admData))
                        {
                            System.Data.DataTable wflspth = new GEleAdm().GetPthInfo(server.SERVER_NAME, disk.DISK_NAME);
                            foreach (DataRow pthRow in wflspth.Rows)
                            {
                                string startPath = (string)pthRow["PathName".Trim()];

                                try
                                {
                                    GEle ele = new GEle();
                                    var allFiles = ele.GetDirectoryInfo(this.Database, this.ServerContext, server, disk, true, startPath);

                                    foreach (Telvovio.Support.Dms.GDmsFileInfo fileInfo in allFiles.Files)
                                    {
                                        // The file name without its extension is taken as the
                                        // ixs_ulo to look up.
                                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileInfo.Name);

                                        GInt16 activity = new GInt16();
                                        Database.SQL.SelectImmediate("SELECT aktivita FROM vas.wflsulo WHERE ixs_ulo = ?", new IGDbType[] { new GString(fileNameWithoutExt) }, new IGDbType[] { activity });

                                        //smazány
                                        if (activity == null || activity.IsNull)
                                        {
                                            GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                                            {
                                                Description = GResources.GetResourceText(29550014, fileInfo.Path),
                                                Result = GResult.File_NotAllowed,
                                                SourceColumnName = "ixs_ulo",
                                                SourceId = fileNameWithoutExt,
                                                SourceTableName = "wflsulo"
                                            };
                                            AddResult(resultItem, checkResult.Items, config);
                                            continue;
                                        }

                                        //je zakázán
                                        if (activity != 100)
                                        {
                                            GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                                            {
                                                Description = GResources.GetResourceText(29550018, fileInfo.Path),
                                                Result = GResult.File_NotAllowed,
                                                SourceColumnName = "ixs_ulo",
                                                SourceId = fileNameWithoutExt,
                                                SourceTableName = "wflsulo"
                                            };

                                            AddResult(resultItem, checkResult.Items, config);
                                            continue;
                                        }


                                        // A file that matches an active record is reported only
                                        // when Confirm results are asked for.
                                        if (config.ReturnResultTypes.HasFlag(GResult.Confirm))
                                        {
                                            GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                                            {
                                                Description = GResources.GetResourceText(29550013, fileInfo.Path),
                                                Result = GResult.Confirm,
                                                SourceColumnName = "ixs_ulo",
                                                SourceId = fileNameWithoutExt,
                                                SourceTableName = "wflsulo"
                                            };

                                            AddResult(resultItem, checkResult.Items, config);
                                        }


                                    }
                                }
                                catch (Exception ex)
                                {
                                    new GWflLog().Log(ex);
                                    GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                                    {
                                        Description = GResources.GetResourceText(29550027, startPath, ex.Message.Replace('\n', '.')),
                                        Result = GResult.File_NotAllowed,
                                        SourceColumnName = "ixs_ulo",
                                        SourceId = startPath,
                                        SourceTableName = "wflsulo"
                                    };
                                    AddResult(resultItem, checkResult.Items, config);
                                }
                            }
                        }
                    }
                }

                return checkResult;
            }
            catch (Exception ex)
            {
                throw new GException(29500011, 29550009, ex);
            }
            finally
            {
                CondDbDisconnect();
            }
        }

        /// <summary>
        /// <para lang="cs">Kontrola konzistence tabulek </para>
        /// <para lang="en">DB table cols consistence check</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        private GStorageCheckResult CheckTableValuesIntegrity(GStorageCheckConfig config)
        {
            // Progress is split into ranges: four key comparisons of 24 points each, then
            // attachments from 96 to 98, attachment activity from 98 to 99, and P7S/TST links from
            // 99 to 100.
            GStorageCheckResult checkResult = new GStorageCheckResult(config.Type);
            checkResult.Items.AddRange(this.CheckTableValuesIntegrity(config, "wflsixb", "ixb", 0, 24).Items);
            checkResult.Items.AddRange(this.CheckTableValuesIntegrity(config, "wflhixb", "ixb", 24, 48).Items);
            checkResult.Items.AddRange(this.CheckTableValuesIntegrity(config, "wflhixb", "ixs_ulo", 48, 72).Items);
            checkResult.Items.AddRange(this.CheckTableValuesIntegrity(config, "wflsulo", "ixs_ulo", 72, 96).Items);

            checkResult.Items.AddRange(this.CheckAttachmentsExistence(config, true, 96, 98));
            checkResult.Items.AddRange(this.CheckAttachmentsActivity(config, true, 98, 99));

            checkResult.Items.AddRange(this.CheckExternal_P7S_TST_Attached(config, true, 99, 100));

            return checkResult;
        }

        /// <summary>
        /// <para lang="cs">Přidat result do listu, pokud se vkládá rovnou do souboru, jinak se provádí zápis do kolekce v paměti</para>
        /// <para lang="en">Add result to list, if is write immediatelly to a file, otherwise to memory collection</para>
        /// </summary>
        /// <param name="result"><para lang="cs">Výsledek</para><para lang="en">Result</para></param>
        private void AddResult(GStorageCheckResultItem result, GThreadSafeList<GStorageCheckResultItem> itemList, GStorageCheckConfig config)
        {
            // With no output path, results stay in memory. Otherwise each result is appended at
            // once as a pipe-separated line and is not added to itemList.
            if (config.OutputFilePath.IsNullOrEmpty())
            {
                itemList.Add(result);
            }
            else
            {
                LockedWritting(config.OutputFilePath, result.ToCsvString("|"));
            }
        }

        /// <summary>
        /// <para lang="cs">Zamknutý zápis text do souboru přes <see cref="ReadWriteLock"/></para>
        /// </summary>
        private static void LockedWritting(string filePath, string text, bool useNumberedFile = true)
        {
            try
            {
                // The lock is static, so every instance and worker thread in the process takes
                // turns appending to data and output files.
                GStorageCheck.ReadWriteLock.EnterWriteLock();
                try
                {
                    // CheckFilePath is called inside the lock, so the choice of which rolled file
                    // to use and the append happen as one step.
                    using (StreamWriter sw = System.IO.File.AppendText(useNumberedFile ? CheckFilePath(filePath) : filePath))
                    {
                        sw.WriteLine(text);
                        sw.Close();
                    }
                }
                finally { GStorageCheck.ReadWriteLock.ExitWriteLock(); }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// <para lang="cs">V případě, že je soubor plný, se použije soubor s pořadovým číslem</para>
        /// <para lang="en">Use a numbered file if the current one is full</para>
        /// </summary>
        private static string CheckFilePath(string filepath)
        {
            string l_FilePath = filepath;
            string l_FileNameWithoutExt = Path.GetFileNameWithoutExtension(filepath);

            // A missing file is used as it is, and the append creates it.
            if (File.Exists(l_FilePath))
            {
                bool isFreeSpace = false;
                int i = 1;
                do
                {
                    if (File.Exists(l_FilePath))
                    {

                        FileInfo foundFileDetails = new FileInfo(l_FilePath);

                        // Files over 10,000,000 bytes are full. The next name tried is name_1.ext,
                        // then name_2.ext, and so on, each time from the base name. The first file
                        // that is missing or not full is used.
                        if (foundFileDetails.Length > 10000000)
                        {
                            l_FilePath = Path.Combine(foundFileDetails.DirectoryName, $"{l_FileNameWithoutExt}_{i}{Path.GetExtension(filepath)}");
                            i++;
                        }
                        else
                        {
                            isFreeSpace = true;
                        }
                    }
                    else
                    {
                        isFreeSpace = true;
                    }
                } while (!isFreeSpace);
            }
            else
            {
                return filepath;
            }

            return l_FilePath;
        }

        /// <summary>
        /// <para lang="cs">Spuštění delegáta pro informace o probíhající kontrole</para>
        /// <para lang="en">Start delegate for progress info</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <param name="progress"><para lang="cs">Progres běhu 0 až 100</para><para lang="en">Progress info 0 đo 100</para></param>
        /// <param name="info"><para lang="cs">Stavová informace </para><para lang="en">Info</para></param>
        private void CallDelegate(GStorageCheckConfig config, double progress, string info, out bool cancelCheck)
        {
            cancelCheck = false;
            if (config.ProgressInfoDelegate != null)
            {
                // Returning true from the callback asks the check to stop. The progress value is
                // cut down to an int.
                cancelCheck = config.ProgressInfoDelegate((int)progress, info);
            }
        }

        /// <summary>
        /// <para lang="cs">Jaký progressbar v jakém rozsahu použít?</para>
        /// <para lang="en">Which progressbar with which range to use?</para>
        /// </summary>
        /// <param name="overallProgStartVal"><para lang="cs">Celkový začátek nad kterým je selecter v pásmu dané kontroly</para><para lang="en">Overall start</para></param>
        /// <param name="overallProgEndVal"><para lang="cs">Celkový konec pro daný selecter</para><para lang="en">Overall end</para></param>
        /// <param name="internalProgVal"><para lang="cs">Aktuální hodnota progresBaru selectu</para><para lang="en">Current value</para></param>
        /// <param name="internalProgMax"><para lang="cs">Maximální hodnota progresBaru selectu</para><para lang="en">Maxim value</para></param>
        private double GetProgress(double overallProgStartVal, double overallProgEndVal, double internalProgVal, double internalProgMax)
        {
            // ProgressType 1 reports only the start of each range, so the bar moves in steps
            // between sub-checks.
            if (this.ProgressType == 1)
            {
                return overallProgStartVal;
            }
            // Maps the inner position into the outer range. For example, range 24 to 48 with 6 of
            // 12 gives 24 + 6/0.12 * 0.24 = 36.
            return overallProgStartVal + internalProgVal / (internalProgMax / 100) * ((overallProgEndVal - overallProgStartVal) / 100);
        }

        /// <summary>
        /// <para lang="cs">Kontrola konzistence hodnot v tabulkách, jejichž cizí klíče by měly být vždy vázany na existující primární klíč </para>
        /// <para lang="en">Check data values consistence, such a tables ...</para>
        /// </summary>
        /// <param name="config"><para lang="cs">Konfigurační údaje kontroly</para><para lang="en">Check configuration</para></param>
        /// <param name="tableToCompare"><para lang="cs">Název tabulky, v níž se bude primární klíč vyhledávat</para><para lang="en">Name of a table where a key will be searched</para></param>
        /// <param name="colToCompare"><para lang="cs">Název primárního klíče v tabulce <see cref="tableToCompare"/></para><para lang="en">tableToCompare</para></param>
        /// <param name="overallProgressStartVal"><para lang="cs">Celkový začátek nad kterým je selecter v pásmu dané kontroly</para><para lang="en">Overall start</para></param>
        /// <param name="overallProgressEndVal"><para lang="cs">Celkový konec pro daný selecter</para><para lang="en">Overall end</para></param>
        /// <returns><para lang="cs">Výsledek kontroly</para><para lang="en">Result of check</para></returns>
        private GStorageCheckResult CheckTableValuesIntegrity(GStorageCheckConfig config, string tableToCompare, string colToCompare, double overallProgressStartVal, double overallProgressEndVal)
        {

            try
            {
                GStorageCheckResult checkResult = new GStorageCheckResult(config.Type);
                this.ReinitServerContext();

                // Only columns whose name starts with colToCompare and whose max_length is exactly
                // 12 are compared, so columns of other lengths with the same prefix are left out.
                StorageCheckDS.ColumnsInTablesDataTable tablesWithColNames = this.GetTablesWithColumn(colToCompare, 12, false);

                for (int i = 0; i < tablesWithColNames.Rows.Count; i++)
                {
                    StorageCheckDS.ColumnsInTablesRow tablesWithId = tablesWithColNames.Rows[i];

                    // A full collection and finalizer wait run before each table comparison, so
                    // memory held by the previous comparison's DataTable is released before the
                    // next one is filled.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    // The compared table also has the column and shows up in the list, but
                    // comparing it with itself would only match every row to itself, so it is
                    // skipped.
                    if (tablesWithId.TableName == tableToCompare)
                    {
                        continue;
                    }

                    this.CallDelegate(config, this.GetProgress(overallProgressStartVal, overallProgressEndVal, i, tablesWithColNames.Rows.Count), $"Kontrola integrity dat v tabulce {tableToCompare} [{colToCompare}] s tabulkou {tablesWithId.TableName} [{tablesWithId.ColumnName}]", out bool cancelCheck);
                    if (cancelCheck)
                    {
                        return checkResult;
                    }

                    try
                    {
                        string SourceId = $"{tablesWithId.TableName}.{tablesWithId.ColumnName}";
                        GSelectBuilder select = new GSelectBuilder();
                        select.Add(SourceId, "SourceId");
                        select.Add($"{tableToCompare}.{colToCompare}", "JoinedId");
                        select.From($"vas.{tablesWithId.TableName}");
                        // This is a left join, so every source row is kept even when nothing
                        // matches in tableToCompare; the missing side is then found by checking
                        // JoinedId.
                        select.LeftJoin($"vas.{tableToCompare} {tableToCompare}", $"{tableToCompare}.{colToCompare} = {SourceId}");

                        if (config.IxsUlo != null && !config.IxsUlo.IsNullOrEmpty)
                        {
                            // When ixs_ulo keys are compared, the compared table has an ixs_ulo
                            // too, so the filter is on the source column. Otherwise it is on an
                            // unqualified ixs_ulo, so it only works for source tables where that
                            // name resolves; a failing query is caught below and reported as a
                            // result item for that table.
                            select.Where(new GWhere(colToCompare == "ixs_ulo" ? SourceId : "ixs_ulo", OperatorEnum.EqualOp, config.IxsUlo));
                        }



                        StorageCheckDS.PairedColValuesDataTable pairedColValues = new StorageCheckDS.PairedColValuesDataTable();
                        this.FillDataTable(pairedColValues, select);

                        foreach (StorageCheckDS.PairedColValuesRow row in pairedColValues)
                        {
                            // Empty source values and two fixed identifiers are skipped and never
                            // reported, whether or not they have a matching row.
                            if (!row.SourceId.IsNullOrEmpty && !(row.SourceId.BaseValueTrimmed.ToUpper() == "0000AWX00007" || row.SourceId.BaseValueTrimmed.ToUpper() == "0000AWX00012"))
                            {
                                // The left join leaves JoinedId empty when no row in
                                // tableToCompare has the referenced key, so an empty value marks a
                                // reference that points nowhere.
                                if (row.JoinedId == null || row.JoinedId.IsNullOrEmpty)
                                {
                                    GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                                    {
                                        Result = GResult.Err_Common,
                                        Description = GResources.GetResourceText(29550007, row.SourceId, tablesWithId.TableName, tablesWithId.ColumnName, tableToCompare),
                                        SourceId = row.SourceId,
                                        SourceTableName = tablesWithId.TableName,
                                        SourceColumnName = tablesWithId.ColumnName,
                                        SearchedTableName = tableToCompare
                                    };

                                    this.AddResult(resultItem, checkResult.Items, config);
                                }
                                else
                                {
                                    //Pokud je explicitně vytažen i informativní výsledek
                                    if (config.ReturnResultTypes.HasFlag(GResult.Confirm))
                                    {
                                        GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                                        {
                                            Result = GResult.Confirm,
                                            Description = GResources.GetResourceText(29550008, row.SourceId, tablesWithId.TableName, tablesWithId.ColumnName, tableToCompare),
                                            SourceId = row.SourceId,
                                            SourceTableName = tablesWithId.TableName,
                                            SourceColumnName = tablesWithId.ColumnName,
                                            SearchedTableName = tableToCompare
                                        };
                                        AddResult(resultItem, checkResult.Items, config);
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one table pair is turned into an error item and the loop
                        // goes on, so one bad table does not stop the whole integrity check.
                        GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                        {
                            Result = GResult.Err_Common,
                            Description = GResources.GetResourceText(29550010, colToCompare, tablesWithId.TableName, tableToCompare, ex.Message.Replace('\n', '.')),
                            SourceId = GString.Null,
                            SourceTableName = tablesWithId.TableName,
                            SourceColumnName = tablesWithId.ColumnName,
                            SearchedTableName = tableToCompare
                        };
                        this.AddResult(resultItem, checkResult.Items, config);
                    }
                }
                return checkResult;
            }
            catch (Exception ex)
            {
                throw new GException(29500012, 29550009, ex);
            }
            finally
            {
                CondDbDisconnect();
            }
        }
        /// <summary>
        /// <para lang="cs">Vrátí názvy tabulek, v nichž je hledaný sloupec</para>
        /// <para lang="en">Returns name of tables which contains a searched column</para>
        /// </summary>
        /// <param name="columnName"><para lang="cs">Název sloupce, který bude v tabulkách vyhledáván</para><para lang="en">Column name</para></param>
        /// <param name="colMaxLength"><para lang="cs">Vypsat sloupce, které mají délku menší nebo rovnou tomuto argumentu</para><para lang="en">List tables, which has this column max column length equals or less then specified</para></param>
        /// <returns><para lang="cs">Tabulky, které obsahují sloupec <see cref="columnName"/> a jeho délkou je menší nebo rovna <see cref="colMaxLength"/></para>
        /// <para lang="en">List of cols, which are a max lenght less then specified</para></returns>
        private StorageCheckDS.ColumnsInTablesDataTable GetTablesWithColumn(string columnName, int colMaxLength, bool ownTransaction)
        {
            try
            {
                if (ownTransaction)
                {
                    ReinitServerContext();
                }
                StorageCheckDS.ColumnsInTablesDataTable result = new StorageCheckDS.ColumnsInTablesDataTable();
                GWhereBuilder where = new GWhereBuilder();

                where.Add("Columns.max_length", OperatorEnum.EqualOp, new GInt16(colMaxLength));
                where.Add("Columns.name", OperatorEnum.LikeOp, new GString(columnName + "%"));


                GSelectBuilder select = new GSelectBuilder();
                select.Add("Columns.name", "ColumnName");
                select.Add("Tables.name", "TableName");
                select.From("sys.columns Columns");
                select.Join("sys.tables Tables", "Columns.object_id = Tables.object_id");
                select.Where(where);
                select.OrderBy("TableName, ColumnName ASC");


                FillDataTable(result, select);

                return result;
            }
            catch (Exception ex)
            {
                throw new GException(29500006, 29550005, ex);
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
        /// <para lang="cs">Získat select pro kontroly brázd příloh</para>
        /// <para lang="en">Get select for check of attachment rows</para>
        /// </summary>
        private GSelectBuilder GetSelectForAttachmentsCheck()
        {
            GSelectBuilder select = new GSelectBuilder();
            select.Add("wflsepx.ixb", "ixb");
            select.Add("wflsepx.ixp", "ixp");
            select.Add("wflsepx.aktivita", "aktivita");
            select.AddSubselect("aktivita_txt", "vas.gincakt gincakt", "gincakt.aktivita = wflsepx.aktivita", "aktivita_txt");
            select.Add("wflsepx.dat_zmena", "dat_zmena");
            select.Add("wflsepx.zmenu_prov", "zmenu_prov");

            select.Add("wflspri.ixb", "ixb_wflspri");
            select.Add("wflspri.aktivita", "aktivita_wflspri");
            select.AddSubselect("aktivita_txt", "vas.gincakt gincakt", "gincakt.aktivita = wflspri.aktivita", "aktivita_txt_wflspri");
            select.Add("wflspri.dat_zmena", "dat_zmena_wflspri");
            select.Add("wflspri.zmenu_prov", "zmenu_prov_wflspri");


            select.From("vas.wflsepx");
            select.LeftJoin("vas.wflspri wflspri", "wflspri.ixb = wflsepx.ixb AND wflspri.ixp = wflsepx.ixp");

            return select;
        }

        /// <summary>
        /// <para lang="cs">Kontrola aktivity příloh</para>
        /// <para lang="en">Check of attachments acvtivity</para>
        /// </summary>
        /// <returns><para lang="cs">Výsledek aktivity</para><para lang="en">Result of activity check</para></returns>
        private GThreadSafeList<GStorageCheckResultItem> CheckAttachmentsActivity(GStorageCheckConfig config, bool ownTransaction, double overallProgressStartVal, double overallProgressEndVal)
        {
            GThreadSafeList<GStorageCheckResultItem> checkItems = new GThreadSafeList<GStorageCheckResultItem>();

            try
            {
                if (ownTransaction)
                {
                    this.ReinitServerContext();
                }

                // The return value from the progress callback is not checked here, so this
                // sub-check does not stop on cancel.
                this.CallDelegate(config, this.GetProgress(overallProgressStartVal, overallProgressEndVal, 1, 2), $"Kontrola aktivity příloh", out bool cancelCheck);

                GSelectBuilder select = this.GetSelectForAttachmentsCheck();

                GWhereBuilder where = new GWhereBuilder();
                where.Add("wflsepx.typ_elp = 20");
                where.Add("wflspri.ixb IS NOT NULL");
                where.Add("wflspri.s_ele = 1");
                where.Add("wflspri.ixp = wflsepx.ixp");
                where.Add("wflspri.aktivita != wflsepx.aktivita");
                select.Where(where);
                StorageCheckDS.AttachmentsCheckDataTable dataTable = new StorageCheckDS.AttachmentsCheckDataTable();
                this.FillDataTable(dataTable, select);

                foreach (StorageCheckDS.AttachmentsCheckRow dataRow in dataTable.Rows)
                {
                    GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                    {
                        Result = GResult.Err_Common,
                        Description = GResources.GetResourceText(29550021, dataRow.ixb, dataRow.ixp, dataRow.aktivita_txt, dataRow.aktivita_txt_wflspri),
                        SourceId = dataRow.ixb,
                        SourceTableName = "wflsepx",
                        SourceColumnName = "ixb",
                        SearchedTableName = "wflspri"
                    };

                    this.AddResult(resultItem, checkItems, config);
                }
            }
            catch (Exception ex)
            {
                throw new GException(29500013, 29550017, ex);
            }
            finally
            {
                if (ownTransaction)
                {
                    this.CondDbDisconnect();
                }
            }

            return checkItems;
        }

        /// <summary>
        /// <para lang="cs">Načtení ixb dle ixs_ulo</para>
        /// <para lang="en">Load of ixb by ixs_ulo</para>
        /// </summary>
        /// <returns><para lang="cs">Ixb elektronického postupu</para><para lang="en">Ixb of ele proc</para></returns>
        internal GString GetIxbDleIxsUlo(GString ixsUlo, bool newTransaction)
        {
            // The GString starts as null, so a missing wflhixb row returns a null ixb rather than
            // throwing.
            GString ixb = new GString(12, true);

            // An empty ixsUlo is rejected before any query runs.
            if (ixsUlo == null || ixsUlo.IsNullOrEmpty)
            {
                throw new GArgumentNullException(29500627, "ixsUlo");
            }

            try
            {
                if (newTransaction)
                {
                    this.ReinitServerContext();
                }

                this.Database.SQL.SelectImmediate("SELECT wflhixb.ixb " +
                      " FROM vas.wflhixb wflhixb " +
                      " WHERE wflhixb.ixs_ulo=? ",
                      new IGDbType[] { ixsUlo }, new IGDbType[] { ixb });

                return ixb;
            }
            catch (Exception ex)
            {
                throw new GException(29500018, 29550028, ex, ixsUlo.BaseValueTrimmed, ex.Message);
            }
            finally
            {
                if (newTransaction)
                {
                    this.CondDbDisconnect();
                }
            }
        }

        /// <summary>
        /// <para lang="cs">Kontrola příloh</para>
        /// <para lang="en">Check of attachments</para>
        /// </summary>
        /// <returns><para lang="cs">Výsledek navázanosti a aktivity</para><para lang="en">Result of attachments</para></returns>
        private GThreadSafeList<GStorageCheckResultItem> CheckAttachmentsExistence(GStorageCheckConfig config, bool ownTransaction, double overallProgressStartVal, double overallProgressEndVal)
        {
            GThreadSafeList<GStorageCheckResultItem> checkItems = new GThreadSafeList<GStorageCheckResultItem>();

            try
            {
                if (ownTransaction)
                {
                    this.ReinitServerContext();
                }

                GSelectBuilder select = this.GetSelectForAttachmentsCheck();

                GWhereBuilder where = new GWhereBuilder();
                where.Add("wflsepx.typ_elp = 20");
                where.Add("wflspri.ixb IS NULL");

                if (config.IxsUlo != null && !config.IxsUlo.IsNullOrEmpty)
                {
                    // The lookup reuses the open transaction, so it does not disconnect the
                    // caller's context.
                    GString ixb = this.GetIxbDleIxsUlo(config.IxsUlo, false);
                    where.Add(new GWhere("wflsepx.ixb", OperatorEnum.EqualOp, ixb));
                }

                select.Where(where);
                StorageCheckDS.AttachmentsCheckDataTable dataTable = new StorageCheckDS.AttachmentsCheckDataTable();
                this.FillDataTable(dataTable, select);

                foreach (StorageCheckDS.AttachmentsCheckRow dataRow in dataTable.Rows)
                {
                    if (dataRow.ixb_wflspri.IsNullOrEmpty)
                    {
                        // A missing link is an error only for aktivita 100 or 500. Other
                        // activities are reported as File_NotAllowed, and only when that type is
                        // requested.
                        if (dataRow.aktivita == 100 || dataRow.aktivita == 500)
                        {
                            GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                            {
                                Result = GResult.Err_Common,
                                Description = GResources.GetResourceText(29550019, dataRow.ixb, dataRow.ixp),
                                SourceId = dataRow.ixb,
                                SourceTableName = "wflsepx",
                                SourceColumnName = "ixb",
                                SearchedTableName = "wflspri"
                            };

                            this.AddResult(resultItem, checkItems, config);
                        }
                        else if (config.ReturnResultTypes.HasFlag(GResult.File_NotAllowed))
                        {
                            GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                            {
                                Result = GResult.File_NotAllowed,
                                Description = GResources.GetResourceText(29550020, dataRow.ixb, dataRow.ixp, dataRow.aktivita_txt),
                                SourceId = dataRow.ixb,
                                SourceTableName = "wflsepx",
                                SourceColumnName = "ixb",
                                SearchedTableName = "wflspri"
                            };

                            this.AddResult(resultItem, checkItems, config);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GException(29500014, 29550017, ex);
            }
            finally
            {
                if (ownTransaction)
                {
                    this.CondDbDisconnect();
                }
            }

            return checkItems;
        }

        /// <summary>
        /// <para lang="cs">Kontrola příloh</para>
        /// <para lang="en">Check of attachments</para>
        /// </summary>
        /// <returns><para lang="cs">Výsledek navázanosti podpisů P7S nebo TST</para><para lang="en">Result of connection of p7s/tst</para></returns>
        private GThreadSafeList<GStorageCheckResultItem> CheckExternal_P7S_TST_Attached(GStorageCheckConfig config, bool ownTransaction, double overallProgressStartVal, double overallProgressEndVal)
        {
            GThreadSafeList<GStorageCheckResultItem> itemList = new GThreadSafeList<GStorageCheckResultItem>();
            try
            {
                if (ownTransaction)
                {
                    this.ReinitServerContext();
                }

                this.CallDelegate(config, this.GetProgress(overallProgressStartVal, overallProgressEndVal, 1, 100), $"Kontrola navázání P7S a TST", out bool cancelCheck);
                if (cancelCheck)
                {
                    return itemList;
                }

                GSelectBuilder select = new GSelectBuilder();
                select.Add("wflhixb.ixb", "ixb");
                select.Add("wflhixb.ixs_ulo", "ixs_ulo");
                select.Add("wflhixb.aktivita", "aktivita");
                select.AddSubselect("aktivita_txt", "vas.gincakt gincakt", "gincakt.aktivita = wflhixb.aktivita", "aktivita_txt");
                select.Add("wflhixb.typ_soub", "typ_soub");
                select.Add("wflvixb.ixb_elp", "ixb_elp_wflvixb");

                select.From("vas.wflhixb");
                select.LeftJoin("vas.wflvixb wflvixb", "wflhixb.ixb = wflvixb.ixb_elp");

                GWhereBuilder where = new GWhereBuilder();
                where.Add("wflhixb.typ_soub IN ('p7s', 'tst', 'TST', 'P7S', 'P7s', 'Tst')");
                select.Where(where);

                StorageCheckDS.ExternalP7sTstCheckDataTable dataTable = new StorageCheckDS.ExternalP7sTstCheckDataTable();
                this.FillDataTable(dataTable, select);
                foreach (StorageCheckDS.ExternalP7sTstCheckRow dataRow in dataTable.Rows)
                {
                    // An empty ixb_elp means no wflvixb row refers to this signature or timestamp
                    // record.
                    if (dataRow.ixb_elp_wflvixb.IsNullOrEmpty)
                    {
                        // Progress is always reported at position 1, so during this loop the bar
                        // stays near the start of its range.
                        this.CallDelegate(config, this.GetProgress(overallProgressStartVal, overallProgressEndVal, 1, dataTable.Rows.Count), $"Kontrola navázání P7S a TST", out cancelCheck);
                        if (cancelCheck)
                        {
                            return itemList;
                        }
                        //Pokud je explicitně vytažen i informativní výsledek
                        if (config.ReturnResultTypes.HasFlag(GResult.File_NotAllowed))
                        {

                            GStorageCheckResultItem resultItem = new GStorageCheckResultItem()
                            {
                                Result = GResult.File_NotAllowed,
                                Description = GResources.GetResourceText(29550022, dataRow.ixb, dataRow.typ_soub, dataRow.typ_soub.BaseValueTrimmed.ToUpper() == "P7S" ? GResources.GetResourceText(29550023) : GResources.GetResourceText(29550024)),
                                SourceId = dataRow.ixb,
                                SourceTableName = "wflsepx",
                                SourceColumnName = "ixb",
                                SearchedTableName = "wflspri"
                            };
                            AddResult(resultItem, itemList, config);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GException(29500015, 29550017, ex);
            }
            finally
            {
                if (ownTransaction)
                {
                    this.CondDbDisconnect();
                }
            }

            return itemList;
        }
    }

}
