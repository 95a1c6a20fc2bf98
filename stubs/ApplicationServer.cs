// Stand-in for the application server's base classes (Telvovio.General.ApplicationServer and
// .ApplicationInterface), which cannot be had here: the logic base class with its database, the
// background task base with the host's side (start, progress reports, cancel), and server threads.
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Telvovio.General.ApplicationInterface;
using Telvovio.Support.Database;

namespace Telvovio.General.ApplicationServer
{
    public class GServerContext
    {
        public GDatabase GetNewDatabase(out bool createdNewTransaction)
        {
            createdNewTransaction = true;
            return new GDatabase();
        }
    }

    /// <summary>
    /// Base of the server logic classes. Statements run in autocommit: PostgreSQL aborts a whole
    /// transaction after one failed statement, while the callers catch SQL errors and go on.
    /// </summary>
    public class GAppLogic
    {
        private GDatabase m_Database;

        public GDatabase Database
        {
            get { return m_Database ?? (m_Database = new GDatabase()); }
        }

        public GServerContext ServerContext { get; } = new GServerContext();

        public void ReinitServerContext()
        {
            CondDbDisconnect();
        }

        public void CondDbDisconnect()
        {
            m_Database?.SQL.CloseReader();
            m_Database = null;
        }

        /// <summary>Nothing to undo: every statement has already committed.</summary>
        public void Rollback()
        {
        }

        public void FillDataTable(DataTable table, GSelectBuilder select)
        {
            FillDataTable(table, select.ToString());
        }

        public void FillDataTable(DataTable table, string sql, params IGDbType[] values)
        {
            Database.SQL.Fill(table, sql, values);
        }

        public DateTime GetServerDateTime()
        {
            GDateTime now = new GDateTime();
            Database.SQL.SelectImmediate("SELECT LOCALTIMESTAMP", new IGDbType[0], new IGDbType[] { now });
            return now.BaseValue;
        }
    }

    public static class GServerThread
    {
        public static Task StartTask(Func<bool> action)
        {
            return Task.Run(action);
        }
    }

    /// <summary>
    /// A background task run by the application server. The host starts it with an input, receives
    /// each progress report and may cancel it.
    /// </summary>
    public abstract class GAsyncTaskServer<TIn, TOut>
    {
        private readonly CancellationTokenSource m_Cancellation = new CancellationTokenSource();
        private GAsyncProgressDto m_LastProgress;

        public abstract bool IsCancellable { get; }

        public abstract bool IsRelationOnly { get; }

        /// <summary>Raised for each progress report, with its code and text.</summary>
        public event Action<int, string> ProgressReported;

        protected CancellationToken CancellationToken
        {
            get { return m_Cancellation.Token; }
        }

        protected abstract TOut RunAsync(TIn input, GAsyncProgressDto lastProgress);

        protected void ReportProgress(int code, string text)
        {
            m_LastProgress = new GAsyncProgressDto { Code = code, Text = text };
            ProgressReported?.Invoke(code, text);
        }

        public Task<TOut> Start(TIn input)
        {
            return Task.Run(() => RunAsync(input, m_LastProgress));
        }

        public void Cancel()
        {
            if (IsCancellable)
            {
                m_Cancellation.Cancel();
            }
        }
    }
}

namespace Telvovio.General.ApplicationInterface
{
    public class GAsyncProgressDto
    {
        public int Code { get; set; }

        public string Text { get; set; }
    }
}

namespace Telvovio.General.GeneratedBy
{
    /// <summary>Marker of classes made by the server generator.</summary>
    public interface GALServerGenerator482
    {
    }
}
