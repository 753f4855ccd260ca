/*
 * Shows a dialog listing an account's live videos and deletes the selected ones on a thread-pool
 * thread. The list is fetched once through the oauth object and cached in videoList, and SetData
 * binds the list box to it. The delete button queues DeleteSelected, which runs every control
 * access on the UI thread, removes each deleted entry from videoList and rebinds at the end. The
 * stop button sets a flag that the loop checks after each item. DeletedCount gives the caller the
 * number of deletions issued.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using XSplit.ControlLibrary.Controls;
using XSplit.ControlLibrary.Extensions;

namespace DailyMotion
{
    public class DeleteVideos : Form
    {
        /// <summary>
        /// Id-to-url pairs; entries are removed as deletions are issued, so it always holds the
        /// videos that remain.
        /// </summary>
        private List<KeyValuePair<string, string>> videoList;
        private oAuthDailyMotion oauth;
        /// <summary>
        /// Written by the stop button on the UI thread and read by the worker loop, hence volatile.
        /// </summary>
        private volatile bool bStopDeleting;
        private int deletedCount;
        private IContainer components;
        private ListBox videos;
        private Button btnDeleteSelected;
        private Label lblProgress;
        private Button btnStopDeleting;

        public DeleteVideos()
        {
            InitializeComponent();
        }

        internal DeleteVideos(oAuthDailyMotion oauth) : this()
        {
            this.oauth = oauth;
            SetData();
        }

        /// <summary>
        /// With no argument it binds the cached list; the service is queried only on the first
        /// call, so later calls never reload.
        /// </summary>
        void SetData(List<KeyValuePair<string, string>> newVideoList = null)
        {
            if (videoList == null)
            {
                // ToDictionary needs unique ids; a repeated id throws before the list is stored.
                videoList = oauth.GetAllLiveVideos(true).ToDictionary(v => v.id, v => v.url).ToList();
            }
            if (newVideoList == null)
            {
                newVideoList = videoList;
            }

            videos.BeginUpdate();
            // A fresh BindingSource each time makes the list box show removals, since a plain List
            // raises no change events.
            videos.DataSource = new BindingSource { DataSource = newVideoList };
            videos.EndUpdate();
        }

        private void btnDeleteSelected_Click(object sender, EventArgs e)
        {
            // Runs off the UI thread so the blocking delete calls keep the form responsive.
            ThreadPool.QueueUserWorkItem(o => DeleteSelected());
        }

        internal int DeletedCount { get { return deletedCount; } }

        void DeleteSelected()
        {
            this.InvokeIfRequired(() =>
            {
                btnDeleteSelected.Hide();
                btnStopDeleting.Show();
                videos.Enabled = false;
            });

            bStopDeleting = false;
            var selectedItems = new List<object>();
            // The selection is copied on the UI thread first, so the loop works on a fixed
            // snapshot even though the list box is rebound later.
            this.InvokeIfRequired(() => selectedItems.AddRange(videos.SelectedItems.Cast<object>()));
            int selectedItemsCount = selectedItems.Count;
            for (int i = 0; i < selectedItemsCount; i++)
            {
                this.InvokeIfRequired(() => lblProgress.Text = string.Format("{0}/{1}", i+1, selectedItemsCount));
                KeyValuePair<string, string> kvp = new KeyValuePair<string, string>();
                try
                {
                    // An item that is not a pair leaves kvp at its default, with a null key that
                    // the check below skips.
                    kvp = (KeyValuePair<string, string>)selectedItems[i];
                }
                catch { }
                string id = kvp.Key;
                if (!string.IsNullOrEmpty(id))
                {
                    oauth.DeleteVideoById(id);
                    videoList.Remove(kvp);
                    deletedCount++;
                }
                // The flag is checked only after the current item, so stopping still finishes the
                // video in progress; stopping during item 2 of 5 deletes two.
                if (bStopDeleting)
                {
                    break;
                }
            }
            this.InvokeIfRequired(() => SetData(videoList));

            this.InvokeIfRequired(() =>
            {
                btnDeleteSelected.Show();
                btnStopDeleting.Hide();
                lblProgress.Text = "";
                videos.Enabled = true;
            });
        }

        private void btnStopDeleting_Click(object sender, EventArgs e)
        {
            bStopDeleting = true;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.videos = new System.Windows.Forms.ListBox();
            this.btnDeleteSelected = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.btnStopDeleting = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // videos
            // 
            this.videos.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.videos.FormattingEnabled = true;
            this.videos.ItemHeight = 16;
            this.videos.Location = new System.Drawing.Point(8, 6);
            this.videos.Name = "videos";
            this.videos.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.videos.Size = new System.Drawing.Size(542, 292);
            this.videos.TabIndex = 0;
            // 
            // btnDeleteSelected
            // 
            this.btnDeleteSelected.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDeleteSelected.Location = new System.Drawing.Point(424, 312);
            this.btnDeleteSelected.Name = "btnDeleteSelected";
            this.btnDeleteSelected.Size = new System.Drawing.Size(125, 32);
            this.btnDeleteSelected.TabIndex = 1;
            this.btnDeleteSelected.Text = "Delete selected";
            this.btnDeleteSelected.UseVisualStyleBackColor = true;
            this.btnDeleteSelected.Click += new System.EventHandler(this.btnDeleteSelected_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(8, 316);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(0, 17);
            this.lblProgress.TabIndex = 2;
            // 
            // btnStopDeleting
            // 
            this.btnStopDeleting.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStopDeleting.Location = new System.Drawing.Point(424, 312);
            this.btnStopDeleting.Name = "btnStopDeleting";
            this.btnStopDeleting.Size = new System.Drawing.Size(125, 32);
            this.btnStopDeleting.TabIndex = 3;
            this.btnStopDeleting.Text = "Stop deleting";
            this.btnStopDeleting.UseVisualStyleBackColor = true;
            this.btnStopDeleting.Visible = false;
            this.btnStopDeleting.Click += new System.EventHandler(this.btnStopDeleting_Click);
            // 
            // DeleteVideos
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(558, 348);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.btnDeleteSelected);
            this.Controls.Add(this.videos);
            this.Controls.Add(this.btnStopDeleting);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeleteVideos";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "DeleteVideos";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
