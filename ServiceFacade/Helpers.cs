using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Values under HKEY_LOCAL_MACHINE\SOFTWARE.
    /// </summary>
    public static class RegistryHelper
    {
        /// <returns>The value, or null when the key or the value is absent.</returns>
        public static string ReadReg(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + path))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }

        public static void WriteReg(string path, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + path))
            {
                key.SetValue(name, value);
            }
        }
    }

    public static class PathHelper
    {
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }
    }

    public static class XmlHelper
    {
        /// <summary>
        /// The attribute of the element at path below the document element. A missing element
        /// throws NullReferenceException.
        /// </summary>
        public static string GetValue(string file, string path, string attribute)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            return ((XmlElement)document.DocumentElement.SelectSingleNode(path)).GetAttribute(attribute);
        }
    }

    public static class SemHelper
    {
        /// <summary>
        /// True while a running job holds the semaphore file: it exists and cannot be opened for
        /// writing.
        /// </summary>
        public static bool CheckState(string semFile)
        {
            if (!File.Exists(semFile))
            {
                return false;
            }
            try
            {
                File.OpenWrite(semFile).Close();
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Appends time-stamped lines to ACLM.log in the temp folder.
    /// </summary>
    public static class LogUtil
    {
        private static readonly object logLock = new object();

        public static void LogMsg(string message)
        {
            Write("[Info ] " + message);
        }

        public static void LogErr(string message)
        {
            Write("[Error] " + message);
        }

        private static void Write(string line)
        {
            lock (logLock)
            {
                // Shared, since the host and the worker domains write to the same file.
                using (FileStream stream = new FileStream(Path.Combine(Path.GetTempPath(), "ACLM.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line);
                }
            }
        }
    }

    public static class FileValidator
    {
        /// <summary>
        /// True only for an assembly signed with the same strong-name key as this assembly (the
        /// same public key token).
        /// </summary>
        public static bool VerifyHPSignature(string file)
        {
            byte[] token;
            try
            {
                token = AssemblyName.GetAssemblyName(file).GetPublicKeyToken();
            }
            catch (IOException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
            byte[] ownToken = typeof(FileValidator).Assembly.GetName().GetPublicKeyToken();
            return token != null && token.Length > 0 && token.SequenceEqual(ownToken);
        }
    }
}
