using System;
using System.Linq;
using Telvovio.General;
using Telvovio.Par.Interface;
using Xunit;

namespace Telvovio.Par.Server.Tests
{
    public class StorageCheckTests
    {
        public StorageCheckTests()
        {
            TestDb.Reset();
        }

        [Fact]
        public void EstimateOfDBIntegrityWithoutDatesCountsEveryRow()
        {
            TestDb.Sql("INSERT INTO vas.wflsulo (ixs_ulo, aktivita) SELECT g::text, 100 FROM generate_series(1, 2000) g");

            // 2000 rows at a fixed 3 ms each on one thread: 2000 * 0.003 / 0.8 = 7.5 s.
            TimeSpan estimate = new GStorageCheck().GetEstimatedTimeSec(new GStorageCheckConfig { Type = GStorageCheckType.DBIntegrity, MaxProcessingThreadCount = 1 });

            Assert.Equal(7.5, estimate.TotalSeconds, 3);
        }
    }
}
