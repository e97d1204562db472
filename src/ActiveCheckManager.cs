using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;


namespace IXVEVO.ActiveCheckLocalMode.SessionManager
{
    /// <summary>       
    /// Activecheck application, can check update rollup.
    /// </summary>
    public class ActiveCheckManager : MarshalByRefObject,
        IActiveCheckManager, IDetect, IUpdate
    {
        /// <summary>
        /// Progress scale factor for the current phase. pos is the offset added after scaling.
        /// </summary>
        private float weight = 0.25f;
        private int pos = 0;
        /// <summary>
        /// Static, so a cancel through any instance affects every instance in the process.
        /// </summary>
        private static bool cancelled = false;
        private bool detectFlag = false;

        #region Events
        /// <summary>
        /// Fired when the progress of the update operation is changed.
        /// </summary>
        public event EventHandler<ACLMProgressChangedEventArgs> UpdateAppProgressChanged;

        /// <summary>
        /// Fired when the update operation is completed.
        /// </summary>
        public event EventHandler<ACLMCompletedEventArgs> UpdateAppCompleted;

        /// <summary>
        /// Fired when the progress of the update operation is changed.
        /// </summary>
        public event EventHandler<ACLMProgressChangedEventArgs> UpdateObjProgressChanged;

        /// <summary>
        /// Fired when the update operation is completed.
        /// </summary>
        public event EventHandler<ACLMCompletedEventArgs> UpdateObjCompleted;

        /// <summary>
        /// Fired when the progress of the detect operation is changed.
        /// </summary>
        public event EventHandler<ACLMProgressChangedEventArgs> DetectProgressChanged;

        /// <summary>
        /// Fired when the detect operation is completed.
        /// </summary>
        public event EventHandler<ACLMCompletedEventArgs> DetectCompleted;

        /// <summary>
        /// Fired when the progress of the UpdateAndDetect operation is changed.
        /// </summary>
        public event EventHandler<ACLMProgressChangedEventArgs> UpdateAndDetectProgressChanged;

        /// <summary>
        /// Fired when the UpdateAndDetect operation is completed.
        /// </summary>
        public event EventHandler<ACLMCompletedEventArgs> UpdateAndDetectCompleted;
        #endregion

        #region IUpdate Members
        /// <summary>
        /// Application update operation.
        /// </summary>
        public void UpdateAppAsync()
        {
            // Refuses to start while the shared semaphore shows a job running, and throws so the
            // caller sees the refusal at once.
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] UpdateAppAsync - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            // Clears the cancel flag and registry state before the thread starts, so a cancel from
            // an earlier job cannot stop this one.
            Reset();
            Thread workThread = new Thread(UpdateAppAsyncCore);
            // A background thread does not keep the process alive after the foreground threads
            // end.
            workThread.IsBackground = true;
            // Copies the caller's cultures so the worker formats and localises the same way as the
            // caller.
            workThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            workThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            workThread.Start();
        }

        /// <summary>
        /// Data driver update operation.
        /// </summary>
        public void UpdateObjAsync()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] UpdateObjAsync - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            Thread workThread = new Thread(UpdateObjAsyncCore);
            workThread.IsBackground = true;
            workThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            workThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            workThread.Start();
        }

        /// <summary>
        /// Synchronous application update operation.
        /// </summary>
        public void UpdateApp()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] Detect - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            // Synchronous single jobs map progress one-to-one.
            weight = 1f;
            pos = 0;
            UpdateAppCore();
        }

        /// <summary>
        /// Synchronous data driver update operation.
        /// </summary>
        public void UpdateObj()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] Detect - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            weight = 1f;
            pos = 0;
            UpdateObjCore();
        }
        #endregion

        #region IDetect Members
        /// <summary>
        /// Detect update operation
        /// </summary>
        public void DetectAsync()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] DetectAsync - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            Thread workThread = new Thread(DetectAsyncCore);
            workThread.IsBackground = true;
            workThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            workThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            workThread.Start();
        }

        /// <summary>
        /// Synchronous detect update operation.
        /// </summary>
        public void Detect()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] Detect - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            weight = 1f;
            pos = 0;
            DetectCore();
        }
        #endregion

        #region UpdateAndDetect Members
        /// <summary>
        /// Update and detect operation.
        /// </summary>
        public void UpdateAndDetectAsync()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] UpdateAndDetectAsync - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            Thread workThread = new Thread(UpdateAndDetectAsyncCore);
            workThread.IsBackground = true;
            workThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            workThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            workThread.Start();
        }

        /// <summary>
        /// Synchronous update and detect operation.
        /// </summary>
        public void UpdateAndDetect()
        {
            if (CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
            {
                LogUtil.LogErr("[   Aborted] Detect - as one IXVEVO Active Check Local Mode job already running.");
                throw new ACLMAlreadyRunningException("One IXVEVO Active Check Local Mode job already running.");
            }
            Reset();
            // Restores the UpdateAndDetect scaling, which the Core method then moves on per phase.
            weight = 0.25f;
            pos = 0;
            UpdateAndDetectCore();
        }
        #endregion

        /// <summary>
        /// Query the asset inventory into the given xml file.
        /// </summary>
        /// <param name="ini">ini.</param>
        /// <param name="xmlout">xmlout.</param>
        public void HPAssetInventory(string ini, string xmlout)
        {
            GetTelemetry(ini, xmlout);
        }

        #region Cancel Members
        /// <summary>
        /// Application update operation cancellation.
        /// </summary>
        public void UpdateAppAsyncCancel()
        {
            Cancel();
        }

        /// <summary>
        /// Data driver update operation cancellation.
        /// </summary>
        public void UpdateObjAsyncCancel()
        {
            Cancel();
        }

        /// <summary>
        /// Detect update operation cancellation.
        /// </summary>
        public void DetectAsyncCancel()
        {
            Cancel();
        }

        /// <summary>
        /// UpdateAndDetect update operation cancellation.
        /// </summary>
        public void UpdateAndDetectAsyncCancel()
        {
            Cancel();
        }  
        #endregion

        #region Event Handlers
        /// <summary>
        /// Event Update App Progress Changed.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">ACLMProgressChangedEventArgs.</param>
        private void OnUpdateAppProgressChanged(object sender, ACLMProgressChangedEventArgs e)
        {
            // The registry progress is written only when someone is subscribed to the event.
            if (UpdateAppProgressChanged != null)
            {
                //Format event argument details to remove process PID infomation.
                UpdateAppProgressChanged(this, FormatEventArgs(e));
                // The raw percentage is stored, not the formatted event value.
                SetRegProgressValue(e.ProgressPercentage);
            }
        }

        /// <summary>
        /// Event update app completed
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">asyncCompletedEventArgs.</param>
        private void OnUpdateAppCompleted(object sender, ACLMCompletedEventArgs e)
        {
            if (UpdateAppCompleted != null)
            {
                UpdateAppCompleted(this, e);
                // Clears the registry cancel marker once the completion is delivered. It is left
                // set when nobody is subscribed.
                RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel", "false");
            }
        }

        /// <summary>
        /// Event Update Obj Progress Changed.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">ACLMProgressChangedEventArgs.</param>
        private void OnUpdateObjProgressChanged(object sender, ACLMProgressChangedEventArgs e)
        {
            if (UpdateObjProgressChanged != null)
            {
                UpdateObjProgressChanged(this,FormatEventArgs(e));
                SetRegProgressValue(e.ProgressPercentage);
            }
        }

        /// <summary>
        /// Event update obj completed
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">asyncCompletedEventArgs.</param>
        private void OnUpdateObjCompleted(object sender, ACLMCompletedEventArgs e)
        {
            if (UpdateObjCompleted != null)
            {
                UpdateObjCompleted(this, e);
                RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel", "false");
            }
        }

        /// <summary>
        /// Event detect progress changed.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">ACLMProgressChangedEventArgs.</param>
        private void OnDetectProgressChanged(object sender, ACLMProgressChangedEventArgs e)
        {
            if (DetectProgressChanged != null)
            {
                DetectProgressChanged(this, FormatEventArgs(e));
                SetRegProgressValue(e.ProgressPercentage);
            }
        }

        /// <summary>
        /// Event detect completed.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">ACLMCompletedEventArgs.</param>
        private void OnDetectCompleted(object sender, ACLMCompletedEventArgs e)
        {
            if (DetectCompleted != null)
            {
                DetectCompleted(this, e);
                RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel", "false");
            }
        }

        /// <summary>
        /// Event update and detect progress changed.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">ACLMProgressChangedEventArgs.</param>
        private void OnUpdateAndDetectProgressChanged(object sender, ACLMProgressChangedEventArgs e)
        {
            //Send Progress event
            if (UpdateAndDetectProgressChanged != null)
            {
                // Maps a worker's 0-100 progress into the combined range. App covers 0-25, Obj
                // covers 25-50 and Detect covers 50-100. For example, Obj at 40% gives 25 + 40 *
                // 0.25 = 35, and Detect at 60% gives 50 + 60 * 0.5 = 80. The int cast truncates
                // any fraction. For single jobs weight is 1 and pos is 0, so the value passes
                // through unchanged.
                ACLMProgressChangedEventArgs eFormat = new ACLMProgressChangedEventArgs(e.ACLMEventDetails, (int)(pos + e.ProgressPercentage * weight), e.UserState);
                UpdateAndDetectProgressChanged(this, eFormat);
                // The registry holds the scaled value, so readers see the overall progress rather
                // than the current phase's.
                SetRegProgressValue(eFormat.ProgressPercentage);
            }
        }

        /// <summary>
        /// Event UpdateAndDetect Completed.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">AsyncCompletedEventArgs.</param>
        private void OnUpdateAndDetectCompleted(object sender, ACLMCompletedEventArgs e)
        {
            if (UpdateAndDetectCompleted != null)
            {
                UpdateAndDetectCompleted(this, e);
                RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel", "false");
            }
        }
        #endregion

        /// <summary>
        /// Set progress value to registry.
        /// </summary>
        /// <param name="progress">progress.</param>
        private void SetRegProgressValue(int progress)
        {
            // A registry failure is only logged, so progress reporting never aborts the job.
            try
            {
                RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Progress", progress.ToString());
            }
            catch(Exception ex)
            {
                LogUtil.LogErr(string.Format("Failed to write progress into registry, ex: {0}", ex.Message));
            }
        }      

        /// <summary>
        /// UpdateDetail for Obj or App.
        /// </summary>
        /// <param name="category">category, can be obj or app.</param>
        private void UpdateDetail(string category)
        {
            IUpdate workerUp = null;
            try
            {
                LogUtil.LogMsg("Generate worker");
                workerUp = GenerateUpdateWorker();
                LogUtil.LogMsg("update worker=" + workerUp);
                switch (category)
                {
                    case "Obj":
                        workerUp.UpdateObjProgressChanged += OnUpdateObjProgressChanged;
                        // The same worker progress also goes to the combined handler, so an
                        // UpdateAndDetect subscriber sees the App and Obj phases scaled into its
                        // range.
                        workerUp.UpdateObjProgressChanged += OnUpdateAndDetectProgressChanged;
                        workerUp.UpdateObjCompleted += OnUpdateObjCompleted;
                        LogUtil.LogMsg("UpdateObj");
                        workerUp.UpdateObj();
                        LogUtil.LogMsg("finish UpdateObj");
                        break;
                    case "App":
                        workerUp.UpdateAppProgressChanged += OnUpdateAppProgressChanged;
                        workerUp.UpdateAppProgressChanged += OnUpdateAndDetectProgressChanged;
                        workerUp.UpdateAppCompleted += OnUpdateAppCompleted;
                        workerUp.UpdateApp();
                        break;
                }
            }
            catch(Exception ex)
            {
                // Any failure is rethrown as UpdatingFailedException, keeping the original as the
                // inner exception.
                LogUtil.LogErr("[        Fatal] Can not perform update job, reason:" + ex.Message);
                //IMPORTANT:have to transfer the exception to a specific one, avoid remoting issue, and cannot get out exception the client.
                throw new UpdatingFailedException("Failed to perform update.", ex);
            }
            finally
            {
                // Runs on success and on failure, and can block up to 60 seconds while the running
                // semaphore is held.
                UnloadDynamicAppDomain(workerUp);
            }
        }

        /// <summary>
        /// Cancel by setting registry entry.
        /// </summary>
        private void Cancel()
        {
			// The registry marker lets other processes see the cancel. The static field is read by
			// UpdateAndDetectCore between phases.
			RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel", "true");
            cancelled = true;
        }

        public ActiveCheckManager()
        {
            InitRegItem();
        }

        /// <summary>
        /// Init registry item from ini file
        /// </summary>
        private void InitRegItem()
        {
            // The constructor fails when the asset home path is empty, because all machine
            // identity comes from that component.
            if (string.IsNullOrEmpty(ACLMConstants.AssetHomeConstant))
            {
                throw new HPAssetFailedException("HPAsset has not been installed, ACLM will depend on this component.");
            }

            try
            {
                //ini path
                string ini = PathHelper.Combine(ACLMConstants.AssetHomeConstant, "XMLConfig_SYSID.ini");
                //tmp xml path
                string xmlout = PathHelper.Combine(ACLMConstants.AssetHomeConstant, "hpasset_" + DateTime.Now.Ticks + ".xml");
                //define the telemetry item.
                if (string.IsNullOrEmpty(RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "SysID")) ||
                    string.IsNullOrEmpty(RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "Architecture")) ||
                    string.IsNullOrEmpty(RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "CpcMachineType")))
                {
                    //query the telemetry across hp asset.
                    if (!File.Exists(xmlout))
                    {
                        HPAssetInventory(ini, xmlout);
                    }

                    if (string.IsNullOrEmpty(RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "SysID")))
                    {
                        string sysid = HPAsset.HPAssetGetSysId(xmlout);
                        //set sysid registry.
                        RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "SysID", sysid);
                    }

                    if (string.IsNullOrEmpty(RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "Architecture")))
                    {
                        string architecture = HPAsset.HPAssetGetArchitecture(xmlout);
                        //set architecture registry.
                        RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Architecture", architecture);
                    }

                    if (string.IsNullOrEmpty(RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "CpcMachineType")))
                    {
                        string machineType = HPAsset.HPAssetGetCpcMachineType(xmlout);
                        //set cpc type registry.
                        RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "CpcMachineType", machineType);
                    }
                }

                // The temporary inventory file is removed whether or not a scan ran.
                if (File.Exists(xmlout))
                {
                    File.Delete(xmlout);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the asset calls, surfaces as
                // InitializationException, with the cause kept as the inner exception.
                throw new InitializationException("Failed to initialize registry items", ex);
            }
        }

        /// <summary>
        /// Query the telemetry through the asset API and release it afterwards.
        /// </summary>
        /// <param name="ini">ini.</param>
        /// <param name="xmlout">xmlout.</param>
        private void GetTelemetry(string ini, string xmlout)
        {
            try
            {
                // Release runs in finally, so it is called even if Init or Inventory throws.
                HPAsset.HPAssetInit();
                HPAsset.HPAssetInventory(ini, xmlout);
            }
            finally
            {
               HPAsset.HPAssetRelease();
            }
        }

        /// <summary>
        /// UpdateAppCore Core workload.
        /// </summary>
        private void UpdateAppCore()
        {
            UpdateDetail("App");
        }

        /// <summary>
        /// UpdateAppAsyncCore
        /// </summary>
        private void UpdateAppAsyncCore()
        {
            weight = 1;
            pos = 0;
            try
            {
                // The Core method is called directly, so a cancel made before this thread runs is
                // not reset again.
                UpdateAppCore();
            }
            catch (Exception ex)
            {
                // Errors on the worker thread cannot reach the caller, so they are reported as a
                // completion with the exception and cancelled set to false.
                ACLMCompletedEventArgs e = new ACLMCompletedEventArgs(ex, false, null);
                OnUpdateAppCompleted(this, e);
            }
        }

        /// <summary>
        /// UpdateObjCore Core workload.
        /// </summary>
        private void UpdateObjCore()
        {
            UpdateDetail("Obj");
        }

        /// <summary>
        /// UpdateObjAsyncCore
        /// </summary>
        private void UpdateObjAsyncCore()
        {
            weight = 1;
            pos = 0;
            try
            {
                UpdateObjCore();
            }
            catch (Exception ex)
            {
                ACLMCompletedEventArgs e = new ACLMCompletedEventArgs(ex, false, null);
                OnUpdateObjCompleted(this, e);
            }
        }

        /// <summary>
        /// DetectCore Core workload.
        /// </summary>
        private void DetectCore()
        {
            IDetect workerDe = null;
            try
            {
                // Set before the worker exists, so a cancel during Detect is not reported a second
                // time by UpdateAndDetectAsyncCore.
                detectFlag = true;
                workerDe = GenerateDetectWorker();
                workerDe.DetectProgressChanged += OnDetectProgressChanged;
                workerDe.DetectProgressChanged += OnUpdateAndDetectProgressChanged;
                workerDe.DetectCompleted += OnDetectCompleted;
                // The Detect worker's completion doubles as the completion of the whole
                // UpdateAndDetect run.
                workerDe.DetectCompleted += OnUpdateAndDetectCompleted;
                workerDe.Detect();
            }
            finally
            {
                UnloadDynamicAppDomain(workerDe);
            }
        }

        /// <summary>
        /// DetectAsyncCore
        /// </summary>
        private void DetectAsyncCore()
        {
            weight = 1;
            pos = 0;
            try
            {
                DetectCore();
            }
            catch (Exception ex)
            {
                ACLMCompletedEventArgs e = new ACLMCompletedEventArgs(ex, false, null);
                OnDetectCompleted(this, e);
            }
        }

        /// <summary>
        /// UpdateAndDetectCore Core workload.
        /// </summary>
        private void UpdateAndDetectCore()
        {            
            // Cancellation is only checked between phases. A phase that has already started runs
            // until its worker returns.
            if(!cancelled)
                UpdateDetail("App");
            // pos and weight must move only between phases. Moving them earlier would shift
            // progress events that are still arriving from the phase before.
            pos = 25;
            if(!cancelled)
                UpdateDetail("Obj");
            pos = 50;
            // Detect gets the remaining half of the scale, so 50 + 100 * 0.5 ends exactly at 100.
            weight = 0.5f;
            if(!cancelled)
                DetectCore();
        }

        /// <summary>
        /// UpdateAndDetectAsyncCore
        /// </summary>
        private void UpdateAndDetectAsyncCore()
        {
            weight = 0.25f;
            pos = 0;
            try
            {
                UpdateAndDetectCore();
                // Only DetectCore wires a worker into OnUpdateAndDetectCompleted. When a cancel
                // stopped the run before Detect started, nothing else raises the completion, so a
                // cancelled completion is raised here.
                if (cancelled == true && detectFlag == false)
                {
                    ACLMCompletedEventArgs eArgs = new ACLMCompletedEventArgs(null, true, null);
                    OnUpdateAndDetectCompleted(this, eArgs);
                }
            }
            catch(Exception ex)
            {
                ACLMCompletedEventArgs e = new ACLMCompletedEventArgs(ex, false, null);
                OnUpdateAndDetectCompleted(this, e);
            }
        }

        private string GetFullPathforGAC(string strongName)
        {
            string path = "";
            //load the strong name dll to app domain, and get the location--fullpath in the GAC.
            try
            {
                // Loading the assembly by strong name resolves its file location.
                path = System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(strongName)).Location;
            }
            catch (Exception ex)
            {
                // The cause goes on with the exception, since an empty path would only fail later.
                throw new InitializationException("The assembly: " + strongName + " couldn't be loaded.", ex);
            }
            return path;
        }

        private void Reset()
        {
            cancelled = false;
            detectFlag = false;
            SetRegProgressValue(0);
            RegistryHelper.WriteReg("MellaDor\\CPSS8\\ActiveCheck", "Cancel", "false");
        }

        private string GetAssemblyFileByName(string name)
        {
            string strFile = "";
            // Names that carry a PublicKeyToken are treated as strong names and resolved through
            // loading. Anything else is taken as a file relative to the ACLM home.
            if (!string.IsNullOrEmpty(name) && name.Contains("PublicKeyToken"))
            {
                strFile = GetFullPathforGAC(name);
            }
            else
            {
                strFile = PathHelper.Combine(ACLMConstants.ACLMHomeConstant, name);
            }
            return strFile;
        }

        /// <summary>
        /// Unload the dynamic app domain once no job is running, waiting at most 60 seconds.
        /// </summary>
        /// <param name="obj">the obj which created by the dyn app domain.</param>
        private void UnloadDynamicAppDomain(object obj)
        {
            // Polls once a second for up to 60 tries, roughly 60 seconds. On timeout the domain is
            // left loaded and only a message is logged.
            int retry = 60;

            do
            {
                // Unloads only once the running semaphore is clear.
                if (!CheckAlreadyRunning(ACLMConstants.ACLMRunningSemFileConstant))
                {
                    //unload the appdomain
                    ProxyManager.UnloadDynamicAppDomain(obj);
                    return;
                }
                Thread.Sleep(1000);
                //retry for 60 seconds.
            } while (--retry > 0);

            LogUtil.LogMsg("[    Fatal] UnloadDynamicAppDomain - failed to unload due to timeout(exceeds 60 seconds).");
        }

        /// <summary>
        /// Check weather if the app has already running, by checking the given semaphore.
        /// </summary>
        /// <returns>True if already run, else false.</returns>
        private bool CheckAlreadyRunning(string sem)
        {
            return SemHelper.CheckState(sem);
        }

        private IUpdate GenerateUpdateWorker()
        {
            IUpdate worker = null;

            try
            {
                LogUtil.LogMsg("Begin GenerateUpdateWorker");
                string implementAssemblyName = GetAssemblyFileByName(XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Update/ImplementClass", "AssemblyName"));
                string implementClassName = XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Update/ImplementClass", "ClassName");
                string proxyAssemblyName = GetAssemblyFileByName(XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Update/Interface", "AssemblyName"));
                string proxyClassName = XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Update/Interface", "ClassName");
                // The implementation and proxy types are read from the config file under
                // Update/ImplementClass and Update/Interface.
                worker = (IUpdate)ProxyManager.GenerateProxy(implementAssemblyName, implementClassName, proxyAssemblyName, proxyClassName);
            }
            catch (TypeInitializationException ex)
            {
                LogUtil.LogErr("ACLM cannot continue due to bad initialization from registry or configuration file. Message is: " + ex.Message);
                //IMPORTANT:have to transfer the exception to a specific one, avoid remoting issue, and cannot get out exception the client.
                throw new InitializationException("Fatal error. ACLM cannot continue due to bad initialization from registry or configuration file.");
            }
            catch (NullReferenceException ex)
            {
                LogUtil.LogErr("ACLM cannot continue due to null exception. Message is: " + ex.Message);
                //IMPORTANT:have to transfer the exception to a specific one, avoid remoting issue, and cannot get out exception the client.
                throw new InitializationException("Fatal error. ACLM cannot continue due to bad initialization from registry or configuration file.");
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("ACLM cannot continue. Message is: " + ex.Message);
                //IMPORTANT:have to transfer the exception to a specific one, avoid remoting issue, and cannot get out exception the client.
                throw new InitializationException("Fatal error. ACLM cannot continue due to bad initialization from registry or configuration file.");
            }

            return worker;
        }

        private IDetect GenerateDetectWorker()
        {
            IDetect worker = null;

            try
            {
                string implementAssemblyName = GetAssemblyFileByName(XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Detect/ImplementClass", "AssemblyName"));
                string implementClassName = XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Detect/ImplementClass", "ClassName");
                string proxyAssemblyName = GetAssemblyFileByName(XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Detect/Interface", "AssemblyName"));
                string proxyClassName = XmlHelper.GetValue(ACLMConstants.ACLMConfigFileConstant, "Detect/Interface", "ClassName");
                // Only TypeInitializationException is translated here. Other exceptions from
                // building the proxy propagate unchanged.
                worker = (IDetect)ProxyManager.GenerateProxy(implementAssemblyName, implementClassName, proxyAssemblyName, proxyClassName);
            }
            catch (TypeInitializationException ex)
            {
                LogUtil.LogErr("ACLM cannot continue due to bad initialization from registry or configuration file. Message is: " + ex.Message);
                //IMPORTANT:have to transfer the exception to a specific one, avoid remoting issue, and cannot get out exception the client.
                throw new InitializationException("Fatal error. ACLM cannot continue due to bad initialization from registry or configuration file.");
            }

            return worker;
        }
        /// <summary>
        /// Format eventargs to remove PID.
        /// </summary>
        /// <param name="e">event argument.</param>
        /// <returns>ACLMProgressChangedEventArgs.</returns>
        private ACLMProgressChangedEventArgs FormatEventArgs(ACLMProgressChangedEventArgs e)
        {
            // Strips a leading "[digits] - " prefix. For example, "[1234] - Copying" becomes
            // "Copying". Text without the prefix is unchanged.
            return new ACLMProgressChangedEventArgs(Regex.Replace(e.ACLMEventDetails, @"^\[\d+\] - ", ""), e.ProgressPercentage, e.UserState);
        }
    }
}
