// The start: does the part of the application server and the event processor, no more.
//   task '<GStorageCheckAsyncInputDto as JSON>'     runs the storage check task; Ctrl+C cancels it
//   continue <CheckType> <workingDirectory> <threads>  resumes a stopped check from its data files
//   event <provider class> Key=Value ...            runs an event action provider
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Telvovio.Par.Interface;
using Telvovio.Par.Server;

namespace Telvovio.Par.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments FirstOrDefault gives null, which matches no case and ends in the
            // usage message with exit code 2.
            switch (args.FirstOrDefault())
            {
                case "task":
                    GStorageCheckAsyncTask task = new GStorageCheckAsyncTask();
                    task.ProgressReported += (code, text) => Console.WriteLine($"{code} {text}");
                    // Setting e.Cancel keeps Ctrl+C from ending the process, so the key press only
                    // asks the running task to cancel and the Wait below can return.
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; task.Cancel(); };
                    // Wait blocks until the task ends; if the task fails, Wait throws an
                    // AggregateException that is not caught here, so 0 is returned only when Wait
                    // returns normally.
                    task.Start(JsonConvert.DeserializeObject<GStorageCheckAsyncInputDto>(args[1])).Wait();
                    return 0;
                case "continue":
                    // All is Ok | Error, that is 1 | 2 | 4 = 7, so items of every result kind are
                    // kept in the printed output.
                    GStorageCheckConfig config = new GStorageCheckConfig
                    {
                        Type = Enum.Parse<GStorageCheckType>(args[1]),
                        WorkingDirectory = args[2],
                        MaxProcessingThreadCount = int.Parse(args[3]),
                        ReturnResultTypes = GResult.All
                    };
                    Console.WriteLine(JsonConvert.SerializeObject(new GStorageCheck().ContinueInPreviousCheck(config).Items, Formatting.Indented));
                    return 0;
                case "event":
                    Hashtable parameters = new Hashtable();
                    // Skip(2) drops the verb and the class name; Split with a count of 2 cuts only
                    // at the first '=', so Key=a=b gives key Key and value a=b, and a repeated key
                    // keeps its last value.
                    foreach (string[] parameter in args.Skip(2).Select(arg => arg.Split('=', 2)))
                    {
                        // An argument with no '=' splits into one element, so parameter[1] throws
                        // here, before the provider is looked up.
                        parameters[parameter[0]] = parameter[1];
                    }
                    // The class is looked up by name in the Telvovio.Par.Server namespace of the
                    // assembly that holds GParCommon; throwOnError makes an unknown name throw
                    // here, outside the try below, so the error is not printed by the catch.
                    Type providerType = typeof(GParCommon).Assembly.GetType("Telvovio.Par.Server." + args[1], true);
                    // CreateInstance picks the constructor that fits these seven arguments, with
                    // the class name passed as two of them and an empty Hashtable as another; a
                    // failed cast, a constructor error or an error from Run all reach the catch.
                    try
                    {
                        ((Telvovio.Zud.BaseProviders.GEventActionProvider)Activator.CreateInstance(providerType,
                            0, args[1], DateTime.Now, parameters, args[1], new Hashtable(), null)).Run();
                        Console.WriteLine($"{args[1]} finished");
                    }
                    catch (Exception ex)
                    {
                        // The whole InnerException chain is printed because CreateInstance wraps a
                        // constructor's exception in a TargetInvocationException, which would
                        // otherwise hide the cause; a GException also shows its Code.
                        for (Exception inner = ex; inner != null; inner = inner.InnerException)
                        {
                            Console.WriteLine($"{inner.GetType().FullName}{(inner is Telvovio.General.GException gex ? " " + gex.Code : "")}: {inner.Message}");
                        }
                        // Exit codes: 0 for success, 1 for a provider failure, 2 for a usage
                        // error.
                        return 1;
                    }
                    return 0;
                default:
                    Console.Error.WriteLine("usage: task '<json>' | continue <CheckType> <workingDirectory> <threads> | event <provider class> Key=Value ...");
                    return 2;
            }
        }
    }
}
