// STAND-IN for the update engine, whose workers really update applications and data drivers and
// detect updates; it is not rebuilt here. UpdateWorker and DetectWorker only walk through the
// steps of a job as the engine reports them, so that ACLM can run, relay and cancel a job.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;

namespace IXVEVO.ActiveCheckLocalMode.Stubs
{
    public abstract class StubWorker
    {
        /// <summary>
        /// Pause between two progress steps.
        /// </summary>
        private const int StepMilliseconds = 200;

        /// <summary>
        /// Holds the running semaphore while it reports progress from 0 to 100, stops early when
        /// the registry's cancel marker is set, then releases the semaphore and completes.
        /// </summary>
        protected void Run(string task, EventHandler<ACLMProgressChangedEventArgs> progressChanged, EventHandler<ACLMCompletedEventArgs> completed)
        {
            bool cancelled = false;
            using (new FileStream(ACLMConstants.ACLMRunningSemFileConstant, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                for (int percent = 0; percent <= 100; percent += 25)
                {
                    if (percent > 0)
                    {
                        Thread.Sleep(StepMilliseconds);
                    }
                    if (RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel") == "true")
                    {
                        cancelled = true;
                        break;
                    }
                    if (progressChanged != null)
                    {
                        string details = "[" + Process.GetCurrentProcess().Id + "] - " + task + " " + percent + "%";
                        progressChanged(this, new ACLMProgressChangedEventArgs(details, percent, null));
                    }
                }
            }
            if (completed != null)
            {
                completed(this, new ACLMCompletedEventArgs(null, cancelled, null));
            }
        }

        protected static void RunInBackground(ThreadStart job)
        {
            Thread thread = new Thread(job);
            thread.IsBackground = true;
            thread.Start();
        }
    }

    public class UpdateWorker : StubWorker, IUpdate
    {
        public event EventHandler<ACLMProgressChangedEventArgs> UpdateAppProgressChanged;
        public event EventHandler<ACLMCompletedEventArgs> UpdateAppCompleted;
        public event EventHandler<ACLMProgressChangedEventArgs> UpdateObjProgressChanged;
        public event EventHandler<ACLMCompletedEventArgs> UpdateObjCompleted;

        public void UpdateApp()
        {
            Run("Updating applications", UpdateAppProgressChanged, UpdateAppCompleted);
        }

        public void UpdateObj()
        {
            Run("Updating data drivers", UpdateObjProgressChanged, UpdateObjCompleted);
        }

        public void UpdateAppAsync()
        {
            RunInBackground(UpdateApp);
        }

        public void UpdateObjAsync()
        {
            RunInBackground(UpdateObj);
        }
    }

    public class DetectWorker : StubWorker, IDetect
    {
        public event EventHandler<ACLMProgressChangedEventArgs> DetectProgressChanged;
        public event EventHandler<ACLMCompletedEventArgs> DetectCompleted;

        public void Detect()
        {
            Run("Detecting updates", DetectProgressChanged, DetectCompleted);
        }

        public void DetectAsync()
        {
            RunInBackground(Detect);
        }
    }
}
