/*
 * Runs one ACLM job from the command line. It registers this folder as both install homes, builds
 * an ActiveCheckManager and prints the three identity values it reads from the registry. It then
 * either writes and prints an asset inventory, or finds the job's method on ActiveCheckManager by
 * name and invokes it by reflection. Handlers print every event; a completion whose name begins
 * the job's name stores its error and thread and releases the wait of an async run. The exit code
 * is 0 on success, 1 on an error and 2 for an unknown job.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using IXVEVO.ActiveCheckLocalMode.SessionManager;

namespace Example
{
    /// <summary>
    /// Runs one ACLM job, named by the first argument, and prints its events as they arrive.
    /// Usage: Example.exe UpdateApp|UpdateObj|Detect|UpdateAndDetect[Async [cancel]]
    ///        Example.exe HPAssetInventory ini xmlout
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The installer's part: ACLM and the asset component are installed in this folder.
            string home = AppDomain.CurrentDomain.BaseDirectory;
            // Both values must be written before anything touches ACLMConstants, whose static
            // fields read them once per domain, so a later write would not be seen.
            RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "ACLMHome", home);
            RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "AssetHome", home);
            // With no argument the synchronous combined job runs.
            string job = args.Length > 0 ? args[0] : "UpdateAndDetect";
            try
            {
                ActiveCheckManager manager = new ActiveCheckManager();
                foreach (string name in new[] { "SysID", "Architecture", "CpcMachineType" })
                {
                    // ReadReg gives null for an absent value, which prints as an empty string.
                    Console.WriteLine("{0}: {1}", name, RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", name));
                }
                if (job == "HPAssetInventory")
                {
                    // Both file arguments are required; a missing one throws
                    // IndexOutOfRangeException, which the catch below turns into exit code 1.
                    manager.HPAssetInventory(args[1], args[2]);
                    Console.WriteLine(File.ReadAllText(args[2]));
                    return 0;
                }

                MethodInfo start = typeof(ActiveCheckManager).GetMethod(job);
                if (start == null)
                {
                    Console.WriteLine("Usage: Example.exe UpdateApp|UpdateObj|Detect|UpdateAndDetect[Async [cancel]] | HPAssetInventory ini xmlout");
                    return 2;
                }
                // Cancellation is only asked for on an async job followed by the word cancel, for
                // example UpdateObjAsync cancel.
                bool cancel = job.EndsWith("Async") && args.Length > 1 && args[1] == "cancel";
                bool cancelSent = false;
                ManualResetEvent completed = new ManualResetEvent(false);
                Thread jobThread = null;
                Exception jobError = null;
                EventHandler<ACLMProgressChangedEventArgs> progress = (sender, e) =>
                {
                    Console.WriteLine("{0,3}% {1}", e.ProgressPercentage, e.ACLMEventDetails);
                    // The flag makes the cancel call happen once, on the first progress event of
                    // any phase; for UpdateAndDetectAsync it calls UpdateAndDetectAsyncCancel.
                    if (cancel && !cancelSent)
                    {
                        cancelSent = true;
                        typeof(ActiveCheckManager).GetMethod(job + "Cancel").Invoke(manager, null);
                    }
                };
                Func<string, EventHandler<ACLMCompletedEventArgs>> completion = name => (sender, e) =>
                {
                    Console.WriteLine("{0} completed: Cancelled={1} Error={2}", name, e.Cancelled, e.Error == null ? "none" : e.Error.Message);
                    if (e.Error != null && e.Error.InnerException != null)
                    {
                        Console.WriteLine("  {0}", e.Error.InnerException.Message);
                    }
                    // Matching by prefix lets UpdateAppAsync take the UpdateApp completion, while
                    // UpdateAndDetect ignores the completions of its phases and waits for its own.
                    if (job.StartsWith(name))
                    {
                        jobError = e.Error;
                        // The job's own thread raises its completion, then unloads the worker's domain.
                        jobThread = Thread.CurrentThread;
                        completed.Set();
                    }
                };
                manager.UpdateAppProgressChanged += progress;
                manager.UpdateObjProgressChanged += progress;
                manager.DetectProgressChanged += progress;
                // Overall progress carries no details and does not trigger cancellation.
                manager.UpdateAndDetectProgressChanged += (sender, e) => Console.WriteLine("{0,3}% overall", e.ProgressPercentage);
                manager.UpdateAppCompleted += completion("UpdateApp");
                manager.UpdateObjCompleted += completion("UpdateObj");
                manager.DetectCompleted += completion("Detect");
                manager.UpdateAndDetectCompleted += completion("UpdateAndDetect");

                // Invoke wraps any exception the job throws in TargetInvocationException, which
                // the catch below unwraps.
                start.Invoke(manager, null);
                if (job.EndsWith("Async"))
                {
                    // Waits for the completion and for the job's thread to clean up after it.
                    completed.WaitOne();
                    jobThread.Join();
                }
                // A synchronous job that raised no matching completion leaves jobError null and
                // exits 0.
                return jobError == null ? 0 : 1;
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException)
                {
                    ex = ex.InnerException;
                }
                Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
                if (ex.InnerException != null)
                {
                    Console.WriteLine("  {0}", ex.InnerException.Message);
                }
                return 1;
            }
        }
    }
}
