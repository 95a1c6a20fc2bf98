using Telvovio.General;

namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Vstup úlohy kontroly úložiště, posílaný klientem jako JSON</para>
    /// <para lang="en">Input of the storage check task, sent by the client as JSON</para>
    /// </summary>
    public class GStorageCheckAsyncInputDto
    {
        public GStorageCheckAction Action { get; set; }

        public GStorageCheckType CheckType { get; set; }

        public GResult[] CheckResult { get; set; } = new GResult[0];

        public int NumThreadCountValue { get; set; }

        public DateRange Date { get; set; } = new DateRange();

        public class DateRange
        {
            public GDateTime start { get; set; }

            public GDateTime end { get; set; }
        }
    }
}
