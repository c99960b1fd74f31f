/*
 * Holds one UWF configuration as observable state. The dialogs bind to it and change it in place.
 * It covers current and next enable flags, protected volumes, overlay sizes, notification
 * percentages and thresholds, the reboot delay, and three observable lists of exclusions and
 * cached files. Properties that dialogs edit raise PropertyChanged only when the value actually
 * changes. The rest are plain auto-properties, so bound controls do not refresh when those are
 * set.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace LanteZa
{
    public class UwfConfig : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void Notify(string propName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }
        }

        public UwfConfig()
        {
        }

        /// <summary>
        /// Plain auto-properties with no change notification.
        /// </summary>
        public bool CurrentEnabled { get; set; }

        public bool WindowsUpdateSvcEnabled { get; set; }

        private bool m_bNextEnabled = false;
        public bool NextEnabled
        {
            get { return m_bNextEnabled; }
            set
            {
                if (value == m_bNextEnabled)
                    return;

                m_bNextEnabled = value;
                Notify("NextEnabled");
            }
        }

        private bool m_bUWFServicingNextEnabled = false;
        public bool UWFServicingNextEnabled
        {
            get { return m_bUWFServicingNextEnabled; }
            set
            {
                if (value == m_bUWFServicingNextEnabled)
                    return;

                m_bUWFServicingNextEnabled = value;
                Notify("UWFServicingNextEnabled");
            }
        }

        public string CurrentUWFState { get; set; }
        private string m_strProtectedVolumes;
        public string ProtectedVolumes
        {
            get { return m_strProtectedVolumes; }
            set
            {
                if (value == m_strProtectedVolumes)
                    return;

                m_strProtectedVolumes = value;
                Notify("ProtectedVolumes");
            }
        }

        public UInt32 MaxOverlaySizeCurrent { get; set; }

        private UInt32 m_maxOverlaySizeNext;
        /// <summary>
        /// ThresholdSettingDialog compares against this value and restores it on Cancel.
        /// </summary>
        public UInt32 MaxOverlaySizeNext
        {
            get { return m_maxOverlaySizeNext; }
            set
            {
                if (value == m_maxOverlaySizeNext)
                    return;

                m_maxOverlaySizeNext = value;
                Notify("MaxOverlaySizeNext");
            }
        }

        private int m_iWarningPercentage;
        /// <summary>
        /// The property name spelling WaringPercentage must match the string passed to Notify, the
        /// XAML bindings and the name NotificcationSettingsRule looks up through GetValue.
        /// </summary>
        public int WaringPercentage
        {
            get { return m_iWarningPercentage; }
            set
            {
                if (value == m_iWarningPercentage)
                    return;

                m_iWarningPercentage = value;
                Notify("WaringPercentage");
            }
        }
        /// <summary>
        /// Stored separately from WaringPercentage; nothing in this class derives one from the
        /// other.
        /// </summary>
        public UInt32 WarningThreshold { get; set; }

        private int m_iCriticalPercentage;
        public int CriticalPercentage
        {
            get { return m_iCriticalPercentage; }
            set
            {
                if (value == m_iCriticalPercentage)
                    return;

                m_iCriticalPercentage = value;
                Notify("CriticalPercentage");
            }
        }
        public UInt32 CriticalThreshold { get; set; }

        private int m_iRebootDelay;
        public int RebootDelay
        {
            get { return m_iRebootDelay; }
            set
            {
                if (value == m_iRebootDelay)
                    return;

                m_iRebootDelay = value;
                Notify("RebootDelay");
            }
        }

        private ObservableCollection<ExcludedFile> m_excludedFiles = new ObservableCollection<ExcludedFile>();
        /// <summary>
        /// Each list is created with the object and exposed without a setter. Bindings therefore
        /// always point at the same instance, and callers change its contents, which raises
        /// collection-change events.
        /// </summary>
        public ObservableCollection<ExcludedFile> ExcludedFiles { get { return m_excludedFiles; } }

        private ObservableCollection<ExcludedFile> m_excludedRegistries = new ObservableCollection<ExcludedFile>();
        public ObservableCollection<ExcludedFile> ExcludedRegistries { get { return m_excludedRegistries; } }

        private ObservableCollection<CachedFile> m_cachedFiles = new ObservableCollection<CachedFile>();
        /// <summary>
        /// Cached files use CachedFile instead of ExcludedFile, so they carry a size and no update
        /// marker.
        /// </summary>
        public ObservableCollection<CachedFile> CachedFiles { get { return m_cachedFiles; } }
   }
}
