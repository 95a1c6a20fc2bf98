namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Jeden krok průběhu kontroly</para>
    /// <para lang="en">One progress step of the check</para>
    /// </summary>
    public class GStorageCheckAsyncProgressDto
    {
        public GStorageCheckAsyncProgressDto(int index, int progress, string info)
        {
            Index = index;
            Progress = progress;
            Info = info;
        }

        public int Index { get; private set; }

        public int Progress { get; private set; }

        public string Info { get; private set; }
    }
}
