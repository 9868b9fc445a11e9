using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary> Displays downloads window.
    /// </summary>

    internal class KioDownloadMgrWnd : KioGenericWindow
    {
        #region form controls
        private IContainer components = null;
        private System.Windows.Forms.ListView downloadsList = null;
        private System.Windows.Forms.ColumnHeader nameHeader = null;
        private System.Windows.Forms.ColumnHeader percCompleteHeader = null;
        private System.Windows.Forms.ColumnHeader cancelHeader = null;
        private System.Windows.Forms.Button pauseResumeBtn = null;
        private System.Windows.Forms.Button cancelBtn = null;
        #endregion
 

        /// <summary> Constructor to produce this GUI form.
        /// </summary>

        public KioDownloadMgrWnd(bool showInAltTab = true, bool allowClose = true, bool noActivate = false) : 
                                 base(showInAltTab, allowClose, noActivate)
        {
            InitializeComponent();

            // The columns are sized to their headers while the list is still empty. Name and
            // Status are resized again as rows are added.
            downloadsList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            // The pause/resume button stays hidden; UpdateButtons changes only its caption and
            // Enabled state.
            pauseResumeBtn.Hide();
        }

        public class DownloadInfo
        {
            public long showGuiTimeMs = 0;
            public IntPtr progressCallback = IntPtr.Zero;
            public int id = 0;
            /// <summary>
            /// UpdateDownload also accepts -1 as "no state change", and that value is never stored
            /// here.
            /// </summary>
            public int state = 0;   // 0 = waiting, 1 = downloading, 2 = paused, 3 = complete
            /// <summary>
            /// The file is copied on completion as the download directory (inside temp) plus
            /// "Downloads\" plus the name, to this path plus the name. The path therefore needs a
            /// trailing separator.
            /// </summary>
            public string copyDir;  // if not null, copy from default download dir (in temp) to this dir
            public DownloadRule rule;   // attributes used for this download
        }

        /// <summary> Adds a download to the download manager.
        /// </summary>
        ///
        /// <param name="id">           Download Id. </param>
        /// <param name="name">         Name of the file to be downloaded. </param>
        /// <param name="rule">         Rule used for this download (for gui features). </param>
        /// <param name="action">       Action for this download. </param>
        /// 
        /// <returns>   Return true if the name of the file can be added to the list. </returns>

        public static bool AddDownload(int id, string name, BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager.DownloadRule rule, 
                                       BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Browser.DownloadManager.DownloadRule.Action action)
        {
            ListViewItem prev_item = null;
            if (UserInterface.DownloadMgrWnd == null)
            {
                UserInterface.DownloadMgrWnd = new KioDownloadMgrWnd();
            }
            else  // if this download already exists
            {
                prev_item = UserInterface.DownloadMgrWnd.FindDownloadItem(name);
                // A name already in the list at "100%" is finished, so a new download of the same
                // file is allowed in; any other state blocks a duplicate. FindDownloadItem
                // searches from the end, so the newest entry with that name is the one later
                // updates reach.
                if (prev_item != null && prev_item.SubItems[1].Text != "100%")
                {
                    return false;   //...don't add it again.  Only allow one download with a given name.
                }
            }
            
            // Append this new download to the downloads list
            ListView list = UserInterface.DownloadMgrWnd.downloadsList;
            ListViewItem item = new ListViewItem(new[] {name, "0.0%", "Downloading" });
            DownloadInfo info = new DownloadInfo();
            info.id = id;
            info.rule = rule;
            // Never uses long.MaxValue so the uptime check in Poll and below can
            // never pass on its own, and the window only appears through some other path.
            info.showGuiTimeMs = rule.showGuiTiming == DownloadRule.ShowGuiTiming.Never ? 
                                 long.MaxValue : Globals.GetProcUptimeMs();
            if (rule.showGuiTiming == DownloadRule.ShowGuiTiming.Immediately)
            {
                // Immediately still waits 1.5 seconds past now. If the sum were checked at once,
                // the window would open before the pick-location browser had a chance to take
                // over.
                info.showGuiTimeMs += 1500;  // another 1.5 sec delay to later override this for DownloadBrowser case.
            }
            item.Tag = info;
            list.Items.Add(item);
            list.Columns[0].Width = -1;
            // The Status column is sized by its contents (-2), so it is set only after the new row
            // exists; otherwise it would be sized too small.
            list.Columns[2].Width = -2;  // only do Cancel column after new item put in so not too small
            // MultiSelect is off, so selecting the new row clears any other selection and
            // UpdateButtons acts on this download.
            item.Selected = true;   // set all other selections to false also so there is one selection
            // The window is shown here only if the delay has already passed and no pick-location
            // step is pending; otherwise Poll shows it later.
            if (Globals.GetProcUptimeMs() >= info.showGuiTimeMs && !info.rule.showPickLocation)
            {
                // only display if it's time and not pending showing of DownloadBrowser
                UserInterface.DownloadMgrWnd.Show();
                UserInterface.DownloadMgrWnd.CenterToScreen();
            }
            UserInterface.DownloadMgrWnd.UpdateButtons(); 
            return true;
        }

        /// <summary> Updates the progress of a download in the download manager.
        /// </summary>
        ///
        /// <param name="name">           The name of the file being downloaded. </param>
        /// <param name="state">          The state of this download (complete, paused, etc). </param>
        /// <param name="nComplete">      How much of the file has downloaded so far. </param>
        /// <param name="nTotal">         The total file size. </param>
        /// <param name="progressCallback">     Pointer to the callback to call to update progress
        ///                                     or cancel the download. </param>
        ///
        /// <returns>   true if a callback address was newly registered for this download, false otherwise. </returns>

        public bool UpdateDownload(string name, int state, Int64 nComplete, Int64 nTotal, IntPtr progressCallback)
        {
            ListViewItem item = UserInterface.DownloadMgrWnd.FindDownloadItem(name);
            if (item != null)
            {
                DownloadInfo info = (DownloadInfo)item.Tag;
                // A state of -1 means a progress tick with no state change. Once an entry is
                // complete, such a tick replays the complete handling with the stored callback, so
                // a late tick cannot install a new callback on a finished download.
                if (state == -1)  // if no state change, download is still in progress
                {
                    if (info.state != 3)  // if download is not complete, ignore this call
                    {
                        return false;
                    }
                    state = info.state;  // use same state as before because not given
                    progressCallback = info.progressCallback;  // don't interrupt a complete (ignore any new ^cb)
                }
                else
                {
                    // The percentage is rounded to one decimal place, so 512 of 2048 bytes shows
                    // "25%" and 1 of 3 shows "33.3%". When the total size is unknown (zero), the
                    // raw byte count is shown with no percent sign instead.
                    // Until the complete state arrives, the shown value is held below 100%.
                    string percComplete = nTotal != 0 ? Math.Min(Math.Round((double)nComplete / (double)nTotal * 100, 1), state == 3 ? 100.0 : 99.9).ToString() + '%' :
                                                   nComplete.ToString();
                    item.SubItems[1].Text = percComplete;
                }
                info.state = state;
                UpdateButtons();

                if (state == 3)  // if completed
                {
                    item.SubItems[1].Text = "100%";
                    item.SubItems[2].Text = "Complete";
                    // The engine gets result 0 once, and the callback is cleared afterwards so
                    // later cancels or closes do not report this download again.
                    if (info.progressCallback != IntPtr.Zero)  // tell engine to complete if waiting for a call
                    {
                        KioBrowser.DoFileDownloadResult(info.progressCallback, 0);
                        info.progressCallback = IntPtr.Zero;  // signal in this case not to do any callback activity anymore
                    }
                    if (!string.IsNullOrEmpty(info.copyDir))  // if dest dir passed to us before complete
                    {
                        try
                        {
                            // move this file from the secure area to the download directory
                            File.Copy(Globals.DefaultSessionTempDataDirectory + "Downloads\\" + name, info.copyDir + name, true);
                            // copyDir is cleared only after a successful copy. If the copy fails,
                            // the entry never counts as complete and the window stays open.
                            info.copyDir = null;  // flag we've already done that move
                            KioMessageControl.ShowMessage("Download complete: " + name,
                                                          PublicLogLevel.Normal, LogType.Info);
                        }
                        catch (Exception ex) // report error trying to move the file
                        {
                            KioMessageControl.ShowMessage("Download copy failed: " + name + " -> " + info.copyDir + ".  " + ex.Message,
                                                          PublicLogLevel.Normal, LogType.Err);
                        }
                    }
                    // The list is cleared and the form closed only when every entry is at "100%"
                    // with no copy pending. CancelAllDownloads(0) reports success for any
                    // callbacks still registered.
                    if (AllDownloadsComplete())  // signal exit to wait() if everything is done
                    {
                        CancelAllDownloads(0);
                        Close();   //...and remove the gui form
                        if (IsDisposed)   // a window never shown is disposed by Close, without OnFormClosing
                            UserInterface.DownloadMgrWnd = null;
                    }
                    return false;
                }

                // The first non-zero callback address received for a download is kept and later
                // ones are ignored. Returning true tells the caller this is a newly registered
                // download.
                if (info.progressCallback == IntPtr.Zero)  // if no callback address yet
                {
                    info.progressCallback = progressCallback;  // save the address of the callback
                    return true;  // now that we have a callback address, signal a newly registered download
                }
            }
            return false;  // a result of false with progresscb == 0 means ignore this call because not registered as a new download
        }

        /// <summary> Polled on the gui timer to determine if the gui is time to
        /// be shown as a gui for the download mgr (could end up ALSO being the
        /// reason to show the browser as top level).</summary>

        public void Poll()
        {
            bool show_gui = false;

            foreach (ListViewItem item in downloadsList.Items)
            {
                DownloadInfo info = (DownloadInfo)item.Tag;
                // only do delayed display for ones not complete
                if (!Visible && item.SubItems[1].Text != "100%" && Globals.GetProcUptimeMs() >= info.showGuiTimeMs)
                {
                    // An entry with showPickLocation holds the window back unless a browser
                    // download name is set. Returning at once also stops a later entry from
                    // opening the window in the same poll.
                    show_gui = !info.rule.showPickLocation || UserInterface._driveBrowserDownloadName != null;
                    if (!show_gui)
                    {
                        return;  // leave loop so won't correct errors from concurrent accesses
                    }
                }
            }
            if (show_gui)
            {
                Show();
                CenterToScreen();
            }
        }

        /// <summary> Cancels this download. </summary>
        ///
        /// <param name="name"> The name of the download to cancel. </param>

        public void CancelDownload(string name)
        {
            ListViewItem item = FindDownloadItem(name);
            if (item != null)
            {
                DownloadInfo info = (DownloadInfo)item.Tag;
                // The item is removed before the engine is told of the cancel, so
                // AllDownloadsComplete sees the list without it.
                downloadsList.Items.Remove(item);
                if (info.progressCallback != IntPtr.Zero)
                {
                    // Result 1 tells the engine the download was cancelled.
                    KioBrowser.DoFileDownloadResult(info.progressCallback, 1);
                }
                if (AllDownloadsComplete())  // signal exit to wait() if everything is done
                {
                    CancelAllDownloads(0);
                    Close();   //...and remove the gui form
                }
            }
        }
 
        /// <summary> Finds a given item in the list by name.
        /// </summary>
        ///
        /// <param name="name">     The item name to search for. </param>
        ///
        /// <returns>   Returns the item found or null if not found. </returns>

        public ListViewItem FindDownloadItem(string name)
        {
            // The search runs from newest to oldest so that a name re-added after finishing
            // resolves to its latest entry.
            for (int i = downloadsList.Items.Count - 1; i >= 0; --i)
            {
                ListViewItem item = downloadsList.Items[i];
                if (item.SubItems[0].Text == name)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary> Finds a given item in the list by name and returns the download info
        /// structure associated with the given name. </summary>
        ///
        /// <param name="name"> The name of the download to return info for. </param>
        ///
        /// <returns>   The download information, or null if none found. </returns>

        public DownloadInfo FindDownloadInfo(string name)
        {
            ListViewItem item = FindDownloadItem(name);
            if (item != null)
            {
                return (DownloadInfo)item.Tag;
            }
            return null;  // else not found
        }

        /// <summary> Query if all downloads are complete. </summary>
        ///
        /// <returns>   True if all downloads are complete, false if not. </returns>

        public bool AllDownloadsComplete()
        {
            foreach (ListViewItem item in downloadsList.Items)
            {
                // The "100%" text doubles as the completion flag here and in AddDownload and Poll,
                // so a file with a pending copy to its chosen folder still counts as unfinished
                // until copyDir is cleared.
                if (item.SubItems[1].Text != "100%" || ((DownloadInfo)item.Tag).copyDir != null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary> Handles the closing of the form when the window is closed or the user tries
        /// to terminate it.
        /// </summary>
        ///
        /// <param name="e">    Form closing event information. </param>

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Allow close (done) if no downloads pending or not logged in
            if (!UserSession.Active || downloadsList.Items.Count == 0)
            {
                // The form closes only when the list is empty or no user session is active. Any
                // callback still registered is given result 1 before the singleton reference is
                // cleared.
                CancelAllDownloads();   // cancel any pending downloads properly
                // Clearing this makes the next AddDownload build a fresh window.
                UserInterface.DownloadMgrWnd = null;   // indicate closed by clearing reference to ourself
                base.OnFormClosing(e);
            }
            else     // there are downloads pending but you are in the middle of the user session
            {
                // so don't close it, leave the window open until it's empty
                e.Cancel = true;  
            }
        }

        /// <summary> Cancel all downloads that are pending notifications to deliver result. </summary>
        ///
        /// <param name="result"> The completion result (usually 1 = cancel by user). </param>

        public void CancelAllDownloads(int result = 1)
        {
            foreach (ListViewItem item in downloadsList.Items)
            {
                DownloadInfo info = (DownloadInfo)item.Tag;
                if (info.progressCallback != IntPtr.Zero)
                {
                    KioBrowser.DoFileDownloadResult(info.progressCallback, result);
                    // Clearing the address marks this download as already reported, so no later
                    // handler sends a second result.
                    info.progressCallback = IntPtr.Zero;  // signal we're done - don't flag error when done is shown
                }
            }
            downloadsList.Items.Clear();
        }

        /// <summary> Event handler. Called by the list when the selection is changed.</summary>
        
        private void downloadsList_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        /// <summary> Updates the buttons at the bottom of the window for whatever is selected.
        /// </summary>

        private void UpdateButtons()
        {
            if (downloadsList.SelectedItems.Count > 0)
            {
                ListViewItem item = downloadsList.SelectedItems[0];
                DownloadInfo info = (DownloadInfo)item.Tag;
                switch (info.state)
                {
                    case 1:   // indeterminate (starting) or downloading
                    case 2:   // paused
                        // Only states 1 and 2 enable the buttons. Waiting (0) and complete (3)
                        // leave both disabled.
                        pauseResumeBtn.Text = info.state == 2 ? "Resume" : "Pause";
                        pauseResumeBtn.Enabled = cancelBtn.Enabled = true;
                        return;
                }
            }
            pauseResumeBtn.Enabled = cancelBtn.Enabled = false;
        }

        /// <summary> Event handler, called when pause-resume button is clicked. </summary>
 
        private void pauseResumeBtn_Click(object sender, EventArgs e)
        {
            if (downloadsList.SelectedItems.Count > 0)
            {
                ListViewItem item = downloadsList.SelectedItems[0];
                DownloadInfo info = (DownloadInfo)item.Tag;
                if (info.progressCallback != IntPtr.Zero)  // if this one is waiting for a callback
                {
                    // The action is taken from the button's current caption, "Pause" or "Resume".
                    // Result 2 asks the engine to pause and 3 asks it to resume.
                    int result = pauseResumeBtn.Text[0] == 'P' ? 2 : 3;  // 2 = pause, 3 = resume
                    KioBrowser.DoFileDownloadResult(info.progressCallback, result);
                    pauseResumeBtn.Text = result == 2 ? "Resume" : "Pause";
                }
            }
        }

        /// <summary> Event handler, called when the Cancel button is clicked. </summary>
        ///
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
 
        private void cancelBtn_Click(object sender, EventArgs e)
        {
            if (downloadsList.SelectedItems.Count > 0)
            {
                ListViewItem item = downloadsList.SelectedItems[0];
                UserInterface.DownloadMgrWnd.CancelDownload(item.SubItems[0].Text);
            }
        }

        /// <summary> Clean up any resources being used. </summary>
        ///
        /// <param name="disposing">    true to release both managed and unmanaged resources, false to
        ///                             release only unmanaged resources. </param>
        ///
        /// <seealso cref="M:System.Windows.Forms.Form.Dispose(System.Boolean)"/>

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> Create the form GUI controls.</summary>
        private void InitializeComponent()
        {
            downloadsList = new System.Windows.Forms.ListView();
            nameHeader = new ColumnHeader();
            percCompleteHeader = new ColumnHeader();
            cancelHeader = new ColumnHeader();
            pauseResumeBtn = new System.Windows.Forms.Button();
            cancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // downloadsList
            // 
            downloadsList.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right);
            downloadsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            nameHeader, percCompleteHeader, cancelHeader });
            downloadsList.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            downloadsList.FullRowSelect = true;
            downloadsList.GridLines = true;
            downloadsList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            downloadsList.HideSelection = false;
            downloadsList.Location = new System.Drawing.Point(12, 12);
            downloadsList.MultiSelect = false;
            downloadsList.Name = "downloadsList";
            downloadsList.Size = new System.Drawing.Size(560, 120);
            downloadsList.TabIndex = 0;
            downloadsList.UseCompatibleStateImageBehavior = false;
            downloadsList.View = System.Windows.Forms.View.Details;
            downloadsList.SelectedIndexChanged += new System.EventHandler(downloadsList_SelectedIndexChanged);
            // 
            // nameHeader
            // 
            nameHeader.Text = "Name";
            // 
            // percCompleteHeader
            // 
            percCompleteHeader.Text = "Percent Complete";
            percCompleteHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // cancelHeader
            // 
            cancelHeader.Text = "Status";
            cancelHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // pauseResumeBtn
            // 
            pauseResumeBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom 
                        | System.Windows.Forms.AnchorStyles.Right);
            pauseResumeBtn.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            pauseResumeBtn.ForeColor = System.Drawing.Color.Blue;
            pauseResumeBtn.Location = new System.Drawing.Point(240, 138);
            pauseResumeBtn.Name = "pauseResumeBtn";
            pauseResumeBtn.Size = new System.Drawing.Size(75, 40);
            pauseResumeBtn.TabIndex = 1;
            pauseResumeBtn.Text = "Pause";
            pauseResumeBtn.UseVisualStyleBackColor = true;
            pauseResumeBtn.Click += new System.EventHandler(pauseResumeBtn_Click);
            // 
            // cancelBtn
            // 
            cancelBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom 
                        | System.Windows.Forms.AnchorStyles.Right);
            cancelBtn.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            cancelBtn.ForeColor = System.Drawing.Color.Red;
            cancelBtn.Location = new System.Drawing.Point(388, 138);
            cancelBtn.Name = "cancelBtn";
            cancelBtn.Size = new System.Drawing.Size(75, 40);
            cancelBtn.TabIndex = 2;
            cancelBtn.Text = "Cancel";
            cancelBtn.UseVisualStyleBackColor = true;
            cancelBtn.Click += new System.EventHandler(cancelBtn_Click);
            // 
            // KioDownloadMgrWnd
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(15F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.SlateGray;
            this.ClientSize = new System.Drawing.Size(584, 187);
            this.Controls.Add(cancelBtn);
            this.Controls.Add(pauseResumeBtn);
            this.Controls.Add(downloadsList);
            this.Name = "KioDownloadMgrWnd";
            this.Text = "Downloads";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
