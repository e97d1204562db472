/*
 * Exercises ActiveCheckManager against the registry key, the ACLMConfig.xml in the test folder and
 * the worker types that file names. Each test gets a fresh manager whose eight events are all
 * recorded, under a lock, into one list tagged with the job name. Helpers filter that list by
 * event type, and WaitForCompletion polls for an async completion and then joins the thread that
 * raised it. Tests that change registry values, the config file or the running semaphore put them
 * back in finally blocks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using IXVEVO.ActiveCheckLocalMode.SessionManager;
using IXVEVO.ActiveCheckLocalMode.Stubs;
using Microsoft.Win32;
using Xunit;

// The jobs share the running semaphore and the manager's static cancel flag.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.ActiveCheckLocalMode.Tests
{
    /// <summary>
    /// A working worker in this unsigned assembly, which FileValidator must refuse.
    /// </summary>
    public class UnsignedWorker : UpdateWorker
    {
    }

    public class ActiveCheckManagerTests
    {
        private const string RegPath = "MellaDor\\CPSS8\\ActiveCheck";
        private static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Written by job threads and read by the test thread, so every access locks the list
        /// itself.
        /// </summary>
        private readonly List<KeyValuePair<string, EventArgs>> events = new List<KeyValuePair<string, EventArgs>>();
        /// <summary>
        /// The thread that raised the latest completion, read under the same lock by
        /// WaitForCompletion.
        /// </summary>
        private Thread jobThread;
        private readonly ActiveCheckManager manager;

        /// <summary>
        /// xUnit creates an instance per test, so each test starts with a new manager and an empty
        /// event list.
        /// </summary>
        public ActiveCheckManagerTests()
        {
            // The installer's part.
            RegistryHelper.WriteReg(RegPath, "ACLMHome", Home);
            RegistryHelper.WriteReg(RegPath, "AssetHome", Home);
            manager = new ActiveCheckManager();
            manager.UpdateAppProgressChanged += (sender, e) => Record("UpdateApp", e);
            manager.UpdateAppCompleted += (sender, e) => Record("UpdateApp", e);
            manager.UpdateObjProgressChanged += (sender, e) => Record("UpdateObj", e);
            manager.UpdateObjCompleted += (sender, e) => Record("UpdateObj", e);
            manager.DetectProgressChanged += (sender, e) => Record("Detect", e);
            manager.DetectCompleted += (sender, e) => Record("Detect", e);
            manager.UpdateAndDetectProgressChanged += (sender, e) => Record("UpdateAndDetect", e);
            manager.UpdateAndDetectCompleted += (sender, e) => Record("UpdateAndDetect", e);
        }

        [Fact]
        public void ConstructorStoresMissingMachineIdentityFromAssetInventory()
        {
            // With all three identity values gone, constructing a manager must refill them from
            // the inventory of the shipped XMLConfig_SYSID.ini and leave no hpasset_*.xml file
            // behind in Home.
            DeleteRegValues("SysID", "Architecture", "CpcMachineType");
            new ActiveCheckManager();
            Assert.Equal("8434", RegistryHelper.ReadReg(RegPath, "SysID"));
            Assert.Equal("x64", RegistryHelper.ReadReg(RegPath, "Architecture"));
            Assert.Equal("Notebook", RegistryHelper.ReadReg(RegPath, "CpcMachineType"));
            Assert.Empty(Directory.GetFiles(Home, "hpasset_*.xml"));

            // With only SysID missing, the refill must keep the existing Architecture value arm64
            // rather than overwrite it with the inventory's x64.
            DeleteRegValues("SysID");
            RegistryHelper.WriteReg(RegPath, "Architecture", "arm64");
            try
            {
                new ActiveCheckManager();
                Assert.Equal("8434", RegistryHelper.ReadReg(RegPath, "SysID"));
                Assert.Equal("arm64", RegistryHelper.ReadReg(RegPath, "Architecture"));
                Assert.Empty(Directory.GetFiles(Home, "hpasset_*.xml"));
            }
            finally
            {
                // Restores the value that later tests expect.
                RegistryHelper.WriteReg(RegPath, "Architecture", "x64");
            }
        }

        [Fact]
        public void ConstructorRefusesWithoutAssetHome()
        {
            // ACLMConstants is read once per domain, so a fresh domain sees the missing value.
            DeleteRegValues("AssetHome");
            // The new domain copies this domain's setup, so it loads the same assemblies from
            // Home.
            AppDomain domain = AppDomain.CreateDomain("NoAssetHome", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack needs a static method, and the exception reaches this domain only
                // because it is serializable.
                Assert.Throws<HPAssetFailedException>(() => domain.DoCallBack(CreateManager));
            }
            finally
            {
                // AssetHome is restored whether or not the assertion held.
                AppDomain.Unload(domain);
                RegistryHelper.WriteReg(RegPath, "AssetHome", Home);
            }
        }

        private static void CreateManager()
        {
            new ActiveCheckManager();
        }

        [Fact]
        public void HPAssetInventoryWritesInventoryXml()
        {
            // The file goes to the temp folder and is deleted before the assertions, so a failure
            // leaves no file behind.
            string xmlout = Path.Combine(Path.GetTempPath(), "aclm_inventory_test.xml");
            manager.HPAssetInventory(Path.Combine(Home, "XMLConfig_SYSID.ini"), xmlout);
            XElement inventory = XDocument.Load(xmlout).Root;
            File.Delete(xmlout);
            Assert.Equal("8434", inventory.Element("SysID").Value);
            Assert.Equal("x64", inventory.Element("Architecture").Value);
            Assert.Equal("Notebook", inventory.Element("CpcMachineType").Value);
        }

        [Fact]
        public void UpdateAppRelaysWorkerAndUnloadsItsDomain()
        {
            // Snapshot of the per-run folders under temp\ACLM; the job must leave no new one after
            // it returns.
            string[] before = ProxyFolders();
            manager.UpdateApp();
            List<ACLMProgressChangedEventArgs> progress = Progress("UpdateApp");
            Assert.Equal(100, progress.Last().ProgressPercentage);
            Assert.All(progress, e => Assert.StartsWith("Updating applications", e.ACLMEventDetails));
            ACLMCompletedEventArgs completed = Assert.Single(Completions("UpdateApp"));
            Assert.False(completed.Cancelled);
            Assert.Null(completed.Error);
            // The job must also leave 100 in the registry value Progress.
            Assert.Equal("100", RegistryHelper.ReadReg(RegPath, "Progress"));
            Assert.Empty(ProxyFolders().Except(before));
        }

        [Fact]
        public void UpdateObjRelaysWorker()
        {
            manager.UpdateObj();
            Assert.Equal(100, Progress("UpdateObj").Last().ProgressPercentage);
            Assert.False(Assert.Single(Completions("UpdateObj")).Cancelled);
            // Events of one job must not be tagged with another job's name.
            Assert.Empty(Progress("UpdateApp"));
            Assert.Equal("100", RegistryHelper.ReadReg(RegPath, "Progress"));
        }

        [Fact]
        public void DetectRelaysWorker()
        {
            manager.Detect();
            Assert.Equal(100, Progress("Detect").Last().ProgressPercentage);
            Assert.StartsWith("Detecting updates", Progress("Detect").Last().ACLMEventDetails);
            Assert.False(Assert.Single(Completions("Detect")).Cancelled);
            Assert.Equal("100", RegistryHelper.ReadReg(RegPath, "Progress"));
        }

        [Fact]
        public void UpdateAndDetectScalesThePhasesAndCompletesOnce()
        {
            manager.UpdateAndDetect();
            List<int> overall = Progress("UpdateAndDetect").Select(e => e.ProgressPercentage).ToList();
            // Sorting must leave the list unchanged, so overall progress never goes back when the
            // combined job moves from one phase to the next; 25 and 50 must be among the scaled
            // percentages.
            Assert.Equal(overall.OrderBy(p => p), overall);
            Assert.Contains(25, overall);
            Assert.Contains(50, overall);
            Assert.Equal(100, overall.Last());
            Assert.False(Assert.Single(Completions("UpdateAndDetect")).Cancelled);
            Assert.Equal("100", RegistryHelper.ReadReg(RegPath, "Progress"));
        }

        [Fact]
        public void AsyncJobCancelledAfterFirstProgressStopsEarly()
        {
            // Subscribed after the constructor's recorder, so the 0% event is recorded before the
            // cancel is sent and must stay the only progress event.
            manager.UpdateObjProgressChanged += (sender, e) => manager.UpdateObjAsyncCancel();
            manager.UpdateObjAsync();
            Assert.True(WaitForCompletion("UpdateObj").Cancelled);
            Assert.Single(Progress("UpdateObj"));
        }

        [Fact]
        public void UpdateAndDetectAsyncCancelledInFirstPhaseRunsNoDetect()
        {
            // Cancelling the combined job from its first phase's progress must end that phase
            // cancelled and start neither UpdateObj nor Detect.
            manager.UpdateAppProgressChanged += (sender, e) => manager.UpdateAndDetectAsyncCancel();
            manager.UpdateAndDetectAsync();
            Assert.True(WaitForCompletion("UpdateAndDetect").Cancelled);
            Assert.True(Assert.Single(Completions("UpdateApp")).Cancelled);
            Assert.Empty(Progress("UpdateObj"));
            Assert.Empty(Progress("Detect"));
            Assert.Single(Completions("UpdateAndDetect"));
        }

        [Fact]
        public void JobStartedWhileOneRunsIsRefused()
        {
            Action[] starts = { manager.UpdateApp, manager.UpdateAppAsync, manager.UpdateObj, manager.UpdateObjAsync,
                                manager.Detect, manager.DetectAsync, manager.UpdateAndDetect, manager.UpdateAndDetectAsync };
            // FileShare.None makes SemHelper.CheckState see the semaphore as held by a running
            // job.
            using (new FileStream(ACLMConstants.ACLMRunningSemFileConstant, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                foreach (Action start in starts)
                {
                    // Each start, synchronous or async, must throw at once instead of reporting
                    // through a completion.
                    Assert.Throws<ACLMAlreadyRunningException>(start);
                }
            }
            // No refused start may raise any event.
            Assert.Empty(events);
        }

        /// <summary>
        /// The cases are a working worker refused for its missing signature, a class absent from a
        /// signed assembly, and a type that is not a worker.
        /// </summary>
        [Theory]
        [InlineData("Tests.dll", "IXVEVO.ActiveCheckLocalMode.Tests.UnsignedWorker", "couldn't be loaded")]
        [InlineData("IXVEVO.ActiveCheckLocalMode.Stubs.dll", "IXVEVO.ActiveCheckLocalMode.Stubs.NoSuchWorker", "couldn't be loaded")]
        // Not a worker: its proxy does not compile, and the compiler's errors are reported.
        [InlineData("IXVEVO.ActiveCheckLocalMode.Stubs.dll", "IXVEVO.ActiveCheckLocalMode.ServiceFacade.HPAsset", "Dynamic Compiliation Errors")]
        public void WorkerThatCannotBeLoadedFailsTheJob(string assemblyName, string className, string reason)
        {
            WithWorker(assemblyName, className, () =>
            {
                // The synchronous call throws, wrapping the setup failure in
                // UpdatingFailedException.
                UpdatingFailedException failure = Assert.Throws<UpdatingFailedException>(() => manager.UpdateApp());
                Assert.IsType<InitializationException>(failure.InnerException);
                // The async call does not throw; the same failure arrives as the Detect
                // completion's error, with the reason in its message.
                manager.DetectAsync();
                Exception error = WaitForCompletion("Detect").Error;
                Assert.IsType<InitializationException>(error);
                Assert.Contains(reason, error.Message);
                // The failed UpdateApp must have raised no progress.
                Assert.Empty(Progress("UpdateApp"));
            });
        }

        [Fact]
        public void WorkerWhoseProxyCompilesWithWarningsRuns()
        {
            // Using an obsolete worker class gives the proxy's compilation warnings but no error.
            CompilerParameters parameters = new CompilerParameters(new[] { Path.Combine(Home, "IXVEVO.ActiveCheckLocalMode.Stubs.dll"),
                Path.Combine(Home, "IXVEVO.ActiveCheckLocalMode.ServiceFacade.dll") }, Path.Combine(Home, "ObsoleteWorker.dll"));
            // Signs the assembly with ACLM.snk, since FileValidator only accepts the public key
            // token of the ServiceFacade assembly.
            parameters.CompilerOptions = "-keyfile:" + Path.Combine(Home, "ACLM.snk");
            // Warnings alone leave HasErrors false, and loading the worker must tolerate them.
            Assert.False(CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(parameters,
                "namespace Legacy { [System.Obsolete] public class ObsoleteWorker : IXVEVO.ActiveCheckLocalMode.Stubs.UpdateWorker { } }").Errors.HasErrors);
            WithWorker("ObsoleteWorker.dll", "Legacy.ObsoleteWorker", () => manager.UpdateApp());
            Assert.Null(Assert.Single(Completions("UpdateApp")).Error);
        }

        /// <summary>
        /// Runs job with every ImplementClass of ACLMConfig.xml set to the given worker, then
        /// restores the shipped config.
        /// </summary>
        private static void WithWorker(string assemblyName, string className, Action job)
        {
            // The raw text is kept and written back in finally, so even a failing job leaves the
            // shipped config in place.
            string config = Path.Combine(Home, "ACLMConfig.xml");
            string shipped = File.ReadAllText(config);
            try
            {
                XDocument document = XDocument.Load(config);
                // Every child of the root must have an ImplementClass element, or
                // SetAttributeValue is called on null; setting all of them makes update and detect
                // jobs use the same worker.
                foreach (XElement implementClass in document.Root.Elements().Select(element => element.Element("ImplementClass")))
                {
                    implementClass.SetAttributeValue("AssemblyName", assemblyName);
                    implementClass.SetAttributeValue("ClassName", className);
                }
                document.Save(config);
                job();
            }
            finally
            {
                File.WriteAllText(config, shipped);
            }
        }

        private static void DeleteRegValues(params string[] names)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + RegPath))
            {
                foreach (string name in names)
                {
                    // The false argument makes an absent value a no-op instead of an exception.
                    key.DeleteValue(name, false);
                }
            }
        }

        private void Record(string job, EventArgs e)
        {
            lock (events)
            {
                events.Add(new KeyValuePair<string, EventArgs>(job, e));
                // Remembering the raising thread lets WaitForCompletion join it.
                if (e is ACLMCompletedEventArgs)
                {
                    // The job's own thread raises the completion and then unloads the worker.
                    jobThread = Thread.CurrentThread;
                }
            }
        }

        private List<ACLMProgressChangedEventArgs> Progress(string job)
        {
            return Events<ACLMProgressChangedEventArgs>(job);
        }

        private List<ACLMCompletedEventArgs> Completions(string job)
        {
            return Events<ACLMCompletedEventArgs>(job);
        }

        private List<T> Events<T>(string job) where T : EventArgs
        {
            lock (events)
            {
                // Progress and completion events share the job's key, so OfType separates them.
                return events.Where(e => e.Key == job).Select(e => e.Value).OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Waits for an async job's completion and for its thread to finish cleaning up.
        /// </summary>
        private ACLMCompletedEventArgs WaitForCompletion(string job)
        {
            // Polls for up to 60 seconds, since the completion arrives on the job's thread.
            Assert.True(SpinWait.SpinUntil(() => Completions(job).Count > 0, 60000), job + " did not complete");
            // Joined outside the lock, since the job's thread may still record a later event.
            Thread thread;
            lock (events)
            {
                thread = jobThread;
            }
            // Joining makes the next test start only after the job's thread, and the worker domain
            // it unloads, are gone.
            thread.Join();
            return Completions(job).Last();
        }

        private static string[] ProxyFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "ACLM");
            // A missing root folder counts as no folders.
            return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
        }
    }
}
