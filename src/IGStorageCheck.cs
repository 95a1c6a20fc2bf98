using System;

namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Kontrola konzistence dat a existence souborů v úložišti</para>
    /// <para lang="en">Check of storage data consistence</para>
    /// </summary>
    public interface IGStorageCheck
    {
        GStorageCheckResult CheckStorage(GStorageCheckConfig config);

        GStorageCheckResult ContinueInPreviousCheck(GStorageCheckConfig config);

        TimeSpan GetEstimatedTimeSec(GStorageCheckConfig config);
    }
}
