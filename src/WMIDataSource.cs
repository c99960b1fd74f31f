/*
 * Reads and changes Unified Write Filter settings through WMI, using the UWF classes in
 * root\standardcimv2\embedded, and reads installed memory and the Windows Update service start
 * mode from root\CIMV2. Most UWF settings come as two instances, one with CurrentSession true for
 * the running session and one with CurrentSession false for the next session, and every setter
 * here writes the next-session instance. Getters share one searcher and set its query before each
 * run. File exclusion, commit and overlay-file calls work per volume and need the paired volume
 * and drive lists that GetProtectedVolumesAndDrives fills. Paths like "C:\dir\file" are split into
 * a drive such as "C:" and a volume-relative path.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanteZa
{
    /// <summary>
    /// Caches no values: each property getter runs a new WMI query every time it is read, so two
    /// reads can differ if UWF state changes in between.
    /// </summary>
    public class WMIDataSource
    {

        /// <summary>
        /// Scope for the UWF namespace, created once per instance and used only through
        /// m_uwfSearcher.
        /// </summary>
        private ManagementScope m_uwfScope;

        /// <summary>
        /// Shared by the UWF getters and GetProtectedVolumesAndDrives. Each one assigns Query right
        /// before calling Get, so no query carries over from one getter to the next.
        /// </summary>
        private ManagementObjectSearcher m_uwfSearcher;

        /// <summary>
        /// No connection is opened here. The searcher connects to the scope the first time Get
        /// runs.
        /// </summary>
        public WMIDataSource()
        {
            m_uwfScope = new ManagementScope("root\\standardcimv2\\embedded");
            m_uwfSearcher = new ManagementObjectSearcher();
            m_uwfSearcher.Scope = m_uwfScope;
        }
        // Physical memory size
        public ulong PhysicalMemSize
        {
            get
            {
                // Uses its own scope on the local machine's CIMV2 namespace, not the UWF scope
                // held in the fields.
                ManagementScope msc = new ManagementScope(@"\\.\root\CIMV2", null);
                msc.Connect();
                // Query system for physical memory capacity
                ObjectQuery oq = new ObjectQuery("SELECT Capacity FROM Win32_PhysicalMemory");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(msc, oq);
                ulong mem = 0;
                // Adds up Capacity, in bytes, over every memory module. Capacity is a 64-bit
                // value, so it unboxes as ulong.
                foreach (ManagementObject mo in searcher.Get())
                {
                    mem += (ulong)mo["Capacity"];
                }
                // Converts bytes to mebibytes. For example, two 8 GiB modules give 17179869184 /
                // 1048576 = 16384. With no modules the result is 0.
                mem /= (1024 * 1024);
                return mem;
            }
        }

        public bool CurrentEnabled
        {
            get
            {
                // Stays false if the query returns no UWF_Filter instance.
                bool bCurrentEnabled = false;
                try
                {
                    m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Filter");
                    foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                    {
                        // If there is more than one instance, the last one read wins. The same
                        // last-wins loop is used by every UWF getter below.
                        bCurrentEnabled = (bool)uwfObject["CurrentEnabled"];
                    }
                }
                catch
                {
                    throw;
                }
                return bCurrentEnabled;
            }
        }

        public bool NextEnabled
        {
            get
            {
                bool bNextEnabled = false;
                try
                {
                    m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Filter");
                    foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                    {
                        bNextEnabled = (bool)uwfObject["NextEnabled"];
                    }
                }
                catch
                {
                    throw;
                }
                return bNextEnabled;
            }
        }

        public bool CurrentServicingEnabled
        {
            get
            {
                bool bCurrentServicingEnabled = false;
                // The CurrentSession filter picks the running session's servicing state.
                // NextServicingEnabled reads the instance for the next session.
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Servicing WHERE CurrentSession = True");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    bCurrentServicingEnabled = (bool)uwfObject["ServicingEnabled"];
                }

                return bCurrentServicingEnabled;
            }
        }

        public bool NextServicingEnabled
        {
            get
            {
                bool bNextServicingEnabled = false;
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Servicing WHERE CurrentSession = False");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    bNextServicingEnabled = (bool)uwfObject["ServicingEnabled"];
                }
                return bNextServicingEnabled;
            }
        }
       
        public bool WindowsUpdateSvcEnabled
        {
            get
            {
                // Starts as true, so if no wuauserv service is found the property reports enabled.
                bool bEnabled = true;
                try
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Service WHERE Name = 'wuauserv'");

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // Any start mode other than exactly "Disabled", such as "Manual" or
                        // "Auto", counts as enabled.
                        bEnabled = (string)queryObj["StartMode"] != "Disabled";
                    }
                }
                catch (ManagementException)
                {
                    throw;
                }
                return bEnabled;
            }
        }

        public uint CurrentMaximumSize
        {
            get
            {
                uint uCurrentMaximumSize = 0;
                // Reads the running session's overlay maximum. SetMaximumSize does not change this
                // value; its result shows up in NextMaximumSize.
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_OverlayConfig WHERE CurrentSession = TRUE");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    uCurrentMaximumSize = (uint)uwfObject["MaximumSize"];
                }
                return uCurrentMaximumSize;
            }
        }

        public uint NextMaximumSize
        {
            get
            {
                uint uNextMaximumSize = 0;
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_OverlayConfig WHERE CurrentSession = False");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    uNextMaximumSize = (uint)uwfObject["MaximumSize"];
                }

                return uNextMaximumSize;
            }
        }

        public uint OverlayConsumption
        {
            get
            {
                uint uOverlayConsumption = 0;
                // Overlay consumption and both thresholds are read from the same UWF_Overlay
                // class, each with its own query and a default of 0.
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Overlay");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    uOverlayConsumption = (uint)uwfObject["OverlayConsumption"];
                }

                return uOverlayConsumption;
            }
        }

        public uint WarningOverlayThreshold
        {
            get
            {
                uint uWarningOverlayThreshold = 0;
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Overlay");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    uWarningOverlayThreshold = (uint)uwfObject["WarningOverlayThreshold"];
                }

                return uWarningOverlayThreshold;
            }
        }

        public uint CriticalOverlayThreshold
        {
            get
            {
                uint uCriticalOverlayThreshold = 0;
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Overlay");
                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    uCriticalOverlayThreshold = (uint)uwfObject["CriticalOverlayThreshold"];
                }

                return uCriticalOverlayThreshold;
            }
        }

        // Enable UWF feature
        public void EnableUWF()
        {
            try
            {
                // Binds directly to the filter by its key instead of searching. The method's
                // return value is not read, so only an exception shows that the call failed.
                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded","UWF_Filter.Id='UWF_Filter'",null);
                uwfObject.InvokeMethod("Enable", null, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        // Disable UWF feature
        public void DisableUWF()
        {
            try
            {
                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded","UWF_Filter.Id='UWF_Filter'",null);
                    uwfObject.InvokeMethod("Disable", null, null);
            }
            catch (ManagementException)
            {
                throw;
            }
       }
        // Enable servicing
        public void EnableServicing()
        {
            try
            {
                    // Targets the next-session servicing instance, so the change shows in
                    // NextServicingEnabled and not in CurrentServicingEnabled.
                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", "UWF_Servicing.CurrentSession='False'", null);
                    uwfObject.InvokeMethod("Enable", null, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        // Disable servicing
        public void DisableServicing()
        {
            try
            {
                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", "UWF_Servicing.CurrentSession='False'", null);
                    uwfObject.InvokeMethod("Disable", null, null);

            }
            catch (ManagementException)
            {
                throw;
            }
       }

        public void SetMaximumSize(uint newSize)
        {
            try
            {
                    // Writes the next-session overlay configuration, so the new size is read back
                    // through NextMaximumSize. The argument is passed in the method's "size"
                    // parameter.
                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", "UWF_OverlayConfig.CurrentSession='False'", null);
                    ManagementBaseObject methodParams = uwfObject.GetMethodParameters("SetMaximumSize");
                    methodParams["size"] = newSize;
                    uwfObject.InvokeMethod("SetMaximumSize", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void GetProtectedVolumesAndDrives(IList<string> volumes,IList<string> drives)
        {
            // A null list makes this return without querying and without signalling anything to
            // the caller.
            if (volumes == null || drives == null)
            {
                return;
            }
            try
            {
                // Only volumes protected in the running session are returned. Results are
                // appended, so passing lists that already hold entries leaves earlier entries in
                // place and can create duplicates.
                m_uwfSearcher.Query = new ObjectQuery("SELECT * FROM UWF_Volume WHERE Protected = TRUE AND CurrentSession = TRUE");
                string drive, volume;

                foreach (ManagementObject uwfObject in m_uwfSearcher.Get())
                {
                    drive = (string)uwfObject["DriveLetter"];
                    volume = (string)uwfObject["VolumeName"];
                    // volumes[i] and drives[i] must describe the same volume. Every method below
                    // that takes both lists depends on this pairing.
                    volumes.Add(volume);
                    // Volumes without a drive letter get an empty one, which is how their instance
                    // key reads. This keeps both lists the same length.
                    if (drive == null)
                    {
                        drive = string.Empty;
                    }
                    drives.Add(drive);
                }
            }
            catch (ManagementException)
            {
                throw;
            }
        }
        public void SetWarningThreshold(uint newSize)
        {
            try
            {
                    // The overlay is a single instance keyed by Id, and it is shared with
                    // SetCriticalThreshold and GetOverlayCachedFiles.
                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", "UWF_Overlay.Id='UWF_Overlay'", null);
                    ManagementBaseObject methodParams = uwfObject.GetMethodParameters("SetWarningThreshold");
                    methodParams["size"] = newSize;
                    uwfObject.InvokeMethod("SetWarningThreshold", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void SetCriticalThreshold(uint newSize)
        {
            try
            {
                     ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded","UWF_Overlay.Id='UWF_Overlay'",null);
                    ManagementBaseObject methodParams = uwfObject.GetMethodParameters("SetCriticalThreshold");
                    methodParams["size"] = newSize;
                    uwfObject.InvokeMethod("SetCriticalThreshold", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        /// <summary>
        /// Walks the paired lists by index, so protectedDriveLetters needs at least as many entries
        /// as protectedVolumes. Volumes whose call returns a nonzero status are skipped without
        /// notice.
        /// </summary>
        public List<string> GetExclusionFiles(bool bCurrent, IList<string> protectedVolumes, IList<string> protectedDriveLetters)
        {
            List<string> lstFiles = new List<string>();
           
            try
            {
                string drive=null;
                string volume=null;
                string strPath=null;

                for (var i = 0; i < protectedVolumes.Count; i++)
                {
                    volume = protectedVolumes[i];
                    drive = protectedDriveLetters[i];

                    // Builds the full instance key of a UWF_Volume. A volume with no letter uses
                    // DriveLetter='', which matches the empty string GetProtectedVolumesAndDrives
                    // stores for it.
                    strPath = string.Format("UWF_Volume.CurrentSession='{0}',DriveLetter='{1}',VolumeName='{2}'",
                        bCurrent?"true":"false", drive, volume);

                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                    ManagementBaseObject output = uwfObject.InvokeMethod("GetExclusions", null, null);
                    // A zero ReturnValue means success. Only then is the result array read.
                    uint nStatus = (uint)output["ReturnValue"];

                    if (nStatus == 0)
                    {
                        ManagementBaseObject[] files = (ManagementBaseObject[])output["ExcludedFiles"];
                        if (files != null)
                        {
                            foreach (var mo in files)
                            {
                                // Returned names are volume-relative, so the drive is added in
                                // front. For example, "C:" plus "\Temp\a.log" gives
                                // "C:\Temp\a.log". A volume with no letter yields just
                                // "\Temp\a.log".
                                lstFiles.Add(drive + (string)mo["FileName"]);
                            }
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                throw;
            }
            return lstFiles;
        }

        public List<string> GetExclusionRegistries(bool bCurrent)
        {
            List<string> lstExclusions = new List<string>();
            try
            {
                // A single registry filter instance per session, selected only by CurrentSession.
                // A nonzero status returns an empty list.
                string strPath = string.Format("UWF_RegistryFilter.CurrentSession='{0}'",
                    bCurrent ? "True" : "False");

                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject output = uwfObject.InvokeMethod("GetExclusions", null, null);
                uint nStatus = (uint)output["ReturnValue"];

                if (nStatus == 0)
                {
                    ManagementBaseObject[] keys = (ManagementBaseObject[])output["ExcludedKeys"];
                    if (keys != null)
                    {
                        foreach (var mo in keys)
                        {
                            lstExclusions.Add((string)mo["RegistryKey"]);
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                throw;
            }
            return lstExclusions;
        }

        /// <summary>
        /// Clears file exclusions on each listed volume in turn. The method results are not read.
        /// An exception on one volume stops the loop, and later volumes are left untouched.
        /// </summary>
        public void RemoveAllExclusionFiles(bool bCurrentSession, IList<string> protectedVolumes, IList<string> protectedDriveLetters)
        {
            try
            {
                string drive=null;
                string volume=null;
                string strPath=null;

                for (var i = 0; i < protectedVolumes.Count; i++)
                {
                    volume = protectedVolumes[i];
                    drive = protectedDriveLetters[i];
                    strPath = string.Format("UWF_Volume.CurrentSession='{0}',DriveLetter='{1}',VolumeName='{2}'",bCurrentSession?"true":"false",drive,volume);

                    ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                    uwfObject.InvokeMethod("RemoveAllExclusions", null, null);
                }
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void RemoveExclusionFile(string fileName, bool bCurrentSession, IList<string> protectedVolumes, IList<string> protectedDriveLetters)
        {
            if (fileName == null)
            {
                return;
            }
            try
            {
                string drive=null;
                string volume=null;
                string strPath=null;
                // fileName must contain a colon. For "C:\data\x.txt" the split gives drive "C:"
                // and path "\data\x.txt", which is passed without the drive.
                string[] root = fileName.Split(new char[] { ':' });
                fileName = root[1];
                drive = root[0] + ":";
                int i = 0;

                // The match is an exact, case-sensitive string compare, so "c:" does not match a
                // stored "C:". If nothing matches, i ends at Count and the indexer below throws an
                // out-of-range exception, which the ManagementException catch does not handle.
                for (; i < protectedDriveLetters.Count; i++)
                {
                    if (drive == protectedDriveLetters[i])
                        break;
                }
                // Works only because the two lists are index-paired: the drive's position gives
                // its volume name.
                volume = protectedVolumes[i];
                strPath = string.Format("UWF_Volume.CurrentSession='{0}',DriveLetter='{1}',VolumeName='{2}'", bCurrentSession?"true":"false", drive, volume);

                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("RemoveExclusion");

                methodParams["FileName"] = fileName;
                uwfObject.InvokeMethod("RemoveExclusion", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void AddExclusion(string fileName, bool bCurrentSession, IList<string> protectedVolumes, IList<string> protectedDriveLetters)
        {
            if (fileName == null)
            {
                return;
            }
            try
            {
                string drive=null;
                string volume=null;
                string strPath = null;
                // Parses the path the same way as RemoveExclusionFile. The drive must be one of
                // the protected drive letters.
                string[] root = fileName.Split(new char[] { ':' });
                fileName = root[1];
                drive = root[0] + ":";
                int i = 0;
                for (; i < protectedDriveLetters.Count; i++)
                {
                    if (drive == protectedDriveLetters[i])
                        break;
                }
                volume = protectedVolumes[i];
                strPath = string.Format("UWF_Volume.CurrentSession='{0}',DriveLetter='{1}',VolumeName='{2}'",
                    bCurrentSession ? "true" : "false", drive, volume);

                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("AddExclusion");

                // The exclusion is stored against the volume instance, so only the volume-relative
                // path such as "\data\x.txt" is sent.
                methodParams["FileName"] = fileName;
                uwfObject.InvokeMethod("AddExclusion", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void AddRegistryExclusion(string registryKey, bool bCurrentSession)
        {
            try
            {
                // Unlike the file methods, there is no null check. registryKey is sent exactly as
                // given.
                string strPath = string.Format("UWF_RegistryFilter.CurrentSession='{0}'", bCurrentSession ? "true" : "false");
                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("AddExclusion");

                methodParams["RegistryKey"] = registryKey;
                uwfObject.InvokeMethod("AddExclusion", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void RemoveRegistryExclusion(string registryKey, bool bCurrentSession)
        {
            try
            {
                // Uses the same per-session registry filter instance as AddRegistryExclusion and
                // GetExclusionRegistries.
                string strPath = string.Format("UWF_RegistryFilter.CurrentSession='{0}'", bCurrentSession ? "true" : "false");
                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("RemoveExclusion");

                methodParams["RegistryKey"] = registryKey;
                uwfObject.InvokeMethod("RemoveExclusion", methodParams, null);
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public void GetOverlayCachedFiles(IList<CachedFile> lstFiles, IList<string> protectedVolumes,IList<string> protectedDriveLetters)
        {
            // Only the result list is checked for null. The volume lists are used directly.
            if (lstFiles == null)
            {
                return;
            }
            try
            {
                // One overlay object and one parameter set are reused for every volume. Only
                // "Volume" is changed on each pass, so no value from a previous volume is left
                // behind.
                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", "UWF_Overlay.Id='UWF_Overlay'", null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("GetOverlayFiles");

                string drive=null;
                string volume=null;

                for (var i = 0; i < protectedVolumes.Count; i++)
                {
                    volume = protectedVolumes[i];
                    drive = protectedDriveLetters[i];
                    // The overlay query is keyed by volume name, not by drive letter. The drive is
                    // used only to prefix the returned names.
                    methodParams["Volume"] = volume;

                    ManagementBaseObject output = uwfObject.InvokeMethod("GetOverlayFiles", methodParams, null);
                    uint nStatus = (uint)output["ReturnValue"];

                    if (nStatus == 0)
                    {
                        ManagementBaseObject[] cachedFiles = (ManagementBaseObject[])output["OverlayFiles"];
                        if (cachedFiles != null)
                        {
                            foreach (var mo in cachedFiles)
                            {
                                CachedFile cf = new CachedFile();
                                // Prefixes the drive the same way GetExclusionFiles does. FileSize
                                // is copied as a 64-bit value.
                                cf.FileName = drive + (string)mo["FileName"];
                                cf.FileSize = (ulong)mo["FileSize"];
                                lstFiles.Add(cf);
                            }
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the WMI method reports status 0. A null or empty name returns
        /// false without any call. WMI errors are thrown, not turned into false.
        /// </summary>
        public bool CommitFile(string fileName, bool bCurrentSession, IList<string> protectedVolumes, IList<string> protectedDriveLetters)
        {
            bool bResult = false;
            if (string.IsNullOrEmpty(fileName))
            {
                return bResult;
            }

            try
            {
                string drive=null;
                string volume = null;
                string strPath = null;

                // Splitting into at most two parts keeps any later colon in the path. For example,
                // "C:\a:b" gives drive "C:" and path "\a:b".
                string[] root = fileName.Split(new char[] { ':' }, 2);
                fileName = root[1];
                drive = root[0] + ":";
                int i = 0;

                // Uses the same drive lookup as AddExclusion, with the same case-sensitive match
                // and the same result when no drive matches.
                for (; i < protectedDriveLetters.Count; i++)
                {
                    if (drive == protectedDriveLetters[i])
                        break;
                }
                volume = protectedVolumes[i];
                strPath = string.Format("UWF_Volume.CurrentSession='{0}',DriveLetter='{1}',VolumeName='{2}'",
                    bCurrentSession ? "true" : "false", drive, volume);

                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("CommitFile");

                methodParams["FileName"] = fileName;
                ManagementBaseObject output = uwfObject.InvokeMethod("CommitFile", methodParams, null);
                uint nStatus = (uint)output["ReturnValue"];

                if (nStatus == 0)
                {
                    bResult = true;
                }

                return bResult;
            }
            catch (ManagementException)
            {
                throw;
            }
        }

        public bool CommitRegistry(string registryKey, string valueName, bool bCurrentSession)
        {
            bool bResult = false;
            // Both the key and the value name must be non-empty. Otherwise false is returned
            // without calling WMI.
            if (string.IsNullOrEmpty(registryKey) || string.IsNullOrEmpty(valueName))
            {
                return bResult;
            }
            try
            {
                string strPath = string.Format("UWF_RegistryFilter.CurrentSession='{0}'",
                    bCurrentSession ? "true" : "false");

                ManagementObject uwfObject = new ManagementObject("root\\standardcimv2\\embedded", strPath, null);
                ManagementBaseObject methodParams = uwfObject.GetMethodParameters("CommitRegistry");

                methodParams["RegistryKey"] = registryKey;
                methodParams["ValueName"] = valueName;
                ManagementBaseObject output = uwfObject.InvokeMethod("CommitRegistry", methodParams, null);
                // A status of zero is the only result that counts as success. Any other code turns
                // into false, and the code itself is not returned.
                uint nStatus = (uint)output["ReturnValue"];

                if (nStatus == 0)
                {
                    bResult = true;
                }

                return bResult;
            }
            catch (ManagementException)
            {
                throw;
            }
        }
    }
}
