/*
 * Tracks dynamic application domains by Guid, along with each one's base directory. While an entry
 * is registered, it holds an open write handle on a "lock.sem" file in that directory. The
 * hashtable wrapper calls OnRemoveRegistryEntry whenever an entry is removed or replaced by a
 * different instance. That call closes the handle and deletes the file, so the file exists for as
 * long as its entry is in the table.
 */
using System;
using System.IO;

namespace IXVEVO.ActiveCheckLocalMode.SessionManager
{
    /// <summary>
    /// AppDomainRegistryEntry
    /// </summary>
    internal class AppDomainRegistryEntry
    {
        /// <summary>
        /// semStream.
        /// </summary>
        private FileStream _semaphoreStream;
        
        /// <summary>
        /// AppDomain.
        /// </summary>
        private AppDomain _appDomain;
        
        /// <summary>
        /// DynamicApplicationBaseDirectory.
        /// </summary>
        private string _dynamicApplicationBaseDirectory;

        /// <summary>
        /// AppDomain.
        /// </summary>
        internal AppDomain AppDomain
        {
            get
            {
                return _appDomain;
            }
        }

        /// <summary>
        /// DynamicApplicationBaseDirectory.
        /// </summary>
        internal string DynamicApplicationBaseDirectory
        {
            get
            {
                return _dynamicApplicationBaseDirectory;
            }
        }

        /// <summary>
        /// AppDomainRegistryEntry.
        /// </summary>
        /// <param name="appDomain">appDomain.</param>
        /// <param name="dynamicApplicationBaseDirectory">dynamicApplicationBaseDirectory.</param>
        internal AppDomainRegistryEntry(AppDomain appDomain, string dynamicApplicationBaseDirectory)
        {
            _appDomain = appDomain;
            _dynamicApplicationBaseDirectory = dynamicApplicationBaseDirectory;
            // FileMode.Create creates or truncates the file, and the stream stays open until
            // OnRemoveRegistryEntry. If the directory is missing, this throws and no entry is
            // built.
            _semaphoreStream = new FileStream(dynamicApplicationBaseDirectory + "\\lock.sem", FileMode.Create, FileAccess.Write);
        }

        /// <summary>
        /// OnRemoveRegistryEntry
        /// </summary>
        internal void OnRemoveRegistryEntry()
        {
            // The stream is closed before the delete, because the file cannot be deleted while
            // this handle holds it open.
            _semaphoreStream.Close();
            try
            {
                // A failed delete is swallowed, so removal from the table still goes ahead and the
                // file may be left on disk.
                File.Delete(_dynamicApplicationBaseDirectory + "\\lock.sem");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// AppDomainRegistryEntryHashtable
    /// </summary>
    internal class AppDomainRegistryEntryHashtable
    {
        /// <summary>
        /// htAppDomainRegistry.
        /// </summary>
        private System.Collections.Hashtable htAppDomainRegistry = new System.Collections.Hashtable();

        /// <summary>
        /// AppDomainRegistryEntryHashtable
        /// </summary>
        public AppDomainRegistryEntryHashtable()
        {
        }

        /// <summary>
        /// Add entry (appdomain,regpath).
        /// </summary>
        /// <param name="key">key.</param>
        /// <param name="value">value.</param>
        public void Add(Guid key, AppDomainRegistryEntry value)
        {
            // Hashtable.Add throws on a duplicate key, whereas the indexer setter replaces the
            // existing entry.
            htAppDomainRegistry.Add(key, value);
        }

        /// <summary>
        /// this[Guid key]
        /// </summary>
        internal AppDomainRegistryEntry this[Guid key]
        {
            get
            {
                // An unknown key yields null instead of throwing.
                return (AppDomainRegistryEntry)htAppDomainRegistry[key];
            }
            set
            {
                // Only a different instance releases the old entry's file; assigning the same
                // instance again keeps its handle open. A new key is simply added.
                if (htAppDomainRegistry.ContainsKey(key))
                    if (htAppDomainRegistry[key] != value)
                        this[key].OnRemoveRegistryEntry();
                htAppDomainRegistry[key] = value;
            }
        }

        /// <summary>
        /// Contains
        /// </summary>
        /// <param name="key">key.</param>
        /// <returns>bool.</returns>
        internal Boolean Contains(Guid key)
        {
            return htAppDomainRegistry.Contains(key);
        }

        /// <summary>
        /// Remove
        /// </summary>
        /// <param name="key">key.</param>
        internal void Remove(Guid key)
        {
            // Removing a key that is not present does nothing.
            if (htAppDomainRegistry.Contains(key))
            {
                this[key].OnRemoveRegistryEntry();
                htAppDomainRegistry.Remove(key);
            }
        }

        /// <summary>
        /// Values
        /// </summary>
        internal AppDomainRegistryEntry[] Values
        {
            get
            {
                System.Collections.ArrayList _al = new System.Collections.ArrayList();
                foreach (AppDomainRegistryEntry _adre in htAppDomainRegistry.Values)
                {
                    _al.Add(_adre);
                }
                // Returns a snapshot array that later Add or Remove calls don't change; its order
                // follows the Hashtable, not insertion.
                return (AppDomainRegistryEntry[])_al.ToArray(typeof(AppDomainRegistryEntry));
            }
        }
    }
}
