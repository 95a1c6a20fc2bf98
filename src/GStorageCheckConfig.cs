using System;
using Telvovio.General;

namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Konfigurační údaje kontroly</para>
    /// <para lang="en">Check configuration</para>
    /// </summary>
    public class GStorageCheckConfig
    {
        public GStorageCheckType Type { get; set; }

        public GResult ReturnResultTypes { get; set; }

        public string OutputFilePath { get; set; }

        public int MaxProcessingThreadCount { get; set; }

        /// <summary>
        /// <para lang="cs">Progres 0 až 100 a stavová informace; vrácené true kontrolu zastaví</para>
        /// <para lang="en">Progress 0 to 100 and info; returning true stops the check</para>
        /// </summary>
        public Func<int, string, bool> ProgressInfoDelegate { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public string WorkingDirectory { get; set; }

        public GString IxsUlo { get; set; }
    }
}
