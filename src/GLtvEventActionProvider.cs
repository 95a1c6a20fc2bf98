/*
 * Runs GParZudCommon.KompletaceLtv as an event action. A GException from that call is rethrown
 * wrapped in a plain Exception. Any other exception is wrapped in a GException carrying codes
 * 29300001 and 29350001.
 */
using System;
using System.Collections;
using Telvovio.General;
using Telvovio.Services.EventProcessorInterface;
using Telvovio.Zud.BaseProviders;

namespace Telvovio.Par.Server
{
    public class GLtvEventActionProvider : GEventActionProvider, IGObject
    {
        public GLtvEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters, 
                            string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder)
            : base(eventId, eventTypeId, eventArised, eventParameters, actionTypeId, actionParameters, processorOrder)
        {
        }

        public override void Run()
        {
            try
            {
                // A new GParZudCommon instance is created on every run.
                new GParZudCommon().KompletaceLtv();
            }
            catch (GException exception)
            {
                throw new Exception("GException in method Run: Kompletace LTV", exception);
            }
            catch (Exception exception)
            {
                throw new GException(29300001, 29350001, exception);
            }
        }
    }
}
