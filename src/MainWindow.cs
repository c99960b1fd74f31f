/*
 * Drives the main window of a UWF settings tool: the constructor fetches one UwfConfig from
 * App.DataProvider, Window_Loaded binds it as the data context, and nearly every action edits that
 * shared object and hands it back through UpdateUWFConfiguration with an option naming the part
 * that changed. A three-second dispatcher timer polls overlay consumption on a new thread and
 * marshals the value back to colour a gauge. The cached-file list is filled by a BackgroundWorker
 * the first time its tab is opened and on each refresh. File and registry exclusion edits mark the
 * selected entries by swapping their icon path and setting DataSrcUpdate, then undo those marks if
 * the provider throws, while column headers and group check boxes reshape the list views through
 * their default collection views.
 */
namespace LanteZa
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Microsoft.Win32;
    using System.Windows.Data;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once the first cached-file scan has been started, so the slow scan runs only on the
        /// first visit to that tab; later scans come only from the refresh button.
        /// </summary>
        bool m_bCachedFileTabInitialized;
        /// <summary>
        /// Taken from the window resources in Window_Loaded; its DoWork and RunWorkerCompleted
        /// handlers below do the scan off the UI thread and publish the result on it.
        /// </summary>
        BackgroundWorker m_backgroundWorker;

        #region variable sorting purpose 

        /// <summary>
        /// Header currently sorted in the cached-file list and the arrow drawn on it; both stay
        /// null until the first header click, and the handler uses them to remove the old arrow and
        /// to decide whether to flip direction.
        /// </summary>
        GridViewColumnHeader m_cachedFilelstViewSortCol;
        SortAdorner m_cachedFilelstViewSortAdorner;

        /// <summary>
        /// Last arrow drawn in the excluded-file list; only its Direction is consulted, so that
        /// list alternates direction on every header click whichever column was clicked.
        /// </summary>
        SortAdorner m_excludedFilelstViewSortAdorner;

        /// <summary>
        /// Same role as the excluded-file arrow, for the registry exclusion list.
        /// </summary>
        SortAdorner m_excludedRegistrylstViewSortAdorner;

        #endregion

        /// <summary>
        /// The one configuration object that the bindings, the timer and every handler read and
        /// write; it stays null if the constructor's fetch throws.
        /// </summary>
        UwfConfig m_uwfConfig;

        #region cached UI brush 

        /// <summary>
        /// Looked up once in Window_Loaded so the timer callback can compare the gauge background
        /// by reference and skip reassigning it when the level has not changed.
        /// </summary>
        Brush m_criticalBrush;
        Brush m_warningBrush;
        Brush m_normalBrush;

        #endregion

        #region constructor
        /// <summary>
        /// Fetches the configuration before the window loads; with no data provider or a failed
        /// fetch the window closes instead of showing empty settings.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Without a provider no call below could work, so the constructor stops here and
            // leaves m_uwfConfig null.
            if (App.DataProvider == null)
            {
                this.Close();
                return;
            }

            try
            {
                // update UI using this configuration
                m_uwfConfig = App.DataProvider.GetUWFConfiguration();
            }
            catch
            {
                // Any exception from the fetch is caught without inspection; the user only sees
                // that the program will quit.
                MessageBox.Show("Your application will quit now.", "UWF initialization failed");
                this.Close();
            }
        }
        #endregion

        /// <summary>
        /// Runs once the window's visual tree exists, which FindResource and the named controls
        /// need.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // update UI using this configuration
            gridRoot.DataContext = m_uwfConfig;

            // FindResource throws if a key is missing, so these three brushes must exist in the
            // window's or application's resources.
            m_normalBrush = (Brush)FindResource("NormalBrush");
            m_warningBrush = (Brush)FindResource("WarningBrush");
            m_criticalBrush = (Brush)FindResource("CriticalBrush");

            //init overlay consumption UI timer
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            // The timer runs on the UI thread; the tick handler only starts a worker thread, so
            // the provider call never blocks the window.
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            dispatcherTimer.Start();

            // to handle cached files data
            m_bCachedFileTabInitialized = false;
            // m_bCachedFileTabInitialized is reset to false just above, so the first selection of
            // the cached-file tab will start a scan with this worker.
            m_backgroundWorker = (BackgroundWorker)FindResource("backgroundWorker");

            // The threshold button is usable only while UWF is currently off; the tooltips are
            // dropped on whichever control is active, so each tooltip shows only in the state
            // where its control is blocked.
            if (m_uwfConfig.CurrentEnabled)
            {
                //UWF is enabled
                tabCachedFile.ToolTip = null;
                thresholdSizeBtn.IsEnabled = false;
            }
            else
            {
                thresholdSizeBtn.ToolTip = null;
            }

            // the first tab by default
            tabUWFMain.IsSelected = true;
        }

        /// <summary>
        /// Polls only when the main tab is visible and UWF is currently enabled; otherwise the tick
        /// does nothing and the gauge keeps its last value.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (tabUWFMain.IsSelected && m_uwfConfig.CurrentEnabled)
            {
                // A new thread per tick: a slow provider call can overlap the next tick's call
                // three seconds later, and each thread posts its own result.
                new Thread(UpdateConsumptionUI).Start();
            }
        }

        /// <summary>
        /// Reads the consumption off the UI thread, then posts the text and colour change to the
        /// dispatcher, because WPF controls may only be touched on the thread that created them.
        /// </summary>
        void UpdateConsumptionUI()
        {
            UInt32 consumption;
            try
            {
                consumption = App.DataProvider.GetOverlayConsumption();
            }
            catch
            {
                // An exception left on this worker thread would end the program; a failed poll
                // keeps the last value shown, and the next tick reads again.
                return;
            }

            // The captured local is copied into the closure, so the UI update uses the value read
            // by this thread even if another tick has since started.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                 (ThreadStart)delegate()
                 {
                     overlayConsumptiontxt.Text = consumption.ToString();

                     // Three bands: below WarningThreshold is normal, at or above
                     // CriticalThreshold is critical, anything between is warning. With thresholds
                     // 1024 and 2048, a reading of 500 is normal, 1500 is warning, and 2048 or
                     // more is critical.
                     if (consumption < m_uwfConfig.WarningThreshold)
                     {
                         // The brush is reassigned only when the band changes, checked by
                         // reference against the cached brushes, so steady readings cause no
                         // repaint of the border.
                         if (overlayConsumptionBoarder.Background != m_normalBrush)
                         {
                             overlayConsumptionBoarder.Background = m_normalBrush;
                             overlayConsumptiontxt.Foreground = Brushes.White;
                         }
                     }
                     else if (consumption >= m_uwfConfig.CriticalThreshold)
                     {
                         if (overlayConsumptionBoarder.Background != m_criticalBrush)
                         {
                             overlayConsumptionBoarder.Background = m_criticalBrush;
                             overlayConsumptiontxt.Foreground = Brushes.White;
                         }
                     }
                     else
                     {
                         if (overlayConsumptionBoarder.Background != m_warningBrush)
                         {
                             overlayConsumptionBoarder.Background = m_warningBrush;
                             // Warning is the only band drawn with black text, the other two use
                             // white.
                             overlayConsumptiontxt.Foreground = Brushes.Black;
                         }
                     }
                 }
            );
        }

        /// <summary>
        /// Opens a modal threshold dialog owned by this window and as wide as it; the dialog works
        /// on m_uwfConfig directly, so the result needs no handling here.
        /// </summary>
        private void thresholdSizeBtn_Click(object sender, RoutedEventArgs e)
        {
            ThresholdSettingDialog dialog = new ThresholdSettingDialog(m_uwfConfig) { Owner = this, Width = this.ActualWidth };
            if (true == dialog.ShowDialog())
            {
                // nothing changed 
            }
        }

        /// <summary>
        /// Same pattern as the threshold dialog, for the notification settings.
        /// </summary>
        private void changeNotificationBtn_Click(object sender, RoutedEventArgs e)
        {
            NotificationSettingDialog dialog = new NotificationSettingDialog(m_uwfConfig) { Owner = this, Width = this.ActualWidth };
            if (true == dialog.ShowDialog())
            {
                // nothing changed 
            }
        }

        /// <summary>
        /// Puts the cached-file tab into its busy state when begin is true and back to idle when
        /// false; the refresh button is disabled while busy so RunWorkerAsync is never called on a
        /// worker that is still running, which would throw.
        /// </summary>
        void CacheFileUIUpdate(bool begin)
        {
            if (begin)
            {
                txtBlkCachedFile.Text = "Searching files in UWF overlay cache, this may take a few moments...";
                refreshBtn.IsEnabled = false;
                progressBar.Visibility = Visibility.Visible;
            }
            else
            {
                txtBlkCachedFile.Text = "Files in UWF overlay cache:";
                refreshBtn.IsEnabled = true;
                progressBar.Value = 0;
                progressBar.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Starts the cached-file scan lazily on the first selection of that tab, so opening the
        /// window does not pay for the scan; the flag stops repeat scans each time this handler
        /// runs while the tab stays selected.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // So far only this assumption to minimize the start time.
            if (tabCachedFile.IsSelected)
            {
                if (!m_bCachedFileTabInitialized)
                {
                    CacheFileUIUpdate(true);
                    // The busy state is set before starting, and RunWorkerCompleted later calls
                    // CacheFileUIUpdate(false) whatever the outcome.
                    m_backgroundWorker.RunWorkerAsync();
                    m_bCachedFileTabInitialized = true;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; it fills a fresh local collection instead of the bound
        /// one, because a bound ObservableCollection must only be changed on the UI thread.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ObservableCollection<CachedFile> cachedFiles = new ObservableCollection<CachedFile>();
            App.DataProvider.GetOverlayCachedFiles(cachedFiles);
            // An exception thrown by GetOverlayCachedFiles is caught by BackgroundWorker and
            // arrives as e.Error in the completion handler.
            e.Result = cachedFiles;
        }

        /// <summary>
        /// Raised on the thread that called RunWorkerAsync, here the UI thread, so the bound
        /// CachedFiles collection can be changed safely from this handler.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Reading e.Result when e.Error is set would throw, so the result is used only on
                // the success branch; on error the list keeps whatever it held before.
                MessageBox.Show(e.Error.Message, "An Error Occurred");
            }
            else
            {
                ObservableCollection<CachedFile> cachedFiles = (ObservableCollection<CachedFile>)e.Result;
                foreach (CachedFile cachedFile in cachedFiles)
                {
                    // Items are added one by one so the existing bound collection, and any sort on
                    // its view, stays in place instead of being replaced.
                    m_uwfConfig.CachedFiles.Add(cachedFile);
                }
            }
            CacheFileUIUpdate(false);
        }

        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clears the shown list first so the fresh scan's items are not appended to the old
            // ones; refresh is only clickable when no scan is running.
            m_uwfConfig.CachedFiles.Clear();
            CacheFileUIUpdate(true);
            m_backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Sends only the next-session UWF state to the provider; the wait cursor shows during the
        /// call and is restored when the using block ends.
        /// </summary>
        private void uwfNextCheckBox_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                //only update next condition
                try
                {
                    App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.UWFStateChange);
                }
                catch (Exception excep)
                {
                    // The check box has already flipped NextEnabled by the time its Click handler
                    // runs, so on failure it is flipped back to keep the model in line with what
                    // the provider holds.
                    m_uwfConfig.NextEnabled = !m_uwfConfig.NextEnabled;
                    MessageBox.Show(excep.Message, "Enable/Disable UWF failed");
                }
            }
        }

        /// <summary>
        /// Same pattern as the UWF state check box, for the next-session servicing flag.
        /// </summary>
        private void servicingNextCheckBox_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                //only update next condition
                try
                {
                    App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.UWFServicingChange);
                }
                catch (Exception excep)
                {
                    m_uwfConfig.UWFServicingNextEnabled = !m_uwfConfig.UWFServicingNextEnabled;
                    MessageBox.Show(excep.Message, "Enable/Disable UWF servicing mode failed");
                }
            }
        }

        /// <summary>
        /// True as soon as any selected item is marked to be added or already exists, since only
        /// those can be removed; an empty selection gives false.
        /// </summary>
        private bool RemoveButtonVisible(IList selectedItems)
        {
            bool result = false;

            foreach (object obj in selectedItems)
            {
                // The cast assumes the list holds ExcludedFile items; any other item type would
                // throw here.
                ExcludedFile file = (ExcludedFile)obj;
                if ((file.ImagePath == "Images/TobeAdded.ico") ||
                    (file.ImagePath == "Images/Existed.ico"))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// True as soon as any selected item is marked to be removed, since only those can be
        /// re-added; an empty selection gives false.
        /// </summary>
        private bool AddButtonVisible(IList selectedItems)
        {
            bool result = false;

            foreach (object obj in selectedItems)
            {
                ExcludedFile file = (ExcludedFile)obj;
                if (file.ImagePath == "Images/TobeRemoved.ico")
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// The choose-file and choose-folder buttons show only with nothing selected: a null list
        /// gives false, an empty one true, and any selection false.
        /// </summary>
        private bool AddFileOrFolderButtonVisible(IList selectedItems)
        {
            bool result = true;

            if (selectedItems == null)
            {
                return false;
            }

            if (selectedItems.Count != 0)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Sets the three groups of buttons independently, so a mixed selection of one existing
        /// item and one marked for removal shows both add and remove and hides the choose buttons.
        /// </summary>
        private void lstExclusionFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IList selectedItems = lstExclusionFiles.SelectedItems;

            if (selectedItems == null)
            {
                return;
            }

            if (AddFileOrFolderButtonVisible(selectedItems))
            {
                chooseFolderButton.Visibility = Visibility.Visible;
                chooseFileButton.Visibility = Visibility.Visible;
            }
            else
            {
                chooseFolderButton.Visibility = Visibility.Collapsed;
                chooseFileButton.Visibility = Visibility.Collapsed;
            }

            if (AddButtonVisible(selectedItems))
            {
                addButton.Visibility = Visibility.Visible;
            }
            else
            {
                addButton.Visibility = Visibility.Collapsed;
            }

            if (RemoveButtonVisible(selectedItems))
            {
                removeButton.Visibility = Visibility.Visible;
            }
            else
            {
                removeButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Marks every selected existing or pending-add file as a removal, then sends the whole
        /// configuration with the FileExclusion option; items already marked for removal are left
        /// as they are.
        /// </summary>
        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                IList selectedItems = lstExclusionFiles.SelectedItems;
                // Keeps each changed item's previous icon so the marks can be undone if the
                // provider call fails.
                Dictionary<ExcludedFile, string> oldImagePaths = new Dictionary<ExcludedFile, string>();
                foreach (object obj in selectedItems)
                {
                    ExcludedFile file = (ExcludedFile)obj;
                    if ((file.ImagePath == "Images/TobeAdded.ico") ||
                        (file.ImagePath == "Images/Existed.ico"))
                    {
                        oldImagePaths[file] = file.ImagePath;
                        // DataSrcUpdate tells the provider which items to act on; the icon change
                        // is what the list, the button visibility checks and the grouping
                        // converter read.
                        file.DataSrcUpdate = ExcludedItemUpdateOption.Remove;
                        file.ImagePath = "Images/TobeRemoved.ico";
                    }
                }

                // As in the registry handlers, a failure is shown and the changed items reverted.
                try
                {
                    App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.FileExclusion);
                }
                catch (Exception excep)
                {
                    RevertExcludedItems(oldImagePaths);
                    MessageBox.Show(excep.Message, "Remove exclusion failed");
                }
            }
        }

        /// <summary>
        /// Turns selected items marked for removal back into existing exclusions; the icon goes
        /// straight to Existed rather than To be added, and the change is sent with the
        /// FileExclusion option.
        /// </summary>
        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                IList selectedItems = lstExclusionFiles.SelectedItems;
                Dictionary<ExcludedFile, string> oldImagePaths = new Dictionary<ExcludedFile, string>();
                foreach (object obj in selectedItems)
                {
                    ExcludedFile file = (ExcludedFile)obj;
                    if (file.ImagePath == "Images/TobeRemoved.ico")
                    {
                        oldImagePaths[file] = file.ImagePath;
                        file.DataSrcUpdate = ExcludedItemUpdateOption.Add;
                        file.ImagePath = "Images/Existed.ico";
                    }
                }

                try
                {
                    App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.FileExclusion);
                }
                catch (Exception excep)
                {
                    RevertExcludedItems(oldImagePaths);
                    MessageBox.Show(excep.Message, "Add exclusion failed");
                }
            }
        }

        /// <summary>
        /// Registry counterpart of addButton_Click: same icon and mark rules, but over the registry
        /// list and sent with the RegistryExclusion option.
        /// </summary>
        private void addRegistryButton_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                IList selectedItems = lstExclusionRegistry.SelectedItems;
                Dictionary<ExcludedFile, string> oldImagePaths = new Dictionary<ExcludedFile, string>();
                foreach (object obj in selectedItems)
                {
                    ExcludedFile file = (ExcludedFile)obj;
                    if (file.ImagePath == "Images/TobeRemoved.ico")
                    {
                        oldImagePaths[file] = file.ImagePath;
                        file.DataSrcUpdate = ExcludedItemUpdateOption.Add;
                        file.ImagePath = "Images/Existed.ico";
                    }
                }

                // apply to UWF driver
                try
                {
                    App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.RegistryExclusion);
                }
                catch (Exception excep)
                {
                    RevertExcludedItems(oldImagePaths);
                    MessageBox.Show(excep.Message, "Add exclusion failed");
                }
            }
        }

        /// <summary>
        /// Registry counterpart of removeButton_Click, sent with the RegistryExclusion option.
        /// </summary>
        private void removeRegistryButton_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                IList selectedItems = lstExclusionRegistry.SelectedItems;
                Dictionary<ExcludedFile, string> oldImagePaths = new Dictionary<ExcludedFile, string>();
                foreach (object obj in selectedItems)
                {
                    ExcludedFile file = (ExcludedFile)obj;
                    if ((file.ImagePath == "Images/TobeAdded.ico") ||
                        (file.ImagePath == "Images/Existed.ico"))
                    {
                        oldImagePaths[file] = file.ImagePath;
                        file.DataSrcUpdate = ExcludedItemUpdateOption.Remove;
                        file.ImagePath = "Images/TobeRemoved.ico";
                    }
                }

                // apply to UWF driver
                try
                {
                    App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.RegistryExclusion);
                }
                catch (Exception excep)
                {
                    RevertExcludedItems(oldImagePaths);
                    MessageBox.Show(excep.Message, "Remove exclusion failed");
                }
            }
        }

        /// <summary>
        /// Gives the items whose change the provider did not take their icons back, and clears their
        /// marks so that a later update does not send the change again.
        /// </summary>
        private static void RevertExcludedItems(Dictionary<ExcludedFile, string> oldImagePaths)
        {
            foreach (KeyValuePair<ExcludedFile, string> item in oldImagePaths)
            {
                // The mark is set to None rather than to its earlier value, and the icon comes
                // from the dictionary filled just before the failed call.
                item.Key.DataSrcUpdate = ExcludedItemUpdateOption.None;
                item.Key.ImagePath = item.Value;
            }
        }

        /// <summary>
        /// Same visibility rules as the file list, except the registry list has a single choose
        /// button for entering a key.
        /// </summary>
        private void lstExclusionRegistry_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IList selectedItems = lstExclusionRegistry.SelectedItems;
            if (selectedItems == null)
            {
                return;
            }

            if (AddFileOrFolderButtonVisible(selectedItems))
            {
                chooseRegistryButton.Visibility = Visibility.Visible;
            }
            else
            {
                chooseRegistryButton.Visibility = Visibility.Collapsed;
            }

            if (AddButtonVisible(selectedItems))
            {
                addRegistryButton.Visibility = Visibility.Visible;
            }
            else
            {
                addRegistryButton.Visibility = Visibility.Collapsed;
            }

            if (RemoveButtonVisible(selectedItems))
            {
                removeRegistryButton.Visibility = Visibility.Visible;
            }
            else
            {
                removeRegistryButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The commit button shows only while at least one cached file is selected.
        /// </summary>
        private void lstCachedFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IList selectedItems = lstCachedFiles.SelectedItems;
            if (selectedItems == null)
            {
                return;
            }

            if (selectedItems.Count > 0)
            {
                commitBtn.Visibility = Visibility.Visible;
            }
            else
            {
                commitBtn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Commits each selected cached file on its own and removes from the list only those the
        /// provider reports as committed; a failure on one file shows its message and the loop goes
        /// on to the next.
        /// </summary>
        private void commitBtn_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                IList selectedItems = lstCachedFiles.SelectedItems;
                // The selection is copied first because removing a file from CachedFiles also
                // removes it from SelectedItems, and changing a collection while enumerating it
                // throws.
                List<CachedFile> cachedFiles = new List<CachedFile>();
                foreach (object obj in selectedItems)
                {
                    cachedFiles.Add((CachedFile)obj);
                }

                foreach (CachedFile file in cachedFiles)
                {
                    bool bCommit = false;
                    try
                    {
                        // A false return without an exception is silent: the file simply stays in
                        // the list.
                        bCommit = App.DataProvider.CommitFile(file.FileName, false);
                    }
                    catch (Exception excep)
                    {
                        bCommit = false;
                        MessageBox.Show(excep.Message, "Commit " + file.FileName + " failed");
                    }

                    if (bCommit)
                    {
                        m_uwfConfig.CachedFiles.Remove(file);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the cached-file list by the property named in the clicked header's Tag. Clicking
        /// the same header while it is ascending makes it descending; any other click, including a
        /// third click on the same header or a click on a new one, sorts ascending.
        /// </summary>
        private void cachedFileGridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                GridViewColumnHeader column = (sender as GridViewColumnHeader);
                // The Tag must hold a property name of CachedFile for the sort description to have
                // any effect.
                string sortBy = column.Tag.ToString();
                // Remove arrow from previously sorted header
                if (m_cachedFilelstViewSortCol != null)
                {
                    // The old arrow is removed from the previously sorted header and the old sort
                    // cleared, so at most one arrow and one sort description exist at a time.
                    AdornerLayer.GetAdornerLayer(m_cachedFilelstViewSortCol).Remove(m_cachedFilelstViewSortAdorner);
                    lstCachedFiles.Items.SortDescriptions.Clear();
                }

                ListSortDirection newDir = ListSortDirection.Ascending;
                if (m_cachedFilelstViewSortCol == column && m_cachedFilelstViewSortAdorner.Direction == newDir)
                    newDir = ListSortDirection.Descending;

                m_cachedFilelstViewSortCol = column;
                m_cachedFilelstViewSortAdorner = new SortAdorner(m_cachedFilelstViewSortCol, newDir);
                AdornerLayer.GetAdornerLayer(m_cachedFilelstViewSortCol).Add(m_cachedFilelstViewSortAdorner);
                lstCachedFiles.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
            }
        }

        /// <summary>
        /// Sorts the excluded-file list by FilePath whichever header was clicked; the direction
        /// alternates on each click, starting ascending on the first.
        /// </summary>
        private void ExcludedFileGridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                // The cast assumes the items source gives a ListCollectionView, as a list source
                // does; another view type would throw here.
                ListCollectionView collectionView = ((ListCollectionView)CollectionViewSource.GetDefaultView(lstExclusionFiles.ItemsSource));
                GridViewColumnHeader column = (sender as GridViewColumnHeader);
                // Toggle sort direction
                ListSortDirection newDir = ListSortDirection.Ascending;
                if (m_excludedFilelstViewSortAdorner != null)
                {
                    if (m_excludedFilelstViewSortAdorner.Direction == newDir)
                        newDir = ListSortDirection.Descending;

                    // The old arrow is removed through the adorner layer found from the clicked
                    // header, not from the header it was drawn on.
                    AdornerLayer.GetAdornerLayer(column).Remove(m_excludedFilelstViewSortAdorner);
                    collectionView.SortDescriptions.Clear();
                }
                m_excludedFilelstViewSortAdorner = new SortAdorner(column, newDir);

                // Apply sorting
                AdornerLayer.GetAdornerLayer(column).Add(m_excludedFilelstViewSortAdorner);
                collectionView.SortDescriptions.Add(new SortDescription("FilePath", newDir));
            }
        }
 
        /// <summary>
        /// Checking the box groups the excluded files by state through ImagePathToGroupConverter;
        /// unchecking, or an indeterminate state, removes all grouping.
        /// </summary>
        private void ckBoxGroup_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(lstExclusionFiles.ItemsSource);

                bool? bChecked = ckBoxGroup.IsChecked;
                if (bChecked == true)
                {
                    // Cleared before adding so repeated checks never stack a second group
                    // description.
                    view.GroupDescriptions.Clear();
                    view.GroupDescriptions.Add(new PropertyGroupDescription("ImagePath", new ImagePathToGroupConverter()));
                }
                else
                {
                    view.GroupDescriptions.Clear();
                }
            }
        }

        /// <summary>
        /// Registry counterpart of ExcludedFileGridViewColumnHeader_Click, with the same
        /// alternating direction and the same FilePath key.
        /// </summary>
        private void ExcludedRegistryGridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                ListCollectionView collectionView = ((ListCollectionView)CollectionViewSource.GetDefaultView(lstExclusionRegistry.ItemsSource));
                GridViewColumnHeader column = (sender as GridViewColumnHeader);
                // Toggle sort direction
                ListSortDirection newDir = ListSortDirection.Ascending;
                if (m_excludedRegistrylstViewSortAdorner != null)
                {
                    if (m_excludedRegistrylstViewSortAdorner.Direction == newDir)
                        newDir = ListSortDirection.Descending;

                    AdornerLayer.GetAdornerLayer(column).Remove(m_excludedRegistrylstViewSortAdorner);
                    collectionView.SortDescriptions.Clear();
                }
                m_excludedRegistrylstViewSortAdorner = new SortAdorner(column, newDir);

                // Apply sorting
                AdornerLayer.GetAdornerLayer(column).Add(m_excludedRegistrylstViewSortAdorner);
                collectionView.SortDescriptions.Add(new SortDescription("FilePath", newDir));
            }
        }

        /// <summary>
        /// Registry counterpart of ckBoxGroup_Click.
        /// </summary>
        private void ckBoxRegistryGroup_Click(object sender, RoutedEventArgs e)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(lstExclusionRegistry.ItemsSource);

                bool? bChecked = ckBoxRegistryGroup.IsChecked;
                if (bChecked == true)
                {
                    view.GroupDescriptions.Clear();
                    view.GroupDescriptions.Add(new PropertyGroupDescription("ImagePath", new ImagePathToGroupConverter()));
                }
                else
                {
                    view.GroupDescriptions.Clear();
                }
            }
        }

        /// <summary>
        /// Lets the user pick a folder and adds it as a pending exclusion unless an entry with
        /// exactly the same path already exists.
        /// </summary>
        private void chooseFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            string selectedPath = string.Empty;
            // The folder picker comes from Windows Forms, which WPF does not provide; its result
            // is compared with the Windows Forms DialogResult type.
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            // Show open file dialog box
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                using (WaitCursor waitCursor = new WaitCursor())
                {
                    bool bValid = true;

                    selectedPath = dlg.SelectedPath;
                    for (int i = 0; i < m_uwfConfig.ExcludedFiles.Count; i++)
                    {
                        ExcludedFile file = m_uwfConfig.ExcludedFiles[i];
                        // string.Equals is an ordinal, case-sensitive comparison, so paths
                        // differing only in letter case count as different entries.
                        if (file.FilePath.Equals(selectedPath))
                        {
                            bValid = false;
                            MessageBox.Show("The item alerady exists", "Add exclusion failed");
                        }
                    }

                    if (bValid)
                    {
                        // A new entry starts as a pending add, both in its icon and in the mark
                        // the provider reads.
                        ExcludedFile newEntry = new ExcludedFile
                        {
                            ImagePath = "Images/TobeAdded.ico",
                            FilePath = selectedPath,
                            DataSrcUpdate = ExcludedItemUpdateOption.Add
                        };
                        try
                        {
                            m_uwfConfig.ExcludedFiles.Add(newEntry);
                            App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.FileExclusion);
                        }
                        catch (Exception excep)
                        {
                            // If the provider call fails, the entry is taken out again so the list
                            // shows only what the provider accepted.
                            m_uwfConfig.ExcludedFiles.Remove(newEntry);
                            MessageBox.Show(excep.Message, "Add exclusion failed");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as chooseFolderButton_Click with the WPF file picker; here the entry is added
        /// before the try, and removed again if the provider call fails.
        /// </summary>
        private void chooseFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            string selectedPath = string.Empty;
            OpenFileDialog dlg = new OpenFileDialog();

            // ShowDialog returns a nullable bool, so the test against true treats both cancel
            // (false) and null as no selection.
            if (dlg.ShowDialog() == true)
            {
                using (WaitCursor waitCursor = new WaitCursor())
                {
                    bool bValid = true;

                    selectedPath = dlg.FileName;
                    for (int i = 0; i < m_uwfConfig.ExcludedFiles.Count; i++)
                    {
                        ExcludedFile file = m_uwfConfig.ExcludedFiles[i];
                        if (file.FilePath.Equals(selectedPath))
                        {
                            bValid = false;
                            MessageBox.Show("The item alerady exists", "Add exclusion failed");
                        }
                    }

                    if (bValid)
                    {
                        ExcludedFile newEntry = new ExcludedFile
                        {
                            ImagePath = "Images/TobeAdded.ico",
                            FilePath = selectedPath,
                            DataSrcUpdate = ExcludedItemUpdateOption.Add
                        };
                        m_uwfConfig.ExcludedFiles.Add(newEntry);
                        try
                        {
                            App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.FileExclusion);
                        }
                        catch (Exception excep)
                        {
                            m_uwfConfig.ExcludedFiles.Remove(newEntry);
                            MessageBox.Show(excep.Message, "Add exclusion failed");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a modal dialog, owned by this window and as wide as it, in which a registry key is
        /// entered; it is given m_uwfConfig, and its result is not handled here.
        /// </summary>
        private void chooseRegistryButton_Click(object sender, RoutedEventArgs e)
        {
            EnterRegistryKeyDialog dialog = new EnterRegistryKeyDialog(m_uwfConfig) { Owner = this, Width = this.ActualWidth };
            if (true == dialog.ShowDialog())
            {
                // nothing changed 
            }
        }
    }

    /// <summary>
    /// Turns an exclusion's state icon path into the name of its group, so that pending adds,
    /// existing items and pending removes stand together.
    /// </summary>
    public class ImagePathToGroupConverter : IValueConverter
    {
        /// <summary>
        /// An unknown icon path, or a value that is not a string, is returned unchanged, so such
        /// items form their own group named by that value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (value as string)
            {
                case "Images/TobeAdded.ico":
                    return "To be added";
                case "Images/Existed.ico":
                    return "Existed";
                case "Images/TobeRemoved.ico":
                    return "To be removed";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Grouping only reads values, so the reverse conversion is never needed and throws
        /// NotSupportedException if called.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
