/*
 * Runs GParZudCommon.OvereniPo24Hodinach as an event action. A GException from that call is
 * rethrown wrapped in a plain Exception. Any other exception becomes a GException with codes
 * 29500002 and 29550002.
 */
using System;
using System.Collections;
using Telvovio.General;
using Telvovio.Services.EventProcessorInterface;
using Telvovio.Zud.BaseProviders;

namespace Telvovio.Par.Server
{
    public class GOvereniEventActionProvider : GEventActionProvider, IGObject
    {
        public GOvereniEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters, 
                            string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder)
            : base(eventId, eventTypeId, eventArised, eventParameters, actionTypeId, actionParameters, processorOrder)
        {
        }

        public override void Run()
        {
            try
            {
                // A new GParZudCommon instance is created on every run.
                new GParZudCommon().OvereniPo24Hodinach();
            }
            catch (GException exception)
            {
                throw new Exception("GException in method Run: Overeni 24", exception);
            }
            catch (Exception exception)
            {
                throw new GException(29500002, 29550002, exception);
            }
        }
    }
}
