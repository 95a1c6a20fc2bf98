namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Akce úlohy kontroly úložiště</para>
    /// <para lang="en">Action of the storage check task</para>
    /// </summary>
    public enum GStorageCheckAction
    {
        EstimatedTime,
        Check
    }
}
