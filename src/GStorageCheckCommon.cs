using Telvovio.Par.Interface;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Společné pomůcky kontroly úložiště</para>
    /// <para lang="en">Common helpers of storage check</para>
    /// </summary>
    public static class GStorageCheckCommon
    {
        /// <summary>
        /// <para lang="cs">Předpona datových souborů kontroly, podle typu kontroly</para>
        /// <para lang="en">Prefix of the check's data files, by check type</para>
        /// </summary>
        public static string GetFileWithDataNameWithoutExt(GStorageCheckConfig config)
        {
            return $"StorageCheck_{config.Type}";
        }
    }
}
