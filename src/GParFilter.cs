using System.Collections.Generic;
using Telvovio.General;

namespace Telvovio.Par.Server
{
    /// <summary>
    /// <para lang="cs">Filtr: text podmínky s ? a jeho hodnoty</para>
    /// <para lang="en">Filter: condition text with ? and its values</para>
    /// </summary>
    public class GParFilter : Dictionary<string, IGDbType[]>
    {
    }
}
