/*
 * Runs one or more file checks for an event. The TypAkce parameter is split on '#' into check
 * kinds, and CheckFile runs once per kind with the IxsUlo, Ixb and Ixp parameters. CheckFile first
 * looks up a version with GetVerzeDleIxsUlo. It then verifies signatures for "SIGN" or checks the
 * file format for "PRONOM", and does nothing for any other kind.
 */
using Telvovio.Services.EventProcessorInterface;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;
using Telvovio.Zud.BaseProviders;
using System;
using System.Collections;
using Telvovio.General;

namespace Telvovio.Par.Server
{
    public class GFileCheckEventActionProvider : GEventActionProvider, IGObject
    {
        public GFileCheckEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters,
                            string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder)
            : base(eventId, eventTypeId, eventArised, eventParameters, actionTypeId, actionParameters, processorOrder)
        {
        }

        public override void Run()
        {
            try
            {
                var ixsUlo = Parameters["IxsUlo"].ToString();
                var ixb = Parameters["Ixb"].ToString();
                var ixp = Parameters["Ixp"].ToString();
                // Empty segments are dropped, so "SIGN##PRONOM" yields the two checks SIGN and
                // PRONOM, and "#" yields none.
                var typAkce = Parameters["TypAkce"].ToString().Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var kontrolaTyp in typAkce)
                {
                    CheckFile(ixsUlo, ixb, ixp, kontrolaTyp);
                }
            }
            catch (GException exception)
            {
                // GException is caught first, so it is rethrown as a plain Exception instead of
                // being wrapped by the general clause below.
                throw new Exception("GException in method Run: File Check", exception);
            }
            catch (Exception exception)
            {
                throw new GException(29500004, 29550004, exception);
            }
        }

        private void CheckFile(String ixsUlo, String ixb, String ixp, String actionType)
        {
            // The version is fetched before the switch, so an unrecognised check kind still
            // performs this lookup.
            var verze = new GWflEle().GetVerzeDleIxsUlo(ixb, ixsUlo);
            switch (actionType)
            {
                case "SIGN":
                    var input = new GWflSignVerifyConfig(ixp, ixb) { Verze = verze };
                    // The config is passed by ref, and nothing here reads it afterwards.
                    new GWflSecurity().VerifySignaturesOfFile(ref input);
                    break;
                case "PRONOM":
                    short formatTypeNumber;
                    // The format number returned through the out parameter is discarded.
                    new GParCommon().KontrolaFormatuSouboru(ixb, verze, GInt16.Null, true, out formatTypeNumber);
                    break;
            }
        }
    }
}
