namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Typ kontroly úložiště</para>
    /// <para lang="en">Type of storage check</para>
    /// </summary>
    public enum GStorageCheckType
    {
        DBIntegrity,
        RegisteredFiles,
        SpareFiles,
        DeletedFiles
    }
}
