// Stand-in for one Windows machine as WMI shows it: the Unified Write Filter provider's classes in
// root\standardcimv2\embedded and the two root\CIMV2 classes that WMIDataSource reads. A test sets up
// UwfMachine.Current; the System.Management stand-in reads it and its methods change it.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class UwfVolume
    {
        public string DriveLetter;
        public string VolumeName;
        public bool Protected;
        public List<string> CurrentExclusions = new List<string>();
        public List<string> NextExclusions = new List<string>();

        /// <summary>
        /// Files that the overlay holds on this volume, named relative to it, with their sizes.
        /// </summary>
        public Dictionary<string, ulong> OverlayFiles = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
    }

    public class UwfMachine
    {
        public static UwfMachine Current = new UwfMachine();

        internal const string UwfNameSpace = @"root\standardcimv2\embedded";
        internal const string CimNameSpace = @"root\cimv2";

        private const uint Done = 0;
        private const uint NotFound = 2;
        private const uint AccessDenied = 5;

        public bool CurrentEnabled;
        public bool NextEnabled;
        public bool CurrentServicingEnabled;
        public bool NextServicingEnabled;
        public uint CurrentMaximumSize;
        public uint NextMaximumSize;
        public uint OverlayConsumption;
        public uint WarningOverlayThreshold;
        public uint CriticalOverlayThreshold;
        public List<UwfVolume> Volumes = new List<UwfVolume>();
        public List<string> CurrentRegistryExclusions = new List<string>();
        public List<string> NextRegistryExclusions = new List<string>();

        /// <summary>
        /// The values that CommitRegistry has committed, each as its key, a backslash and its name.
        /// </summary>
        public List<string> CommittedRegistryValues = new List<string>();

        /// <summary>
        /// The capacity in bytes of each memory module.
        /// </summary>
        public List<ulong> MemoryModules = new List<ulong>();

        /// <summary>
        /// Each service's start mode by its name, e.g. "wuauserv" to "Disabled".
        /// </summary>
        public Dictionary<string, string> ServiceStartModes = new Dictionary<string, string>();

        internal static void CheckNameSpace(string nameSpace)
        {
            if (nameSpace != UwfNameSpace && nameSpace != CimNameSpace)
            {
                throw new ManagementException("Invalid namespace");
            }
        }

        /// <summary>
        /// A new snapshot of every instance of the class in the namespace, as WMI gives them.
        /// </summary>
        internal IEnumerable<ManagementObject> Instances(string nameSpace, string className)
        {
            CheckNameSpace(nameSpace);
            List<ManagementObject> all = new List<ManagementObject>();
            switch (nameSpace + ":" + className.ToLowerInvariant())
            {
                // Each module carries only Capacity, and each service carries only Name and
                // StartMode. WMI's Win32_PhysicalMemory and Win32_Service instances carry many
                // more properties, such as Speed or State.
                case CimNameSpace + ":win32_physicalmemory":
                    all.AddRange(MemoryModules.Select(c => new ManagementObject(NoMethod, "Capacity", c)));
                    break;
                case CimNameSpace + ":win32_service":
                    all.AddRange(ServiceStartModes.Select(s => new ManagementObject(NoMethod, "Name", s.Key, "StartMode", s.Value)));
                    break;
                case UwfNameSpace + ":uwf_filter":
                    all.Add(new ManagementObject(FilterMethod, "Id", "UWF_Filter", "CurrentEnabled", CurrentEnabled, "NextEnabled", NextEnabled));
                    break;
                case UwfNameSpace + ":uwf_overlay":
                    all.Add(new ManagementObject(OverlayMethod, "Id", "UWF_Overlay", "OverlayConsumption", OverlayConsumption,
                        "WarningOverlayThreshold", WarningOverlayThreshold, "CriticalOverlayThreshold", CriticalOverlayThreshold));
                    break;
                case UwfNameSpace + ":uwf_servicing":
                    all.Add(new ManagementObject((m, i, o) => ServicingMethod(true, m), "CurrentSession", true, "ServicingEnabled", CurrentServicingEnabled));
                    all.Add(new ManagementObject((m, i, o) => ServicingMethod(false, m), "CurrentSession", false, "ServicingEnabled", NextServicingEnabled));
                    break;
                case UwfNameSpace + ":uwf_overlayconfig":
                    all.Add(new ManagementObject((m, i, o) => OverlayConfigMethod(true, m, i), "CurrentSession", true, "MaximumSize", CurrentMaximumSize));
                    all.Add(new ManagementObject((m, i, o) => OverlayConfigMethod(false, m, i), "CurrentSession", false, "MaximumSize", NextMaximumSize));
                    break;
                case UwfNameSpace + ":uwf_registryfilter":
                    all.Add(new ManagementObject((m, i, o) => RegistryFilterMethod(CurrentRegistryExclusions, m, i, o), "CurrentSession", true));
                    all.Add(new ManagementObject((m, i, o) => RegistryFilterMethod(NextRegistryExclusions, m, i, o), "CurrentSession", false));
                    break;
                case UwfNameSpace + ":uwf_volume":
                    foreach (UwfVolume volume in Volumes)
                    {
                        foreach (bool current in new[] { true, false })
                        {
                            List<string> exclusions = current ? volume.CurrentExclusions : volume.NextExclusions;
                            all.Add(new ManagementObject((m, i, o) => VolumeMethod(volume, exclusions, m, i, o),
                                "CurrentSession", current, "DriveLetter", volume.DriveLetter, "VolumeName", volume.VolumeName, "Protected", volume.Protected));
                        }
                    }
                    break;
                default:
                    throw new ManagementException("Invalid class");
            }
            return all;
        }

        private static string Argument(ManagementBaseObject inParameters, string name)
        {
            object value;
            inParameters.Properties.TryGetValue(name, out value);
            return value as string;
        }

        private static uint NoMethod(string method, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            throw new ManagementException("Method not found: " + method);
        }

        /// <summary>
        /// The filter's state changes for the next session only.
        /// </summary>
        private uint FilterMethod(string method, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            // Only Enable and Disable are carried out. UWF_Filter's other methods, such as
            // RestartSystem and ShutdownSystem, throw here as unknown methods.
            switch (method)
            {
                case "Enable":
                    NextEnabled = true;
                    return Done;
                case "Disable":
                    NextEnabled = false;
                    return Done;
                default:
                    return NoMethod(method, inParameters, outParameters);
            }
        }

        private uint ServicingMethod(bool currentSession, string method)
        {
            if (method != "Enable" && method != "Disable")
            {
                return NoMethod(method, null, null);
            }
            if (currentSession)
            {
                return AccessDenied;
            }
            NextServicingEnabled = method == "Enable";
            return Done;
        }

        private uint OverlayConfigMethod(bool currentSession, string method, ManagementBaseObject inParameters)
        {
            if (method != "SetMaximumSize")
            {
                return NoMethod(method, inParameters, null);
            }
            if (currentSession)
            {
                return AccessDenied;
            }
            NextMaximumSize = (uint)inParameters["size"];
            return Done;
        }

        private uint OverlayMethod(string method, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            switch (method)
            {
                case "SetWarningThreshold":
                    WarningOverlayThreshold = (uint)inParameters["size"];
                    return Done;
                case "SetCriticalThreshold":
                    CriticalOverlayThreshold = (uint)inParameters["size"];
                    return Done;
                case "GetOverlayFiles":
                    UwfVolume volume = Volumes.FirstOrDefault(v => string.Equals(v.VolumeName, Argument(inParameters, "Volume"), StringComparison.OrdinalIgnoreCase));
                    if (volume == null)
                    {
                        return NotFound;
                    }
                    outParameters["OverlayFiles"] = volume.OverlayFiles
                        .Select(f => (ManagementBaseObject)new ManagementObject(NoMethod, "FileName", f.Key, "FileSize", f.Value)).ToArray();
                    return Done;
                default:
                    return NoMethod(method, inParameters, outParameters);
            }
        }

        /// <summary>
        /// Adds to a session's file or registry exclusions, once whatever its case.
        /// </summary>
        private static uint AddExclusion(List<string> exclusions, string item)
        {
            if (!exclusions.Contains(item, StringComparer.OrdinalIgnoreCase))
            {
                exclusions.Add(item);
            }
            return Done;
        }

        private static uint RemoveExclusion(List<string> exclusions, string item)
        {
            return exclusions.RemoveAll(e => string.Equals(e, item, StringComparison.OrdinalIgnoreCase)) > 0 ? Done : NotFound;
        }

        private uint RegistryFilterMethod(List<string> exclusions, string method, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            string key = Argument(inParameters, "RegistryKey");
            switch (method)
            {
                case "GetExclusions":
                    outParameters["ExcludedKeys"] = exclusions.Select(k => (ManagementBaseObject)new ManagementObject(NoMethod, "RegistryKey", k)).ToArray();
                    return Done;
                case "AddExclusion":
                    return AddExclusion(exclusions, key);
                case "RemoveExclusion":
                    return RemoveExclusion(exclusions, key);
                case "CommitRegistry":
                    // This only records the key and value name in CommittedRegistryValues.
                    // UWF_RegistryFilter's CommitRegistry writes the value's data to the registry
                    // beneath the overlay.
                    CommittedRegistryValues.Add(key + "\\" + Argument(inParameters, "ValueName"));
                    return Done;
                default:
                    return NoMethod(method, inParameters, outParameters);
            }
        }

        private static uint VolumeMethod(UwfVolume volume, List<string> exclusions, string method, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            string fileName = Argument(inParameters, "FileName");
            // UWF_Volume methods other than these, such as Protect and Unprotect, are not carried
            // out here and throw as unknown methods.
            switch (method)
            {
                case "GetExclusions":
                    outParameters["ExcludedFiles"] = exclusions.Select(f => (ManagementBaseObject)new ManagementObject(NoMethod, "FileName", f)).ToArray();
                    return Done;
                case "AddExclusion":
                    return AddExclusion(exclusions, fileName);
                case "RemoveExclusion":
                    return RemoveExclusion(exclusions, fileName);
                case "RemoveAllExclusions":
                    exclusions.Clear();
                    return Done;
                case "CommitFile":
                    // The file's content goes to the volume, so the overlay no longer holds it.
                    return volume.OverlayFiles.Remove(fileName ?? string.Empty) ? Done : NotFound;
                default:
                    return NoMethod(method, inParameters, outParameters);
            }
        }
    }
}
