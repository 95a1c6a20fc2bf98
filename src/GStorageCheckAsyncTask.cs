/*
 * Runs a cancellable storage check as an asynchronous task. GetConfig turns the input DTO into a
 * GStorageCheckConfig. RunAsync then takes one of two paths. For the EstimatedTime action it
 * reports only a formatted duration, with code 2. Otherwise it runs CheckStorage, reports each
 * progress callback as JSON with code 1, and reports the result items as JSON with code 99.
 * ProgressInfoMethod serves as the callback, numbers progress items through ProgressIndex, and
 * returns true once cancellation is requested.
 */
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.ApplicationServer;
using Telvovio.Par.Interface;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;

namespace Telvovio.Par.Server
{
    public class GStorageCheckAsyncTask : GAsyncTaskServer<GStorageCheckAsyncInputDto, bool>
    {

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override bool IsCancellable
        {
            get
            {
                return true;
            }
        }

        public override bool IsRelationOnly
        {
            get
            {
                return true;
            }
        }

        protected override bool RunAsync(GStorageCheckAsyncInputDto Dto, GAsyncProgressDto lastProgress)
        {
            try
            {
                // The counter is reset at the start of every run, so the first progress item of
                // each run is numbered 1.
                ProgressIndex = 0;
                GStorageCheckConfig config = GetConfig(Dto);

                if (Dto.Action == GStorageCheckAction.EstimatedTime)
                {
                    TimeSpan estimatedTimeSpan = new GStorageCheck().GetEstimatedTimeSec(config);

                    // The TimeSpan format uses the days, hours and minutes components, so 1 day 2
                    // h 5 min becomes "1 dnů 2 hodin 5 minut".
                    string estimatedTimeText = GResources.GetResourceText(32000002,
                                                String.Format("{0:%d} dnů {0:%h} hodin {0:%m} minut", estimatedTimeSpan));
                    ReportProgress(2, estimatedTimeText);
                }
                else
                {
                    config.ProgressInfoDelegate = ProgressInfoMethod;
                    GStorageCheckResult ComputeResult = new GStorageCheck() { ProgressType = 1 }.CheckStorage(config);
                    // A null result is reported as a null payload, not as the JSON text "null".
                    string json = (ComputeResult == null) ? null : JsonConvert.SerializeObject(ComputeResult.Items);
                    ReportProgress(99, json);
                }
                return true;
            }
            catch (GException e)
            {
                // Only GException is rewrapped with code 32000001, and other exceptions propagate
                // unchanged.
                throw new GException(32000001, 32000001, e);
            }
        }

        private GStorageCheckConfig GetConfig(GStorageCheckAsyncInputDto Dto)
        {
            var RETURN_ALL = false;
            var RETURN_OK = false;
            var RETURN_ERR = false;

            // Each requested result kind sets its flag, and the flags are ORed into
            // ReturnResultTypes below. An empty CheckResult array sets none of them.
            for (var i = 0; i < Dto.CheckResult.Length; i++)
            {
                if (Dto.CheckResult[i] == GResult.All)
                {
                    RETURN_ALL = true;
                }
                if (Dto.CheckResult[i] == GResult.Ok)
                {
                    RETURN_OK = true;
                }
                if (Dto.CheckResult[i] == GResult.Error)
                {
                    RETURN_ERR = true;
                }
            }
            // The output path and working directory are always passed as empty strings.
            string OUTPUT_FILE_PATH = "";
            // Select threads
            bool THREAD_SELECT = true;
            // The thread count is taken from the DTO as is, and no bounds are checked here.
            int THREAD_COUNT = Dto.NumThreadCountValue;

            // Select time period
            bool TIME_PERIOD_SELECT = false;
            GDateTime TIME_PERIOD_IXD_OD = new GDateTime();
            GDateTime TIME_PERIOD_IXD_DO = new GDateTime();

            // A period applies only when both ends have a value. If only the start is given, From
            // and To both stay null.
            if (Dto.Date.start.HasValue() && Dto.Date.end.HasValue())
            {
                TIME_PERIOD_SELECT = true;
                TIME_PERIOD_IXD_OD = Dto.Date.start;
                TIME_PERIOD_IXD_DO = Dto.Date.end;
            }
          
            string WORKING_DIRECTORY = "";

            GStorageCheckConfig config = new GStorageCheckConfig
            {
                Type = Dto.CheckType,

                ReturnResultTypes = (RETURN_ALL ? GResult.All : GResult.None) |
                                    (RETURN_OK ? GResult.Ok : GResult.None) |
                                    (RETURN_ERR ? GResult.Error : GResult.None),

                OutputFilePath = OUTPUT_FILE_PATH,

                MaxProcessingThreadCount = (THREAD_SELECT) ? THREAD_COUNT : 1,

                ProgressInfoDelegate = ProgressInfoMethod,


                From = (TIME_PERIOD_SELECT && TIME_PERIOD_IXD_OD.IsNotNull) ? TIME_PERIOD_IXD_OD.BaseValue : (DateTime?)null,
                To = (TIME_PERIOD_SELECT && TIME_PERIOD_IXD_DO.IsNotNull) ? TIME_PERIOD_IXD_DO.BaseValue : (DateTime?)null,

                WorkingDirectory = WORKING_DIRECTORY
            };
            return config;
        }

        /// <summary>
        /// Counts the progress items already reported in the current run.
        /// </summary>
        private int ProgressIndex { get; set; }
        private bool ProgressInfoMethod(int Progress, string Info)
        {
            // On cancellation nothing is reported and the counter is not advanced.
            if (CancellationToken.IsCancellationRequested)
            {
                return true;
            }

            // The index is shown one-based before being incremented, so successive items carry 1,
            // 2, 3.
            var progressItem = new GStorageCheckAsyncProgressDto(ProgressIndex + 1, Progress, Info);
            ReportProgress(1, JsonConvert.SerializeObject(progressItem));
            ProgressIndex++;
            return false;
        }
    }
}
