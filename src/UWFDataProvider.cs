/*
 * Sits between the UI and a WMI data source for UWF. It reads UWF state into UwfConfig objects and
 * writes edited settings back. The constructor creates the data source, caches physical memory
 * size and three registry defaults, and fills the protected volume and drive letter lists that
 * later file calls pass along. GetUWFConfiguration builds a snapshot, deriving threshold
 * percentages and merging current and next-session exclusion lists. UpdateUWFConfiguration applies
 * one chosen setting through the data source or the application's HKLM key and reloads exclusion
 * lists afterwards. Registry exclusions and the reboot delay first commit key values through
 * CommitRegistryKey, which walks a key tree recursively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Management;

namespace LanteZa
{
    using System;
    using System.Security.Permissions;
    using System.Windows;
    using Microsoft.Win32;
    using System.IO;


    /// <summary>
    /// Each instance owns one data source and one pair of protected lists for its whole lifetime.
    /// The lists are filled only in the constructor.
    /// </summary>
    public class UWFDataProvider
    {
        /// <summary>
        /// Every WMI read and write in this class goes through this one instance, created first in
        /// the constructor.
        /// </summary>
        private WMIDataSource m_wmiDataSrc;
        /// <summary>
        /// Filled together with m_protectedDriveLetters by the constructor, and passed as a pair to
        /// every file commit, file exclusion and cached-file call.
        /// </summary>
        private List<string> m_protectedVolumes = new List<string>();
        private List<string> m_protectedDriveLetters = new List<string>();
        /// <summary>
        /// Read once at construction; later changes are not picked up.
        /// </summary>
        private UInt64 m_PhysicalMemSize;
        /// <summary>
        /// These three defaults come from the application's registry key at construction and are
        /// not refreshed.
        /// </summary>
        private int m_RebootDelayDefault;
        private int m_WarningPercentageDefault;
        private int m_CriticalPercentageDefault;

        /// <summary>
        /// Initializes a new instance of the <see cref="UWFDataProvider"/> class.
        /// </summary>
        public UWFDataProvider()
        {
            // Must come first, since the next line and GetProtectedVolumesAndDrives read from it.
            m_wmiDataSrc = new WMIDataSource();
            m_PhysicalMemSize = m_wmiDataSrc.PhysicalMemSize;
            // Unboxing casts: each value must exist under the application key as a 32-bit integer.
            // A missing value comes back null and the cast throws NullReferenceException; a value
            // of another type throws InvalidCastException.
            m_WarningPercentageDefault = (int)UWFDataProvider.GetRegistryValue("MemLev1Default");
            m_CriticalPercentageDefault = (int)UWFDataProvider.GetRegistryValue("MemLev2Default");
            m_RebootDelayDefault = (int)UWFDataProvider.GetRegistryValue("RebootDelayDefault");
            // Fills both lists in place; they are not read again for the lifetime of the provider.
            GetProtectedVolumesAndDrives(m_protectedVolumes, m_protectedDriveLetters);
        }

        /// <summary>
        /// Rounds half up to two decimals by scaling, truncating and scaling back. For example,
        /// 0.756 becomes 75.6, then 76.1 after adding 0.5, then 76 after the int cast, then about
        /// 0.76. An input of exactly 1 is returned unchanged.
        /// </summary>
        public static double Round(double x)
        {
            // do not round if the highest digit is special
            if (x == 1)
            {
                return x;
            }

            double tmp = x * Math.Pow(10, 2);
            tmp = (int)(tmp + 0.5);
            return tmp * Math.Pow(10, -2);
        }

        /// <summary>
        /// Returns the value cached by the constructor without querying the data source again.
        /// </summary>
        public UInt64 PhysicalMemSize
        {
            get
            {
                return m_PhysicalMemSize;
            }
        }

        public int DefaultRebootDelay
        {
            get
            {
                return this.m_RebootDelayDefault;
            }
        }

        public int DefaultWarningPercentage
        {
            get
            {
                return this.m_WarningPercentageDefault;
            }
        }

        public int DefaultCriticalPercentage
        {
            get
            {
                return this.m_CriticalPercentageDefault;
            }
        }

        /// <summary>
        /// Gets the overlay consumption.
        /// </summary>
        /// <returns>Overlay consumption value</returns>
        public UInt32 GetOverlayConsumption()
        {
            // Read from the data source's property on each call; nothing is cached in this class.
            return m_wmiDataSrc.OverlayConsumption;
        }

        /// <summary>
        /// Gets the overlay cached files.
        /// </summary>
        /// <param name="lstFiles">An CachedFile collection object</param>
        public void GetOverlayCachedFiles(IList<CachedFile> lstFiles)
        {
            // A null list is ignored and nothing is queried.
            if (lstFiles == null)
            {
                return;
            }
            
            // Cleared first, so afterwards the list holds only what the data source adds and no
            // entries from an earlier call.
            lstFiles.Clear();

            m_wmiDataSrc.GetOverlayCachedFiles(lstFiles, m_protectedVolumes, m_protectedDriveLetters);     
        }

        // Get UWF configuration
        public UwfConfig GetUWFConfiguration()
        {
            // A new object is filled on every call from the data source and the registry; the
            // provider keeps no copy of it.
            UwfConfig uwfConfig = new UwfConfig();

            try
            {
                uwfConfig.CurrentEnabled = m_wmiDataSrc.CurrentEnabled;
                uwfConfig.NextEnabled = m_wmiDataSrc.NextEnabled;
                uwfConfig.UWFServicingNextEnabled = m_wmiDataSrc.NextServicingEnabled;
                // The display text follows the current session's state, not the next session's.
                uwfConfig.CurrentUWFState = uwfConfig.CurrentEnabled ? "Enabled" : "Disabled";

                uwfConfig.WindowsUpdateSvcEnabled = m_wmiDataSrc.WindowsUpdateSvcEnabled;
                
                // Joins drive letters with ", " and no trailing separator. Two entries "C:" and
                // "D:" give "C:, D:"; no protected volumes leave the string empty.
                string strProtectedVolumes = string.Empty;
                for (int i = 0; i < this.m_protectedVolumes.Count; i++)
                {
                    if (i == 0)
                    {
                        strProtectedVolumes += this.m_protectedDriveLetters[i];
                    }
                    else
                    {
                        strProtectedVolumes = strProtectedVolumes + ", " + this.m_protectedDriveLetters[i];
                    }
                }
                uwfConfig.ProtectedVolumes = strProtectedVolumes;

                uwfConfig.MaxOverlaySizeCurrent = m_wmiDataSrc.CurrentMaximumSize;
                uwfConfig.MaxOverlaySizeNext = m_wmiDataSrc.NextMaximumSize;

                uwfConfig.WarningThreshold = m_wmiDataSrc.WarningOverlayThreshold;
                uwfConfig.CriticalThreshold = m_wmiDataSrc.CriticalOverlayThreshold;

                // Percentages are derived from the stored byte thresholds over the next-session
                // maximum size and rounded to two decimals before scaling, e.g. 768/1024 = 0.75
                // gives 75; the scaled value is rounded too, since 0.29 * 100 falls just short of
                // 29. A MaxOverlaySizeNext of zero makes the division yield infinity or NaN
                // before the int cast.
                uwfConfig.WaringPercentage = (int)Math.Round(Round((double)uwfConfig.WarningThreshold / uwfConfig.MaxOverlaySizeNext) * 100);
                uwfConfig.CriticalPercentage = (int)Math.Round(Round((double)uwfConfig.CriticalThreshold / uwfConfig.MaxOverlaySizeNext) * 100);

                // The reboot delay is read from the registry, not from WMI, and is subject to the
                // same unboxing rule as the constructor's defaults.
                uwfConfig.RebootDelay = (int)UWFDataProvider.GetRegistryValue("RebootDelay");

                // Both calls rebuild the exclusion lists in place. The returned object therefore
                // carries fresh lists with every item marked None.
                this.UpdateFileExclusion(uwfConfig);

                this.UpdateRegistryExclusion(uwfConfig);
            }
            catch
            {
                throw;
            }

            return uwfConfig;
        }

        /// <summary>
        /// Updates the UWF configuration (for some options immediately by synchronous call,
        /// for others by registry).
        /// </summary>
        /// <param name="uiUwfConfig">The UI uwf config.</param>
        /// <param name="op">The option.</param>
        /// <returns>
        /// true : succeed to update uwf configuration
        /// false : for some options, to just update registry value and wait for refresh
        /// </returns>
        public bool UpdateUWFConfiguration(UwfConfig uiUwfConfig, UpdateOption op)
        {
            // A null config returns false at once. Every other path either returns true or lets an
            // exception propagate.
            bool bRes = false;
            if (uiUwfConfig == null)
            {
                return bRes;
            }

            switch (op)
            {
                case UpdateOption.OverlaySize:
                    {
                        try
                        {
                            // The size is written before the thresholds, so if this write throws,
                            // neither threshold is touched. Both thresholds are then recomputed
                            // from the new size and the percentages held in the UI config.
                            m_wmiDataSrc.SetMaximumSize(uiUwfConfig.MaxOverlaySizeNext);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        uint warninglev = 0;
                        try
                        {
                            // The threshold in bytes is size times percentage, truncated by the
                            // uint cast. A size of 1024 at 80 percent gives 819.2, stored as 819.
                            // Dividing by 100d keeps integer division from cutting the percentage
                            // to zero. The UI config gets the new threshold only after the set
                            // succeeds.
                            warninglev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.WaringPercentage / 100d));
                            m_wmiDataSrc.SetWarningThreshold(warninglev);
                            uiUwfConfig.WarningThreshold = warninglev;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        uint criticallev = 0;
                        try
                        {
                            criticallev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.CriticalPercentage / 100d));
                            m_wmiDataSrc.SetCriticalThreshold(criticallev);
                            uiUwfConfig.CriticalThreshold = criticallev;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        bRes = true;
                    }

                    break;
                case UpdateOption.WarningPercentage:
                    {
                        uint warninglev = 0;
                        try
                        {
                            // Only the warning threshold changes. MaxOverlaySizeNext is taken from
                            // the UI config as it stands, not re-read from the data source.
                            warninglev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.WaringPercentage / 100d));
                            m_wmiDataSrc.SetWarningThreshold(warninglev);
                            uiUwfConfig.WarningThreshold = warninglev;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        bRes = true;
                    }

                    break;
                case UpdateOption.CriticalPercentage:
                    {
                        uint criticallev = 0;
                        try
                        {
                            criticallev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.CriticalPercentage / 100d));
                            m_wmiDataSrc.SetCriticalThreshold(criticallev);
                            uiUwfConfig.CriticalThreshold = criticallev;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        bRes = true;
                    }

                    break;
                case UpdateOption.RebootDelay:
                    {
                        try
                        {
                            // Writes the delay under the same application key that SetRegValue
                            // always uses. Then every value under that key goes to
                            // CommitRegistryKey with true as its session flag.
                            UWFDataProvider.SetRegValue("RebootDelay", uiUwfConfig.RebootDelay);
                            this.CommitRegistryKey(@"HKLM\SOFTWARE\IXVEVO\LanteZa", true);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        bRes = true;
                    }

                    break;
                case UpdateOption.FileExclusion:
                    {
                        // Only items marked Add or Remove are acted on; items marked None are
                        // passed over.
                        foreach (ExcludedFile file in uiUwfConfig.ExcludedFiles)
                        {
                            if (file.DataSrcUpdate == ExcludedItemUpdateOption.Add)
                            {
                                bool bIsDirectory = false;
                                string filePath = file.FilePath;
                                // A path that is neither an existing file nor an existing
                                // directory is reported in a message box and skipped, and the loop
                                // moves to the next item.
                                if (!File.Exists(filePath))
                                {
                                    if (Directory.Exists(filePath))
                                    {
                                        bIsDirectory = true;
                                    }
                                    else
                                    {
                                        MessageBox.Show(filePath + " is not a valid file or directory.", "Add exclusion failed");
                                        continue;
                                    }
                                }

                                // Commit files before setting exclusion only when bIsDirectory is false. If it is a directory, skip committing
                                // it's files since committing folders might be really slow.
                                if (!bIsDirectory)
                                {
                                    try
                                    {
                                        this.CommitFile(file.FilePath, false);
                                    }
                                    catch (Exception)
                                    {
                                        // Should not interrupt the process even if commiting fails.
                                    }
                                }

                                try
                                {
                                    m_wmiDataSrc.AddExclusion(file.FilePath, false, m_protectedVolumes, m_protectedDriveLetters);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message, "Add exclusion failed");    

                                    // Should not interrupt the process even if setting exclusion fails.
                                }
                            }
                            else if (file.DataSrcUpdate == ExcludedItemUpdateOption.Remove)
                            {
                                try
                                {
                                    m_wmiDataSrc.RemoveExclusionFile(file.FilePath, false, m_protectedVolumes, m_protectedDriveLetters);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message, "Remove exclusion failed");

                                    // Should not interrupt the process even if removing exclusion fails.
                                }
                            }
                        }

                        // Reloading from the data source replaces the edited list. Pending marks
                        // are dropped, and items that failed show as the source now reports them.
                        // The case still returns true when single items failed.
                        UpdateFileExclusion(uiUwfConfig);

                        bRes = true;
                    }

                    break;
                case UpdateOption.RegistryExclusion:
                    {
                        // Unlike file exclusions, the first failure here is rethrown. Later items
                        // stay unprocessed and the list is not reloaded.
                        foreach (ExcludedFile file in uiUwfConfig.ExcludedRegistries)
                        {
                            try
                            {
                                if (file.DataSrcUpdate == ExcludedItemUpdateOption.Add)
                                {
                                    // The key's values are committed before the key is excluded.
                                    // CommitRegistryKey only finds values when the path names an
                                    // HKLM key.
                                    this.CommitRegistryKey(file.FilePath, false);
                                    m_wmiDataSrc.AddRegistryExclusion(file.FilePath, false);
                                }
                                else if (file.DataSrcUpdate == ExcludedItemUpdateOption.Remove)
                                {
                                    m_wmiDataSrc.RemoveRegistryExclusion(file.FilePath, false);
                                }
                            }
                            catch (Exception)
                            {
                                bRes = false;
                                throw;
                            }
                        }
                      
                        UpdateRegistryExclusion(uiUwfConfig);
                        
                        bRes = true;
                    }

                    break;
                case UpdateOption.UWFStateChange:
                    {
                        try
                        {
                            // The UI's next-session flag picks the call. It is not compared with
                            // the stored state first, so the call is made even when nothing
                            // changed.
                            if (uiUwfConfig.NextEnabled)
                            {
                                m_wmiDataSrc.EnableUWF();
                            }
                            else
                            {
                                m_wmiDataSrc.DisableUWF();
                            }
                        }
                        catch (Exception)
                        {
                            bRes = false;
                            throw;
                        }

                        bRes = true;
                    }

                    break;
                case UpdateOption.UWFServicingChange:
                    {
                        try
                        {
                            if (uiUwfConfig.UWFServicingNextEnabled)
                            {
                                m_wmiDataSrc.EnableServicing();
                            }
                            else
                            {
                                m_wmiDataSrc.DisableServicing();
                            }
                        }
                        catch (Exception)
                        {
                            bRes = false;
                            throw;
                        }

                        bRes = true;
                    }

                    break;
                // Any other option does nothing and reports success.
                default:
                    bRes = true;
                    break;
            }

            return bRes;
        }

        /// <summary>
        /// Updates UWF configuration.
        /// </summary>
        /// <param name="uiUwfConfig">UI uwf configuration.</param>
        private void UpdateUWFConfiguration(UwfConfig uiUwfConfig)
        {
            // Reads the stored configuration and applies only the fields whose UI value differs
            // from it. For each scalar setting whose write fails, the exception is swallowed and
            // the UI field is put back to the stored value. The caller's object then shows what
            // actually holds.
            UwfConfig uwfConfig = GetUWFConfiguration();

            if (uiUwfConfig.NextEnabled != uwfConfig.NextEnabled)
            {
                try
                {
                    if (uiUwfConfig.NextEnabled)
                    {
                        m_wmiDataSrc.EnableUWF();
                    }
                    else
                    {
                        m_wmiDataSrc.DisableUWF();
                    }
                }
                catch
                {
                    uiUwfConfig.NextEnabled = uwfConfig.NextEnabled;
                }
            }

            if (uiUwfConfig.UWFServicingNextEnabled != uwfConfig.UWFServicingNextEnabled)
            {
                try
                {
                    if (uiUwfConfig.UWFServicingNextEnabled)
                    {
                        m_wmiDataSrc.EnableServicing();
                    }
                    else
                    {
                        m_wmiDataSrc.DisableServicing();
                    }
                }
                catch
                {
                    uiUwfConfig.UWFServicingNextEnabled = uwfConfig.UWFServicingNextEnabled;
                }
            }

            // Protected volumes are not written: any UI difference is replaced with the stored
            // string.
            if (uiUwfConfig.ProtectedVolumes != uwfConfig.ProtectedVolumes)
            {
                uiUwfConfig.ProtectedVolumes = uwfConfig.ProtectedVolumes;
            }

            // These flags record that the max-size branch already wrote a threshold, so the
            // percentage checks below don't write it a second time.
            bool bWarningPercentageUpdated = false;
            bool bCriticalPercentageUpdated = false;

            if (uiUwfConfig.MaxOverlaySizeNext != uwfConfig.MaxOverlaySizeNext)
            {
                bool bRes = true;
                try
                {
                    m_wmiDataSrc.SetMaximumSize(uiUwfConfig.MaxOverlaySizeNext);
                }
                catch
                {
                    bRes = false;
                    // On failure the UI size reverts, and both threshold writes in this branch are
                    // skipped.
                    uiUwfConfig.MaxOverlaySizeNext = uwfConfig.MaxOverlaySizeNext;
                }

                if (bRes)
                {
                    try
                    {
                        uint warninglev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.WaringPercentage / 100d));
                        m_wmiDataSrc.SetWarningThreshold(warninglev);
                        uiUwfConfig.WarningThreshold = warninglev;
                    }
                    catch
                    {
                        bRes = false;
                        uiUwfConfig.WaringPercentage = uwfConfig.WaringPercentage;
                        uiUwfConfig.WarningThreshold = uwfConfig.WarningThreshold;
                    }

                    if (bRes)
                    {
                        bWarningPercentageUpdated = true;
                    }

                    // Reset so that a failed warning write does not stop the critical threshold
                    // from being tried.
                    bRes = true;

                    try
                    {
                        uint criticallev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.CriticalPercentage / 100d));
                        m_wmiDataSrc.SetCriticalThreshold(criticallev);
                        uiUwfConfig.CriticalThreshold = criticallev;
                    }
                    catch
                    {
                        bRes = false;
                        uiUwfConfig.CriticalPercentage = uwfConfig.CriticalPercentage;
                        uiUwfConfig.CriticalThreshold = uwfConfig.CriticalThreshold;
                    }

                    if (bRes)
                    {
                        bCriticalPercentageUpdated = true;
                    }
                }
            }

            // Reached when only the percentage changed, or when the max-size branch did not write
            // it. The threshold uses the UI size, which has already reverted if the size write
            // failed.
            if (uiUwfConfig.WaringPercentage != uwfConfig.WaringPercentage && !bWarningPercentageUpdated)
            {
                try
                {
                    uint warninglev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.WaringPercentage / 100d));
                    m_wmiDataSrc.SetWarningThreshold(warninglev);
                    uiUwfConfig.WarningThreshold = warninglev;
                }
                catch
                {
                    uiUwfConfig.WaringPercentage = uwfConfig.WaringPercentage;
                    uiUwfConfig.WarningThreshold = uwfConfig.WarningThreshold;
                }
            }

            if (uiUwfConfig.CriticalPercentage != uwfConfig.CriticalPercentage && !bCriticalPercentageUpdated)
            {
                try
                {
                    uint criticallev = (uint)(uiUwfConfig.MaxOverlaySizeNext * (uiUwfConfig.CriticalPercentage / 100d));
                    m_wmiDataSrc.SetCriticalThreshold(criticallev);
                    uiUwfConfig.CriticalThreshold = criticallev;
                }
                catch
                {
                    uiUwfConfig.CriticalPercentage = uwfConfig.CriticalPercentage;
                    uiUwfConfig.CriticalThreshold = uwfConfig.CriticalThreshold;
                }
            }

            // Unlike the public RebootDelay case, the application key is not committed after this
            // write.
            if (uiUwfConfig.RebootDelay != uwfConfig.RebootDelay)
            {
                try
                {
                    UWFDataProvider.SetRegValue("RebootDelay", uiUwfConfig.RebootDelay);
                }
                catch
                {
                    uiUwfConfig.RebootDelay = uwfConfig.RebootDelay;
                }
            }

            // Exclusion failures are rethrown, unlike the scalar settings above. An error
            // therefore stops the remaining exclusions and the list reload.
            foreach (ExcludedFile file in uiUwfConfig.ExcludedFiles)
            {
                try
                {
                    if (file.DataSrcUpdate == ExcludedItemUpdateOption.Add)
                    {
                        m_wmiDataSrc.AddExclusion(file.FilePath, false, m_protectedVolumes, m_protectedDriveLetters);
                    }
                    else if (file.DataSrcUpdate == ExcludedItemUpdateOption.Remove)
                    {
                        m_wmiDataSrc.RemoveExclusionFile(file.FilePath, false, m_protectedVolumes, m_protectedDriveLetters);
                    }
                }
                catch
                {
                    throw;
                }
            }
            
            UpdateFileExclusion(uiUwfConfig);

            foreach (ExcludedFile file in uiUwfConfig.ExcludedRegistries)
            {
                try
                {
                    if (file.DataSrcUpdate == ExcludedItemUpdateOption.Add)
                    {
                        this.CommitRegistryKey(file.FilePath, false);
                        m_wmiDataSrc.AddRegistryExclusion(file.FilePath, false);
                    }
                    else if (file.DataSrcUpdate == ExcludedItemUpdateOption.Remove)
                    {
                        m_wmiDataSrc.RemoveRegistryExclusion(file.FilePath, false);
                    }
                }
                catch
                {
                    throw;
                }
            }
            
            UpdateRegistryExclusion(uiUwfConfig); 
        }

        /// <summary>
        /// Passes the protected lists along with the path. The result comes straight from the data
        /// source, and any exception propagates to the caller.
        /// </summary>
        public bool CommitFile(string fullFileName, bool bCurrentSession)
        {
            bool bRes = false;
            try
            {
                bRes = m_wmiDataSrc.CommitFile(fullFileName, bCurrentSession, m_protectedVolumes, m_protectedDriveLetters);
            }
            catch
            {
                bRes = false;
                throw;
            }

            return bRes;
        }

        public bool CommitRegistryKey(string fullKeyName, bool bCurrentSession)
        {
            // Flattens the key and all its subkeys into pairs of key name and value name, then
            // commits each pair in turn. The returned flag is the result of the last commit only.
            // A tree with no values, or a path outside HKLM, yields an empty list and returns
            // false.
            bool bRes = false;
            try
            {
                List<RegistryKeyValuePair> keyValuePairList = new List<RegistryKeyValuePair>();

                GetKeyValues(fullKeyName, keyValuePairList);

                foreach (RegistryKeyValuePair keyvalue in keyValuePairList)
                {
                    bRes = m_wmiDataSrc.CommitRegistry(keyvalue.Key, keyvalue.Value, bCurrentSession);
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }

            return bRes;
        }

        /// <summary>
        /// Takes the text before the first backslash as the hive and accepts only the short or long
        /// HKLM name, ignoring case. The index skips the hive name and its backslash:
        /// "HKLM\SOFTWARE\A" gives 5, so Substring(5) is "SOFTWARE\A", and
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\A" gives 19. A path with no backslash returns false.
        /// </summary>
        private static bool IsHKLM(string regKeyFullPath, out int iStartOfSubPath)
        {
            bool bRes = false;
            iStartOfSubPath = 0;
            int indexOfSlash = regKeyFullPath.IndexOf(@"\");
            if (indexOfSlash != -1)
            {
                string hiveName = regKeyFullPath.Substring(0, indexOfSlash);
                if (hiveName.Equals(@"HKLM", StringComparison.OrdinalIgnoreCase))
                {
                    iStartOfSubPath = 5;
                    bRes = true;
                }
                else if (hiveName.Equals(@"HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                {
                    iStartOfSubPath = 19;
                    bRes = true;
                }
            }

            return bRes;
        }

        /// <summary>
        /// Collects value names only, not their data; a null key adds nothing.
        /// </summary>
        private static void GetCurrentKeyValues(RegistryKey key, IList<string> values)
        {
            if (key != null)
            {
                string[] curKeyValues = key.GetValueNames();

                foreach (string value in curKeyValues)
                {
                    values.Add(value);
                }
            }
        }

        /// <summary>
        /// Gets the registry key values for a given key and its values.
        /// Resursively gets the key and its subkeys and its values.
        /// </summary>
        /// <param name="regKeyFullPath">The reg key full path.</param>
        /// <param name="keyValuePairs">The keys and values list.</param>
        private static void GetKeyValues(string regKeyFullPath, IList<RegistryKeyValuePair> keyValuePairs)
        {
            int iStartOfSubPath = 0;
            // Paths in other hives end the call here and add no pairs.
            if (!IsHKLM(regKeyFullPath, out iStartOfSubPath))
            {
                return;
            }

            string subPath = regKeyFullPath.Substring(iStartOfSubPath);
            // Opened read-only; a missing key yields null and adds nothing.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(subPath);

            if (key != null)
            {
                IList<string> oldKeyValues = new List<string>();
                GetCurrentKeyValues(key, oldKeyValues);
                foreach (string oldKeyValue in oldKeyValues)
                {
                    // Each pair holds the key's full name as RegistryKey.Name reports it,
                    // beginning with HKEY_LOCAL_MACHINE, and one value name.
                    keyValuePairs.Add(new RegistryKeyValuePair { Key = key.Name, Value = oldKeyValue });
                }
                oldKeyValues.Clear();

                string[] strSubKeys = key.GetSubKeyNames();
                foreach (string subkey in strSubKeys)
                {
                    RegistryKey rk = key.OpenSubKey(subkey);
                    if (rk != null)
                    {
                        // The recursion passes rk.Name, a full HKEY_LOCAL_MACHINE path. IsHKLM
                        // takes its 19-character branch, and the subkey is opened again from the
                        // root. Here rk serves only for its name and is closed right after.
                        GetKeyValues(rk.Name, keyValuePairs);
                        rk.Close();
                    }
                }

                key.Close();
            }
        }

        /// <summary>
        /// Gets the protected volumes and drives.
        /// </summary>
        /// <param name="volumes">An collection that stores volumes.</param>
        /// <param name="drives">An collection that stores drives.</param>
        private void GetProtectedVolumesAndDrives(IList<string> volumes, IList<string> drives)
        {
            // Fills both lists through the data source; called once, from the constructor.
            m_wmiDataSrc.GetProtectedVolumesAndDrives(volumes, drives);
        }

        /// <summary>
        /// Updates the File exclusion.
        /// </summary>
        /// <param name="uwfConfig">UWF configuration.</param>
        private void UpdateFileExclusion(UwfConfig uwfConfig)
        {
            // A null config is ignored and nothing is queried.
            if (uwfConfig == null)
            {
                return;
            }

            // Rebuilt from scratch, which discards any Add or Remove marks set by the UI.
            uwfConfig.ExcludedFiles.Clear();
            IList<string> curUwfExcludedFiles = m_wmiDataSrc.GetExclusionFiles(true, m_protectedVolumes, m_protectedDriveLetters);
            IList<string> nextUwfExcludedFiles = m_wmiDataSrc.GetExclusionFiles(false, m_protectedVolumes, m_protectedDriveLetters);

            // Merges both sessions into one list with one icon per state. A path in both lists
            // gets Existed, a path only in the current list TobeRemoved, and a path only in the
            // next list TobeAdded. For current {A, B} and next {B, C}, the result is A
            // TobeRemoved, B Existed, C TobeAdded. Matching is exact and case-sensitive.
            foreach (string oldFile in curUwfExcludedFiles)
            {
                if (nextUwfExcludedFiles.Contains(oldFile))
                {
                    uwfConfig.ExcludedFiles.Add(new ExcludedFile { ImagePath = "Images/Existed.ico", FilePath = oldFile, DataSrcUpdate = ExcludedItemUpdateOption.None });
                }
                else
                {
                    uwfConfig.ExcludedFiles.Add(new ExcludedFile { ImagePath = "Images/TobeRemoved.ico", FilePath = oldFile, DataSrcUpdate = ExcludedItemUpdateOption.None });
                }
            }

            foreach (string newFile in nextUwfExcludedFiles)
            {
                if (!curUwfExcludedFiles.Contains(newFile))
                {
                    uwfConfig.ExcludedFiles.Add(new ExcludedFile { ImagePath = "Images/TobeAdded.ico", FilePath = newFile, DataSrcUpdate = ExcludedItemUpdateOption.None });
                }
            }
        }

        /// <summary>
        /// Updates the Registry exclusion.
        /// </summary>
        /// <param name="uwfConfig">UWF configuration.</param>
        private void UpdateRegistryExclusion(UwfConfig uwfConfig)
        {
            if (uwfConfig == null)
            {
                return;
            }

            // Same merge as UpdateFileExclusion, applied to registry exclusions, which take no
            // protected lists.
            uwfConfig.ExcludedRegistries.Clear();
            IList<string> curUwfExcludedRegs = m_wmiDataSrc.GetExclusionRegistries(true);
            IList<string> nextUwfExcludedRegs = m_wmiDataSrc.GetExclusionRegistries(false);

            foreach (string oldReg in curUwfExcludedRegs)
            {
                if (nextUwfExcludedRegs.Contains(oldReg))
                {
                    uwfConfig.ExcludedRegistries.Add(new ExcludedFile { ImagePath = "Images/Existed.ico", FilePath = oldReg, DataSrcUpdate = ExcludedItemUpdateOption.None });
                }
                else
                {
                    uwfConfig.ExcludedRegistries.Add(new ExcludedFile { ImagePath = "Images/TobeRemoved.ico", FilePath = oldReg, DataSrcUpdate = ExcludedItemUpdateOption.None });
                }
            }

            foreach (string newReg in nextUwfExcludedRegs)
            {
                if (!curUwfExcludedRegs.Contains(newReg))
                {
                    uwfConfig.ExcludedRegistries.Add(new ExcludedFile { ImagePath = "Images/TobeAdded.ico", FilePath = newReg, DataSrcUpdate = ExcludedItemUpdateOption.None });
                }
            }
        }

        /// <summary>
        /// Gets the registry value.
        /// </summary>
        /// <param name="key">The key of value to get.</param>
        /// <returns>value</returns>
        public static object GetRegistryValue(string key)
        {
            // Returns null when the application key or the named value is absent. The key is
            // opened read-only and closed in finally whether or not reading throws.
            object value = null;
            RegistryKey rootKey = Registry.LocalMachine;
            RegistryKey rk = null;
            try
            {
                rk = rootKey.OpenSubKey("SOFTWARE\\IXVEVO\\LanteZa\\");
                if (rk != null)
                {
                    value = rk.GetValue(key);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }

            return value;
        }

        /// <summary>
        /// Sets the registry value.
        /// </summary>
        /// <param name="regKey">The registry key to set.</param>
        /// <param name="regValue">The registry value to set.</param>
        public static void SetRegValue(string regKey, object regValue)
        {
            RegistryKey rootKey = Registry.LocalMachine;
            RegistryKey rk = null;
            try
            {
                // CreateSubKey opens the key for writing and creates it if missing. SetValue picks
                // the registry type from the object, so a boxed int is stored as a 32-bit value,
                // the form that GetRegistryValue's callers unbox.
                rk = rootKey.CreateSubKey("SOFTWARE\\IXVEVO\\LanteZa\\");
                if (rk != null)
                {
                    rk.SetValue(regKey, regValue);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }
        }
    }

    /// <summary>
    /// The setting that UWFDataProvider.UpdateUWFConfiguration applies.
    /// </summary>
    public enum UpdateOption
    {
        /// <summary>
        /// Each member selects one case of UpdateUWFConfiguration. Only RebootDelay writes to the
        /// registry. OverlaySize also rewrites both thresholds.
        /// </summary>
        OverlaySize,
        WarningPercentage,
        CriticalPercentage,
        RebootDelay,
        /// <summary>
        /// Both act only on items marked Add or Remove and then reload the matching list.
        /// </summary>
        FileExclusion,
        RegistryExclusion,
        UWFStateChange,
        UWFServicingChange
    }

    /// <summary>
    /// Shows the wait cursor for the lifetime of an instance, used through a using block.
    /// Construction saves the current override and Dispose restores it. Nested instances unwind in
    /// reverse order, so the outermost saved cursor returns only when the outermost instance is
    /// disposed.
    /// </summary>
    internal class WaitCursor : IDisposable
    {
        /// <summary>
        /// Null when no override was set before, in which case Dispose clears the override.
        /// </summary>
        private Cursor m_previousCursor;

        public WaitCursor()
        {
            this.m_previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        /// <summary>
        /// Disposing again sets the same saved cursor once more, with no further effect.
        /// </summary>
        public void Dispose()
        {
            Mouse.OverrideCursor = this.m_previousCursor;
        }
    }
}
