/*
 * Creates proxy objects that run in their own application domain, and later removes those domains
 * and their files. GenerateProxy copies the needed assembly directories into a fresh directory
 * under a shared temp root and creates a domain based there. It registers the domain under a new
 * key and has a ProxyGenerator inside that domain compile and instantiate the proxy; the key is
 * stored on the proxy through ISupportUnloading. UnloadDynamicAppDomain later reads that key to
 * unload the domain and delete its directory. Registering and unloading both sweep the temp root
 * for directories that no registered domain or held lock file claims.
 */
using System;
using System.Security.Policy;
using System.Reflection;
using System.IO;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;

namespace IXVEVO.ActiveCheckLocalMode.SessionManager
{
    internal class ProxyManager
    {
        /// <summary>
        /// On success returns a proxy created in the new domain with its AppDomainKey set. On any
        /// failure the registry entry, the domain and the directory are released before the
        /// exception is rethrown.
        /// </summary>
        internal static object GenerateProxy(string classAssemblyFilename, string targetClassName, string interfaceAssemblyFilename, string targetInterfaceName)
        {            
            LogUtil.LogMsg("Begin GenerateProxy");
            // The new domain is created with evidence copied from the current domain.
            Evidence evidence = new Evidence(AppDomain.CurrentDomain.Evidence);
            string tempDir = CreateTempDirectory(targetClassName);
            // CodeBase is a URI; LocalPath turns it into a file path whose directory can be
            // copied.
            Uri localUri = new Uri(typeof(ProxyGenerator).Assembly.CodeBase);
            LogUtil.LogMsg("Begin CopyRequiredAssembliesToDynamicApplicationBaseDirectory");
            CopyRequiredAssembliesToDynamicApplicationBaseDirectory(tempDir, localUri.LocalPath, classAssemblyFilename, interfaceAssemblyFilename);
            AppDomainSetup setup			= new AppDomainSetup();
            // The domain probes its ApplicationBase, so the copies made above are what it loads.
            setup.ApplicationBase			= tempDir;
            setup.DisallowBindingRedirects	= true;
            AppDomain appDomain = AppDomain.CreateDomain("ProxyDomain-" + Guid.NewGuid().ToString(), evidence, setup);
            // Called when a bind in the new domain fails.
            appDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            Guid appDomainKey = Guid.NewGuid();
            // Registered before the try so the catch below can remove the entry. Registering also
            // sweeps old directories, but this new one is kept because it is registered.
            RegisterDynamicAppDomain(appDomainKey, appDomain, tempDir);
            string executingAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            string proxyTypename = typeof(ProxyGenerator).FullName;
            try
            {
                LogUtil.LogMsg("Begin CreateInstance of proxyGenerator");
                // Loads this assembly in the new domain from the copy in tempDir. Because
                // ProxyGenerator is a MarshalByRefObject, this returns a cross-domain reference,
                // and the call below runs inside the new domain.
                ProxyGenerator proxyGenerator = (ProxyGenerator) appDomain.CreateInstanceAndUnwrap(executingAssemblyName, proxyTypename);
                // These paths point at the copies, so the target assemblies are loaded from
                // tempDir.
                string classAssemblyName = tempDir + @"/" + Path.GetFileName(classAssemblyFilename);
                string interfaceAssemblyName = tempDir + @"/" + Path.GetFileName(interfaceAssemblyFilename);
                LogUtil.LogMsg("Begin CreateInstance");
                // The result is cast to ISupportUnloading, which RemotedProxyBase implements, and
                // given its key so UnloadDynamicAppDomain can find this domain.
                object remotedProxy = proxyGenerator.GenerateRemotedProxyObject(tempDir, classAssemblyName, targetClassName, interfaceAssemblyName, targetInterfaceName);                    
                ((ISupportUnloading) remotedProxy).AppDomainKey = appDomainKey;
                return remotedProxy;
            }
            catch
            {
                // No caller gets the key of a proxy that failed, so its domain and directory are
                // released here.
                _appDomainRegistry.Remove(appDomainKey);
                AppDomain.Unload(appDomain);
                DeleteFileSystemInfo(new DirectoryInfo(tempDir));
                throw;
            }
        }
        private static void CopyRequiredAssembliesToDynamicApplicationBaseDirectory(string tempDir, string hostControllerAssemblyFilename, string targetClassAssemblyFilename, string targetInterfaceAssemblyFilename)
        {
            LogUtil.LogMsg("Begin copy files");
            // Directories are copied in this order with overwrite on, so a file name present in
            // several of them ends up as the copy from the last one. For example, a Shared.dll
            // beside both the host and the interface assembly is taken from the interface's
            // directory.
            CopyAllFiles(Path.GetDirectoryName(hostControllerAssemblyFilename), tempDir);
            CopyAllFiles(Path.GetDirectoryName(targetClassAssemblyFilename), tempDir);
            CopyAllFiles(Path.GetDirectoryName(targetInterfaceAssemblyFilename), tempDir);
            LogUtil.LogMsg("Finish copy files");
        }

        /// <summary>
        /// Copies only the top-level files of sourceDir, replacing same-named files in targetDir;
        /// subdirectories are not copied.
        /// </summary>
        private static void CopyAllFiles(string sourceDir, string targetDir)
        {
            foreach (string filename in Directory.GetFiles(sourceDir))
            {
                File.Copy(filename, targetDir + @"\" + Path.GetFileName(filename), true);
            }
        }
        private static string CreateTempDirectory(string className)
        {
            Guid directoryKey						= Guid.NewGuid();
            // The GUID suffix gives each call its own className_<guid> directory. CreateDirectory
            // also creates the temp root on first use.
            string dynamicApplicationBaseDirectory	= Path.Combine(generatedProxyTemporaryDirectory, className + "_" + directoryKey.ToString());             
            if (!Directory.Exists(dynamicApplicationBaseDirectory))
            {
                Directory.CreateDirectory(dynamicApplicationBaseDirectory);
            }
            return dynamicApplicationBaseDirectory;
        }

        /// <summary>
        /// Adds the entry and then sweeps the temp root, which exists at this point because
        /// CreateTempDirectory made it.
        /// </summary>
        internal static void RegisterDynamicAppDomain(Guid appDomainKey, AppDomain appDomain, string dynamicApplicationBaseDirectory)
        {
            AppDomainRegistryEntry appDomainRegEntry = new AppDomainRegistryEntry(appDomain, dynamicApplicationBaseDirectory);
            _appDomainRegistry.Add(appDomainKey, appDomainRegEntry);
            CleanupAllTempDirectories();            
        }

        /// <summary>
        /// Objects without ISupportUnloading, or with a key not in the registry, are ignored, so a
        /// second call for the same proxy does nothing. The key is read and the entry removed
        /// before the domain is unloaded. All exceptions are logged, not thrown.
        /// </summary>
        internal static void UnloadDynamicAppDomain(object unloadableObject)
        {
            try
            {
                if (unloadableObject is ISupportUnloading == true)
                {
                    ISupportUnloading	supportUnloading	= (ISupportUnloading) unloadableObject;
                    if ( _appDomainRegistry.Contains(supportUnloading.AppDomainKey) )
                    {
                        AppDomainRegistryEntry	appDomainRegEntry	= _appDomainRegistry[supportUnloading.AppDomainKey];
                        _appDomainRegistry.Remove(supportUnloading.AppDomainKey);
                        AppDomain.Unload(appDomainRegEntry.AppDomain);
                        DeleteFileSystemInfo(new DirectoryInfo(appDomainRegEntry.DynamicApplicationBaseDirectory));
                        CleanupAllTempDirectories();
                    }
                }
            }
            catch (System.CannotUnloadAppDomainException e)
            {
                LogUtil.LogMsg("[  Aborted] UnloadDynamicAppDomain - CannotUnloadAppDomainException: " + e.ToString());
            }
            catch (System.Exception e)
            {
                LogUtil.LogMsg("[  Aborted] UnloadDynamicAppDomain - CannotUnloadAppDomainException: " + e.ToString());
            }
        }
        /// <summary>
        /// Deletes each directory under the temp root that is not in use and is at least 60 seconds
        /// old; one created 30 seconds ago is kept until a later sweep. A failure on one directory
        /// does not stop the sweep.
        /// </summary>
        private static void CleanupAllTempDirectories()
        {
            string[] directories = Directory.GetDirectories(generatedProxyTemporaryDirectory);
            foreach (string directory in directories)
            {
                if (IsSubDirectoryInUse(directory) == false)
                {
                    if (DateTime.Now.Subtract(Directory.GetCreationTime(directory)).TotalSeconds < 60)
                    {
                        // Don't delete anything less than 60 seconds, tend to interfere with debugging a lot...
                        continue;
                    }
                    try
                    {
                        DeleteFileSystemInfo(new DirectoryInfo(directory));
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A directory is in use if a registered domain owns it by exact path string, or if it
        /// holds a lock.sem that cannot be opened for writing. A missing lock file counts as not
        /// locked.
        /// </summary>
        private static bool IsSubDirectoryInUse(string subDirectory)
        {
            bool isSubDirectoryInUse = false;
            foreach (AppDomainRegistryEntry entry in _appDomainRegistry.Values)
            {
                if (subDirectory == entry.DynamicApplicationBaseDirectory)
                {
                    isSubDirectoryInUse = true;
                    break;
                }
            }
            if (isSubDirectoryInUse == false)
            {
                string lockFile = subDirectory + @"\" + "lock.sem";
                if (File.Exists(lockFile))
                {
                    try
                    {
                        // The existence test comes first because OpenWrite would otherwise create
                        // the file.
                        File.OpenWrite(lockFile).Close();                    
                    }
                    catch (IOException)
                    {
                        isSubDirectoryInUse = true;
                    }
                }
            }
            return isSubDirectoryInUse;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            int commaIndex = args.Name.IndexOf(",");
            string assemblyName = commaIndex >= 0 ? args.Name.Substring(0, commaIndex) : args.Name;
            string assemblyDLLFilename = assemblyName + ".dll";
            string assemblyEXEFilename = assemblyName + ".exe";
            if (File.Exists(assemblyDLLFilename))
            {
                if (FileValidator.VerifyHPSignature(assemblyDLLFilename))
                    assembly = Assembly.LoadFrom(assemblyDLLFilename);
            }
            else if (File.Exists(assemblyEXEFilename))
            {
                if (FileValidator.VerifyHPSignature(assemblyEXEFilename))
                    assembly = Assembly.LoadFrom(assemblyEXEFilename);
            }
            else
            {
                assembly = (Assembly.GetExecutingAssembly().FullName == args.Name) ? Assembly.GetExecutingAssembly() : null;
            }
            return assembly;
        }
        /// <summary>
        /// Deletes a file or a whole directory tree depth-first. Attributes are reset to Normal so
        /// read-only entries can be removed, and children go first because a directory must be
        /// empty to be deleted. Every exception is swallowed, so a locked file leaves part of the
        /// tree in place with no error reported.
        /// </summary>
        private static void DeleteFileSystemInfo(FileSystemInfo fsi)
        {

            try
            {
                // check if execution has permissions to read the metadata
                fsi.Attributes = FileAttributes.Normal;
                DirectoryInfo di = fsi as DirectoryInfo;
                if (di != null)
                {
                    foreach (FileSystemInfo child in di.GetFileSystemInfos())
                        DeleteFileSystemInfo(child);
                }
                fsi.Delete();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared by all calls in this domain. It maps each proxy's key to its domain and directory
        /// and marks which directories the sweep must keep.
        /// </summary>
        private static AppDomainRegistryEntryHashtable _appDomainRegistry = new AppDomainRegistryEntryHashtable();
        private static string generatedProxyTemporaryDirectory = Path.GetTempPath() + "ACLM";
    }

    /// <summary>
    /// Base class of every generated proxy; as a MarshalByRefObject it is used from the caller's
    /// domain by reference. Its constructor calls the abstract LoadProxiedObjectFromTargetAssembly
    /// before any derived constructor body runs, so overrides must not rely on derived fields.
    /// </summary>
    public abstract class RemotedProxyBase: MarshalByRefObject, ISupportUnloading
    {
        protected object proxiedObject;
        /// <summary>
        /// Set by GenerateProxy after construction; UnloadDynamicAppDomain reads it to find the
        /// registry entry.
        /// </summary>
        private Guid	_appDomainKey;
        public RemotedProxyBase()
        {
            proxiedObject = LoadProxiedObjectFromTargetAssembly();
        }
        protected abstract object LoadProxiedObjectFromTargetAssembly();
        public Guid AppDomainKey
        {
            get { return _appDomainKey; }
            set { _appDomainKey = value; }
        }
    }
    /// <summary>
    /// Lets UnloadDynamicAppDomain get a proxy's registry key without knowing its generated type.
    /// </summary>
    public interface ISupportUnloading
    {
        Guid AppDomainKey
        {
            get;set;
        }

    }

}
