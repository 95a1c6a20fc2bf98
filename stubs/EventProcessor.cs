// Stand-in for the event processor's provider base (Telvovio.Zud.BaseProviders,
// Telvovio.Services.EventProcessorInterface), which cannot be had here.
using System;
using System.Collections;

namespace Telvovio.Services.EventProcessorInterface
{
    public interface IGProcessorOrder
    {
    }
}

namespace Telvovio.Zud.BaseProviders
{
    using Telvovio.Services.EventProcessorInterface;

    public abstract class GEventActionProvider
    {
        protected GEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters,
                            string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder)
        {
            // The action's parameters are laid over the event's.
            Parameters = new Hashtable(eventParameters ?? new Hashtable());
            foreach (DictionaryEntry parameter in actionParameters ?? new Hashtable())
            {
                Parameters[parameter.Key] = parameter.Value;
            }
        }

        public Hashtable Parameters { get; private set; }

        public abstract void Run();
    }
}
