// Stand-in for the workflow and logging modules (Telvovio.Wfl, Telvovio.Gin), which cannot be had
// here: version lookup and marking in vas.wflhixb, and signature verification of a stored file as
// CMS SignedData with System.Security.Cryptography.Pkcs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Telvovio.Ele.Server;
using Telvovio.General;
using Telvovio.General.ApplicationServer;

namespace Telvovio.Gin.Server
{
    /// <summary>Writes a log line to standard error.</summary>
    public class GWflLog
    {
        public void Log(string message)
        {
            Console.Error.WriteLine(message);
        }

        public void Log(Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
        }
    }
}

namespace Telvovio.Wfl.Interface
{
    public class GWflSignVerifyConfig
    {
        public GWflSignVerifyConfig(GString ixp, GString ixb)
        {
            Ixp = ixp;
            Ixb = ixb;
        }

        public GString Ixp { get; private set; }

        public GString Ixb { get; private set; }

        /// <summary>The version to verify; -1 is the latest.</summary>
        public GInt32 Verze { get; set; } = -1;
    }
}

namespace Telvovio.Wfl.Server
{
    using Telvovio.Gin.Server;
    using Telvovio.Wfl.Interface;

    public class GWflEle : GAppLogic
    {
        /// <summary>The version of the document's file stored as ixsUlo, -1 when there is none.</summary>
        public GInt32 GetVerzeDleIxsUlo(GString ixb, GString ixsUlo)
        {
            GInt32 verze = new GInt32();
            Database.SQL.SelectImmediate("SELECT verze FROM vas.wflhixb WHERE ixb = ? AND ixs_ulo = ?", new IGDbType[] { ixb, ixsUlo }, new IGDbType[] { verze });
            return verze.IsNull ? -1 : verze;
        }

        public void OznacZeJePodpisOverenyZUD(GString ixb, GString ixsUlo, bool ownTransaction)
        {
            Database.SQL.Execute("UPDATE vas.wflhixb SET s_overeno_zud = 1 WHERE ixb = ? AND ixs_ulo = ?", ixb, ixsUlo);
        }
    }

    public class GWflSecurity : GAppLogic
    {
        public void VerifySignaturesOfFile(ref GWflSignVerifyConfig config)
        {
            VerifySignaturesOfFile(config);
        }

        /// <summary>
        /// Decodes the stored file of the configured version as CMS SignedData and checks every
        /// signature; throws when the file is missing, unsigned or a signature is invalid.
        /// </summary>
        public void VerifySignaturesOfFile(GWflSignVerifyConfig config)
        {
            string sql = "SELECT ixs_ulo FROM vas.wflhixb WHERE ixb = ? AND (verze = ? OR ? = -1)";
            List<IGDbType> values = new List<IGDbType> { config.Ixb, config.Verze, config.Verze };
            if (!config.Ixp.IsNullOrEmpty)
            {
                sql += " AND ixp = ?";
                values.Add(config.Ixp);
            }
            GString ixsUlo = GString.Null;
            Database.SQL.SelectImmediate(sql + " ORDER BY verze DESC LIMIT 1", values.ToArray(), new IGDbType[] { ixsUlo });
            if (ixsUlo.IsNull)
            {
                throw new FileNotFoundException($"No stored file of document {config.Ixb}");
            }

            SignedCms signedCms = new SignedCms();
            using (MemoryStream content = (MemoryStream)new GEle().TestDownload(Database, ixsUlo, int.MaxValue, false))
            {
                signedCms.Decode(content.ToArray());
            }
            if (signedCms.SignerInfos.Count == 0)
            {
                throw new CryptographicException($"File of document {config.Ixb} has no signature");
            }
            signedCms.CheckSignature(true);
        }
    }

    public class GWflOverInfoItem
    {
        public void SetStatusError(string message, GDateTime date)
        {
            new GWflLog().Log($"Overeni: error {message} ({date})");
        }
    }
}
