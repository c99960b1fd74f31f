using System.Collections.Generic;
using System.Linq;
using System.Management;
using LanteZa;
using Microsoft.Win32;
using Xunit;

// The stand-in's machine and the registry are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteZa.Tests
{
    public class UWFDataProviderTests
    {
        private const string VolumeC = @"\\?\Volume{0c}\";
        private const string VolumeD = @"\\?\Volume{0d}\";

        /// <summary>
        /// This is the machine that this test's instance installed as UwfMachine.Current. It is
        /// kept so a test can change the machine or read its lists directly.
        /// </summary>
        private readonly UwfMachine m_machine;

        /// <summary>
        /// One machine: UWF on now and next boot, servicing on for the next boot only, C: and D:
        /// protected and E: not, and the program's settings in the registry.
        /// </summary>
        public UWFDataProviderTests()
        {
            // The thresholds 1536 and 1843 against the next size 2048 give 0.75 and about 0.8999.
            // These round to 0.75 and 0.90, the 75 and 90 percent that
            // Start_ReadsTheWholeConfiguration expects.
            m_machine = new UwfMachine
            {
                CurrentEnabled = true,
                NextEnabled = true,
                NextServicingEnabled = true,
                CurrentMaximumSize = 1024,
                NextMaximumSize = 2048,
                OverlayConsumption = 300,
                WarningOverlayThreshold = 1536,
                CriticalOverlayThreshold = 1843,
                MemoryModules = { 4294967296, 2147483648 },
                ServiceStartModes = { { "wuauserv", "Disabled" } },
            };
            // Kept is in both sessions, Dropped is only in the current session and New is only in
            // the next, so there is one exclusion of each state. C: gets the same three files
            // below.
            m_machine.CurrentRegistryExclusions.AddRange(new[] { @"HKLM\SOFTWARE\Kept", @"HKLM\SOFTWARE\Dropped" });
            m_machine.NextRegistryExclusions.AddRange(new[] { @"HKLM\SOFTWARE\Kept", @"HKLM\SOFTWARE\New" });
            UwfVolume c = new UwfVolume { DriveLetter = "C:", VolumeName = VolumeC, Protected = true };
            c.CurrentExclusions.AddRange(new[] { @"\Kept", @"\Dropped" });
            c.NextExclusions.AddRange(new[] { @"\Kept", @"\New" });
            c.OverlayFiles.Add(@"\Users\a.txt", 10);
            // 5000000000 is larger than a uint can hold (4294967295), so the cached-files test
            // checks that file sizes stay 64-bit.
            c.OverlayFiles.Add(@"\big.bin", 5000000000);
            UwfVolume d = new UwfVolume { DriveLetter = "D:", VolumeName = VolumeD, Protected = true };
            d.OverlayFiles.Add(@"\d.txt", 3);
            // E: is left unprotected, so it must not appear among the protected volumes or accept
            // exclusions.
            m_machine.Volumes.AddRange(new[] { c, d, new UwfVolume { DriveLetter = "E:", VolumeName = @"\\?\Volume{0e}\" } });
            UwfMachine.Current = m_machine;

            // These are the defaults that NotificationDefaultsAndPhysicalMemory checks, and the
            // current reboot delay of 10 that GetUWFConfiguration reads back.
            UWFDataProvider.SetRegValue("MemLev1Default", 80);
            UWFDataProvider.SetRegValue("MemLev2Default", 90);
            UWFDataProvider.SetRegValue("RebootDelayDefault", 20);
            UWFDataProvider.SetRegValue("RebootDelay", 10);
        }

        /// <summary>
        /// Returns the image path of the one item with this path. Single throws if the path is
        /// missing or listed twice, so each use also checks that there is no duplicate.
        /// </summary>
        private static string Mark(IEnumerable<ExcludedFile> items, string path)
        {
            return items.Single(f => f.FilePath == path).ImagePath;
        }

        /// <summary>
        /// GetProtectedVolumesAndDrives fills the two lists that the file exclusion calls then take
        /// as arguments.
        /// </summary>
        private static WMIDataSource DataSource(List<string> volumes, List<string> drives)
        {
            WMIDataSource dataSource = new WMIDataSource();
            dataSource.GetProtectedVolumesAndDrives(volumes, drives);
            return dataSource;
        }

        [Fact]
        public void Start_ReadsTheWholeConfiguration()
        {
            UwfConfig config = new UWFDataProvider().GetUWFConfiguration();

            Assert.True(config.CurrentEnabled);
            Assert.True(config.NextEnabled);
            Assert.Equal("Enabled", config.CurrentUWFState);
            Assert.True(config.UWFServicingNextEnabled);
            // This is false because wuauserv is set up with the start mode Disabled.
            Assert.False(config.WindowsUpdateSvcEnabled);
            Assert.Equal("C:, D:", config.ProtectedVolumes);
            Assert.Equal(1024u, config.MaxOverlaySizeCurrent);
            Assert.Equal(2048u, config.MaxOverlaySizeNext);
            Assert.Equal(1536u, config.WarningThreshold);
            Assert.Equal(1843u, config.CriticalThreshold);
            Assert.Equal(75, config.WaringPercentage);
            Assert.Equal(90, config.CriticalPercentage);
            Assert.Equal(10, config.RebootDelay);

            // C: gives three file exclusions and D: gives none. Each is named with the drive
            // letter in front of its volume-relative path, so \Kept becomes C:\Kept.
            Assert.Equal(3, config.ExcludedFiles.Count);
            Assert.Equal("Images/Existed.ico", Mark(config.ExcludedFiles, @"C:\Kept"));
            Assert.Equal("Images/TobeRemoved.ico", Mark(config.ExcludedFiles, @"C:\Dropped"));
            Assert.Equal("Images/TobeAdded.ico", Mark(config.ExcludedFiles, @"C:\New"));
            Assert.Equal(3, config.ExcludedRegistries.Count);
            Assert.Equal("Images/Existed.ico", Mark(config.ExcludedRegistries, @"HKLM\SOFTWARE\Kept"));
            Assert.Equal("Images/TobeRemoved.ico", Mark(config.ExcludedRegistries, @"HKLM\SOFTWARE\Dropped"));
            Assert.Equal("Images/TobeAdded.ico", Mark(config.ExcludedRegistries, @"HKLM\SOFTWARE\New"));
        }

        [Fact]
        public void NotificationDefaultsAndPhysicalMemory_ComeFromTheRegistryAndTheModules()
        {
            UWFDataProvider provider = new UWFDataProvider();

            Assert.Equal(80, provider.DefaultWarningPercentage);
            Assert.Equal(90, provider.DefaultCriticalPercentage);
            Assert.Equal(20, provider.DefaultRebootDelay);
            // 4294967296 + 2147483648 bytes is 6442450944, and divided by 1048576 that is 6144, so
            // the size is expected in MiB.
            Assert.Equal(6144ul, provider.PhysicalMemSize);
        }

        [Fact]
        public void OverlayConsumption_IsRead()
        {
            Assert.Equal(300u, new UWFDataProvider().GetOverlayConsumption());
        }

        [Fact]
        public void CachedFiles_AreListedWithTheirDrive_AndAFailingVolumeIsSkipped()
        {
            UWFDataProvider provider = new UWFDataProvider();
            // D: goes away after the provider has read the protected volumes, so its call fails.
            m_machine.Volumes.RemoveAll(v => v.DriveLetter == "D:");
            // The stale entry must not survive, which shows that the list is emptied before it is
            // filled.
            List<CachedFile> files = new List<CachedFile> { new CachedFile { FileName = "stale" } };

            provider.GetOverlayCachedFiles(files);

            // Each overlay path gets its volume's drive letter. D:'s \d.txt is absent because that
            // volume can no longer be found, and C:'s files are still listed.
            Assert.Equal(new[] { @"C:\Users\a.txt", @"C:\big.bin" }, files.Select(f => f.FileName));
            Assert.Equal(new ulong[] { 10, 5000000000 }, files.Select(f => f.FileSize));
        }

        [Fact]
        public void CommitFile_TakesTheFileOutOfTheOverlay_AndRefusesOneThatIsNotThere()
        {
            UWFDataProvider provider = new UWFDataProvider();

            Assert.True(provider.CommitFile(@"C:\Users\a.txt", false));
            Assert.False(m_machine.Volumes[0].OverlayFiles.ContainsKey(@"\Users\a.txt"));
            Assert.False(provider.CommitFile(@"C:\missing.txt", false));
        }

        [Fact]
        public void CommitRegistryKey_CommitsEveryValueOfTheKeyAndItsSubkeys_AndNothingOutsideHKLM()
        {
            // This writes a real key with one value and a subkey with one more value, so a commit
            // must walk the subkeys to record both.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IXVEVO\CommitTest"))
            {
                key.SetValue("A", 1);
                using (RegistryKey sub = key.CreateSubKey("Sub"))
                {
                    sub.SetValue("B", "b");
                }
            }
            UWFDataProvider provider = new UWFDataProvider();

            try
            {
                Assert.False(provider.CommitRegistryKey(@"HKCU\SOFTWARE\IXVEVO\CommitTest", false));
                Assert.Empty(m_machine.CommittedRegistryValues);

                // The hive is given in lower case here and is still accepted, so the HKLM prefix
                // is matched without regard to case.
                Assert.True(provider.CommitRegistryKey(@"hklm\SOFTWARE\IXVEVO\CommitTest", false));
                // Key names come back as the registry spells them: Mono's in lower case.
                Assert.Equal(new[] { @"hkey_local_machine\software\ixvevo\committest\a", @"hkey_local_machine\software\ixvevo\committest\sub\b" },
                    m_machine.CommittedRegistryValues.Select(v => v.ToLowerInvariant()));
            }
            finally
            {
                // This runs even when an assert fails, so the test key does not stay behind in the
                // registry.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IXVEVO\CommitTest");
            }
        }

        // UpdateUWFConfiguration names MessageBox, which Mono can't compile, so each option is
        // tested through the calls that it makes and read back through GetUWFConfiguration.

        [Fact]
        public void UWFState_TurnsOffAndOnForTheNextBoot()
        {
            UWFDataProvider provider = new UWFDataProvider();
            WMIDataSource dataSource = new WMIDataSource();

            dataSource.DisableUWF();
            UwfConfig config = provider.GetUWFConfiguration();
            Assert.False(config.NextEnabled);
            Assert.True(config.CurrentEnabled);

            dataSource.EnableUWF();
            Assert.True(provider.GetUWFConfiguration().NextEnabled);
        }

        [Fact]
        public void Servicing_TurnsOffAndOnForTheNextBoot()
        {
            UWFDataProvider provider = new UWFDataProvider();
            WMIDataSource dataSource = new WMIDataSource();

            dataSource.DisableServicing();
            Assert.False(provider.GetUWFConfiguration().UWFServicingNextEnabled);

            dataSource.EnableServicing();
            Assert.True(provider.GetUWFConfiguration().UWFServicingNextEnabled);
        }

        [Fact]
        public void OverlaySize_ChangesForTheNextBoot_AndTheThresholdsKeepTheirPercentages()
        {
            UWFDataProvider provider = new UWFDataProvider();
            WMIDataSource dataSource = new WMIDataSource();

            // 4096 * 0.75 is 3072, and 4096 * 0.9 is 3686.4, which the cast truncates to 3686.
            // Against the new next size these read back as 0.75 and about 0.8999, so 75 and 90.
            dataSource.SetMaximumSize(4096);
            dataSource.SetWarningThreshold((uint)(4096 * (75 / 100d)));
            dataSource.SetCriticalThreshold((uint)(4096 * (90 / 100d)));

            UwfConfig config = provider.GetUWFConfiguration();
            // The current size stays 1024, because only the next-session MaximumSize changes.
            Assert.Equal(1024u, config.MaxOverlaySizeCurrent);
            Assert.Equal(4096u, config.MaxOverlaySizeNext);
            Assert.Equal(75, config.WaringPercentage);
            Assert.Equal(90, config.CriticalPercentage);
        }

        [Fact]
        public void Thresholds_AreSetAndReadAsPercentagesOfTheNextSize()
        {
            UWFDataProvider provider = new UWFDataProvider();
            WMIDataSource dataSource = new WMIDataSource();

            // 29 percent of 2048 is 593, which reads back as 0.29 and so as 29 again.
            dataSource.SetWarningThreshold((uint)(2048 * (29 / 100d)));
            // 2048 * 0.6 is 1228.8, which the cast truncates to 1228. Then 1228 / 2048 is about
            // 0.5996, which rounds to 0.60 and so reads back as 60.
            dataSource.SetCriticalThreshold((uint)(2048 * (60 / 100d)));

            UwfConfig config = provider.GetUWFConfiguration();
            Assert.Equal(593u, config.WarningThreshold);
            Assert.Equal(29, config.WaringPercentage);
            Assert.Equal(1228u, config.CriticalThreshold);
            Assert.Equal(60, config.CriticalPercentage);
        }

        [Fact]
        public void RebootDelay_IsWrittenAndItsKeyCommitted()
        {
            UWFDataProvider provider = new UWFDataProvider();

            UWFDataProvider.SetRegValue("RebootDelay", 30);
            // The key is named in full with the HKLM prefix. The assert below finds RebootDelay
            // among the values committed from it.
            Assert.True(provider.CommitRegistryKey(@"HKLM\SOFTWARE\IXVEVO\LanteZa", true));

            Assert.Equal(30, provider.GetUWFConfiguration().RebootDelay);
            Assert.Contains(m_machine.CommittedRegistryValues, v => v.EndsWith(@"\LanteZa\RebootDelay", System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void FileExclusions_AreAddedAndRemovedForTheNextBoot_OnProtectedDrivesOnly()
        {
            UWFDataProvider provider = new UWFDataProvider();
            List<string> volumes = new List<string>(), drives = new List<string>();
            WMIDataSource dataSource = DataSource(volumes, drives);

            // D:\Logs goes into D:'s next-session list. C:\Kept leaves C:'s next-session list but
            // stays in the current one, so it shows as to be removed.
            dataSource.AddExclusion(@"D:\Logs", false, volumes, drives);
            dataSource.RemoveExclusionFile(@"C:\Kept", false, volumes, drives);

            UwfConfig config = provider.GetUWFConfiguration();
            Assert.Equal("Images/TobeAdded.ico", Mark(config.ExcludedFiles, @"D:\Logs"));
            Assert.Equal("Images/TobeRemoved.ico", Mark(config.ExcludedFiles, @"C:\Kept"));

            // E: is not protected, so it is in neither list that GetProtectedVolumesAndDrives
            // filled, and the call is expected to throw ArgumentOutOfRangeException.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => dataSource.AddExclusion(@"E:\Logs", false, volumes, drives));

            // A protected volume without a drive letter is listed too, and the others still are.
            UwfVolume noLetter = new UwfVolume { VolumeName = @"\\?\Volume{0f}\", Protected = true };
            noLetter.NextExclusions.Add(@"\Data");
            m_machine.Volumes.Add(noLetter);
            config = new UWFDataProvider().GetUWFConfiguration();
            // The path has no drive letter in front because its volume has none.
            Assert.Equal("Images/TobeAdded.ico", Mark(config.ExcludedFiles, @"\Data"));
            Assert.Equal("Images/TobeAdded.ico", Mark(config.ExcludedFiles, @"D:\Logs"));
        }

        [Fact]
        public void RegistryExclusions_AreAddedAndRemovedForTheNextBoot()
        {
            UWFDataProvider provider = new UWFDataProvider();
            WMIDataSource dataSource = new WMIDataSource();

            // Other is added to the next session only. Kept is removed from the next session but
            // stays in the current one.
            dataSource.AddRegistryExclusion(@"HKLM\SOFTWARE\Other", false);
            dataSource.RemoveRegistryExclusion(@"HKLM\SOFTWARE\Kept", false);

            UwfConfig config = provider.GetUWFConfiguration();
            Assert.Equal("Images/TobeAdded.ico", Mark(config.ExcludedRegistries, @"HKLM\SOFTWARE\Other"));
            Assert.Equal("Images/TobeRemoved.ico", Mark(config.ExcludedRegistries, @"HKLM\SOFTWARE\Kept"));
        }

        [Fact]
        public void Round_KeepsTwoDecimals_AndLeavesOneAlone()
        {
            // 0.756 goes up and 0.7549 goes down, so the third decimal and beyond decide the
            // result. The last argument compares the doubles to 10 decimal places.
            Assert.Equal(0.76, UWFDataProvider.Round(0.756), 10);
            Assert.Equal(0.75, UWFDataProvider.Round(0.7549), 10);
            Assert.Equal(1.0, UWFDataProvider.Round(1));
        }
    }
}
