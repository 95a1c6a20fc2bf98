using System;

namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Druh výsledku kontroly</para>
    /// <para lang="en">Kind of check result</para>
    /// </summary>
    [Flags]
    public enum GResult
    {
        None = 0,
        Confirm = 1,
        Err_Common = 2,
        File_NotAllowed = 4,
        Ok = Confirm,
        Error = Err_Common | File_NotAllowed,
        All = Ok | Error
    }
}
