// Stand-in for the licence server, which cannot be had here. It always refuses: no licence
// certificate exists for any module or function.
using Telvovio.General;

namespace Telvovio.General.ApplicationServer
{
    public static class SharedLogic
    {
        public static bool LicencniCertifikatExists(GString modul, GString funkce)
        {
            return false;
        }
    }
}
