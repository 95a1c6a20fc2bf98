// Stand-in for the storage modules (Telvovio.Ele, Telvovio.Support.Dms, Telvovio.DocConv.Common),
// which cannot be had here. The storage servers, their disks and paths are the rows of vas.wflsser,
// vas.wflsdis and vas.wflspth; a stored file is <ixs_ulo>.<extension> under one of those paths on
// this machine's disk.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Support.Database;

namespace Telvovio.Support.Dms
{
    public class GDmsFileInfo
    {
        public string Name { get; set; }

        public string Path { get; set; }
    }

    public class GDmsDirectoryInfo
    {
        public List<GDmsFileInfo> Files { get; } = new List<GDmsFileInfo>();
    }
}

namespace Telvovio.DocConv.Common
{
    public static class GTempFiles
    {
        public static string GetTempDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telvovio")).FullName;
        }

        public static string CreateRegisteredTempFile(string directory, string extension)
        {
            string path = Path.Combine(directory, $"tmp{Guid.NewGuid():N}.{extension}");
            File.Create(path).Dispose();
            return path;
        }
    }
}

namespace Telvovio.Ele.Interface
{
    public class GEleAdmGorDatasetDataSet
    {
        public List<WFLSSERRow> WFLSSER { get; } = new List<WFLSSERRow>();

        public List<WFLSDISRow> WFLSDIS { get; } = new List<WFLSDISRow>();

        public class WFLSSERRow
        {
            public string SERVER_NAME { get; set; }

            public short AKTIVITA { get; set; }
        }

        public class WFLSDISRow
        {
            public string SERVER_NAME { get; set; }

            public string DISK_NAME { get; set; }
        }
    }
}

namespace Telvovio.Ele.Server
{
    using Telvovio.Ele.Interface;
    using Telvovio.Support.Dms;

    public class GEleAdm : GAppLogic
    {
        public GEleAdmGorDatasetDataSet GetAdmDataset()
        {
            GEleAdmGorDatasetDataSet dataset = new GEleAdmGorDatasetDataSet();
            DataTable servers = new DataTable();
            FillDataTable(servers, "SELECT server_name, aktivita FROM vas.wflsser");
            foreach (DataRow row in servers.Rows)
            {
                dataset.WFLSSER.Add(new GEleAdmGorDatasetDataSet.WFLSSERRow { SERVER_NAME = (string)row["server_name"], AKTIVITA = (short)row["aktivita"] });
            }
            DataTable disks = new DataTable();
            FillDataTable(disks, "SELECT server_name, disk_name FROM vas.wflsdis");
            foreach (DataRow row in disks.Rows)
            {
                dataset.WFLSDIS.Add(new GEleAdmGorDatasetDataSet.WFLSDISRow { SERVER_NAME = (string)row["server_name"], DISK_NAME = (string)row["disk_name"] });
            }
            return dataset;
        }

        public DataTable GetPthInfo(string serverName, string diskName)
        {
            DataTable paths = new DataTable();
            FillDataTable(paths, "SELECT path_name AS PathName FROM vas.wflspth WHERE server_name = ? AND disk_name = ?", new GString(serverName), new GString(diskName));
            return paths;
        }
    }

    public static class GAdmSupport
    {
        public static IEnumerable<GEleAdmGorDatasetDataSet.WFLSDISRow> GetDiscOfServer(GEleAdmGorDatasetDataSet.WFLSSERRow server, GEleAdmGorDatasetDataSet admData)
        {
            return admData.WFLSDIS.Where(disk => disk.SERVER_NAME == server.SERVER_NAME).ToList();
        }
    }

    public class GEle
    {
        public GDmsDirectoryInfo GetDirectoryInfo(GDatabase database, GServerContext serverContext, GEleAdmGorDatasetDataSet.WFLSSERRow server,
            GEleAdmGorDatasetDataSet.WFLSDISRow disk, bool recursive, string path)
        {
            GDmsDirectoryInfo directory = new GDmsDirectoryInfo();
            foreach (string file in Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                directory.Files.Add(new GDmsFileInfo { Name = Path.GetFileName(file), Path = file });
            }
            return directory;
        }

        /// <summary>
        /// Opens the stored file of a wflsulo row (active rows only when activeOnly) and gives up to
        /// length bytes of it. Throws when the row or the file is missing.
        /// </summary>
        public Stream TestDownload(GDatabase db, GString ixsUlo, int length, bool activeOnly)
        {
            GInt16 activity = new GInt16();
            db.SQL.SelectImmediate("SELECT aktivita FROM vas.wflsulo WHERE ixs_ulo = ?", new IGDbType[] { ixsUlo }, new IGDbType[] { activity });
            if (activity.IsNull || (activeOnly && activity != 100 && activity != 500))
            {
                throw new FileNotFoundException($"No {(activeOnly ? "active " : "")}wflsulo row {ixsUlo.BaseValueTrimmed}");
            }

            DataTable paths = new DataTable();
            db.SQL.Fill(paths, "SELECT path_name FROM vas.wflspth", null);
            string file = paths.Rows.Cast<DataRow>().Select(row => (string)row["path_name"]).Where(Directory.Exists)
                .SelectMany(path => Directory.GetFiles(path, ixsUlo.BaseValueTrimmed + ".*", SearchOption.AllDirectories)).FirstOrDefault();
            if (file == null)
            {
                throw new FileNotFoundException($"File of {ixsUlo.BaseValueTrimmed} not found in storage");
            }

            byte[] buffer = new byte[Math.Min(length, new FileInfo(file).Length)];
            using (FileStream stream = File.OpenRead(file))
            {
                stream.ReadExactly(buffer);
            }
            return new MemoryStream(buffer);
        }
    }
}
