/*
 * Holds one storage check's outcome: the check type, set only by the constructor, and a list of
 * items that is created with the object and never replaced.
 */
using Telvovio.General;

namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Výsledek kontroly</para>
    /// <para lang="en">Result of check</para>
    /// </summary>
    public class GStorageCheckResult
    {
        public GStorageCheckResult(GStorageCheckType type)
        {
            Type = type;
        }

        public GStorageCheckType Type { get; private set; }

        public GThreadSafeList<GStorageCheckResultItem> Items { get; } = new GThreadSafeList<GStorageCheckResultItem>();
    }
}
