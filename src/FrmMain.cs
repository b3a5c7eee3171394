/*
 * Hosts the tray icon and a hidden form that run live protection, wiring file watcher events to a
 * ProtectEngine. The watch list is loaded when the form loads, then refreshed every 15 seconds and
 * on a custom window message. Created, modified and removed files, created and moved folders, and
 * renamed files each go to the engine, which records them and starts the upload agent when none is
 * running. The tray menu opens the storage application or closes the form, and the form hides
 * itself right after it first shows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DorbeVex.Client.Library.UI;
using DorbeVex.Common;
using DorbeVex.Common.Logging;
using VALSAFENOnlineBackup.Common;

namespace EvriTro
{
	public class FrmMain : VALSAFENForm
	{
		/// <summary>
		/// Windows end-of-session message; closing here lets the closing handlers hide the tray
		/// icon before the session ends.
		/// </summary>
		private const int WmEndSession = 0x0016;
		/// <summary>
		/// A window message with this ID makes the watch list refresh at once instead of waiting
		/// for the timer.
		/// </summary>
		private const int WmRefreshWatch = 0x0435;

		private readonly VALSAFENFileWatcher axFileWatcher1 = new VALSAFENFileWatcher();
		private readonly FileWatcherManager fileWatcherManager;
		private readonly ProtectEngine protectEngine = new ProtectEngine();

		#region Windows Designer Generated

		private System.ComponentModel.IContainer components;
		private System.Timers.Timer tmRefresh;
		private System.Windows.Forms.NotifyIcon niLiveProtect;
		private System.Windows.Forms.ContextMenu cmMenu;
		private System.Windows.Forms.MenuItem miStart;
		private System.Windows.Forms.Label lbTitle;
		private System.Windows.Forms.Timer tmStart;
		private MenuItem menuItem1;
		private MenuItem miExit;

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="FrmMain"/> class.
		/// </summary>
		public FrmMain()
		{
			// Required for Designer support
			InitializeComponent();

			Icon = new Icon(ApplicationSettings.LiveProtectIcon);

			niLiveProtect.Icon = new Icon(ApplicationSettings.LiveProtectIcon);

			Text = Program.AppName + " " + Resources.LiveProtect_Name;
			niLiveProtect.Text = Text;
			niLiveProtect.Visible = true;
			lbTitle.Text = Text;

			miStart.Text = "Open " + Program.AppName;
			miStart.Visible = true;

			// The manager and the event handlers share one watcher, so files the manager watches
			// raise the handlers below.
			fileWatcherManager = new FileWatcherManager(axFileWatcher1);

			axFileWatcher1.FileModified += axFileWatcher1_FileModified;
			axFileWatcher1.FolderCreated += axFileWatcher1_FolderCreated;
			axFileWatcher1.FileRemoved += axFileWatcher1_FileRemoved;
			axFileWatcher1.FolderMoved += axFileWatcher1_FolderMoved;
			axFileWatcher1.FileCreated += axFileWatcher1_FileCreated;
			axFileWatcher1.FileRenamed += axFileWatcher1_FileRenamed;
		}

		#region MainForm events

		private void MainForm_Load(object sender, EventArgs e)
		{
			Program.Log.Info("LiveProtect Load");

			fileWatcherManager.Initialize();
		}

		#endregion

		#region Button events

		#region axFileWatcher1

		private void axFileWatcher1_FileCreated(FileCreatedEventArgs e)
		{
			Program.Log.Info("File Created [{0}]", e.fileName);
			protectEngine.WriteFileAndStartLiveProtect(e.fileName);
		}

		private void axFileWatcher1_FileModified(FileModifiedEventArgs e)
		{
			Program.Log.Info("File Modified [{0}]", e.fileName);
			protectEngine.WriteFileAndStartLiveProtect(e.fileName);
		}

		private void axFileWatcher1_FileRenamed(FileRenamedEventArgs e)
		{
			Program.Log.Info("File Renamed : OldFileName=[{0}]; NewFileName=[{1}]", e.oldName, e.newName);
			// Renaming the tbl_protect row first lets a direct write for the new name find that
			// row and keep its stored dates.
			protectEngine.RenameProtectedFileInDatabase(e.oldName, e.newName);
			protectEngine.WriteFileAndStartLiveProtect(e.newName);
		}

		private void axFileWatcher1_FolderCreated(FolderCreatedEventArgs e)
		{
			Program.Log.Info("Folder Created [{0}]", e.folderName);
			protectEngine.WriteFolderAndStartLiveProtect(e.folderName);
		}

		private void axFileWatcher1_FolderMoved(FolderMovedEventArgs e)
		{
			Program.Log.Info("Folder Moved [{0}]", e.newName);
			protectEngine.WriteFolderAndStartLiveProtect(e.newName);
		}

		private void axFileWatcher1_FileRemoved(FileRemovedEventArgs e)
		{
			Program.Log.Info("File Removed [{0}]", e.fileName);
			protectEngine.WriteFileAndStartLiveProtect(e.fileName);
		}

		#endregion

		#region niLiveProtect

		#region Menu events

		private void miStart_Click(object sender, EventArgs e)
		{
			// The path is built from the executable's folder, so SStorage.exe must sit next to it.
			var sloaderPath = Application.StartupPath + @"\SStorage.exe";

			Program.Log.Info("Starting SLoader from [{0}]", sloaderPath);

			Process.Start(sloaderPath);

			Program.Log.Info("Done");
		}

		private void miExit_Click(object sender, EventArgs e)
		{
			Close();
		}

		#endregion

		#endregion

		#region tmStart Events

		private void tmStart_Tick(object sender, EventArgs e)
		{
			// Disabled first so this runs only once; with tmStart at 10 ms, the form hides almost
			// as soon as the message loop starts.
			tmStart.Enabled = false;
			Hide();
		}

		#endregion

		#region tmRefresh events

		private void tmRefresh_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// tmRefresh has the form as its SynchronizingObject, so this runs on the UI thread,
			// like the refresh from WndProc.
			fileWatcherManager.Refresh();
		}

		private void MainForm_Closed(object sender, EventArgs e)
		{
			niLiveProtect.Visible = false;
		}

		#endregion

		#endregion

		#region WndProc

		private void cmMenu_Popup(object sender, EventArgs e)
		{
			// The extra menu item shows only while no upload agent is running; its text comes from
			// resources.
			var runAsUserIsAllowed = !ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning;

			menuItem1.Visible = runAsUserIsAllowed;
		}

		protected override void WndProc(ref Message msg)
		{
			switch (msg.Msg)
			{
				case WmEndSession:
					Close();
					break;

				case WmRefreshWatch:
					fileWatcherManager.Refresh();
					break;

				default:
					break;
			}

			// Every message still goes to the base handler, including the two handled above.
			base.WndProc(ref msg);
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			niLiveProtect.Visible = false;
		}

		#endregion

		#region Windows Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			var resources = new System.Resources.ResourceManager(typeof(FrmMain));
			this.niLiveProtect = new System.Windows.Forms.NotifyIcon(this.components);
			this.cmMenu = new System.Windows.Forms.ContextMenu();
			this.miStart = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.miExit = new System.Windows.Forms.MenuItem();
			this.tmRefresh = new System.Timers.Timer();
			this.lbTitle = new System.Windows.Forms.Label();
			this.tmStart = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.tmRefresh)).BeginInit();
			this.SuspendLayout();
			// 
			// niLiveProtect
			// 
			this.niLiveProtect.ContextMenu = this.cmMenu;
			this.niLiveProtect.Icon = ((System.Drawing.Icon)(resources.GetObject("niLiveProtect.Icon")));
			this.niLiveProtect.Text = resources.GetString("niLiveProtect.Text");
			this.niLiveProtect.Visible = ((bool)(resources.GetObject("niLiveProtect.Visible")));
			// 
			// cmMenu
			// 
			this.cmMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.miStart,
            this.menuItem1,
            this.miExit});
			this.cmMenu.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("cmMenu.RightToLeft")));
			this.cmMenu.Popup += new System.EventHandler(this.cmMenu_Popup);
			// 
			// miStart
			// 
			this.miStart.Enabled = ((bool)(resources.GetObject("miStart.Enabled")));
			this.miStart.Index = 0;
			this.miStart.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("miStart.Shortcut")));
			this.miStart.ShowShortcut = ((bool)(resources.GetObject("miStart.ShowShortcut")));
			this.miStart.Text = resources.GetString("miStart.Text");
			this.miStart.Visible = ((bool)(resources.GetObject("miStart.Visible")));
			this.miStart.Click += new System.EventHandler(this.miStart_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Enabled = ((bool)(resources.GetObject("menuItem1.Enabled")));
			this.menuItem1.Index = 1;
			this.menuItem1.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuItem1.Shortcut")));
			this.menuItem1.ShowShortcut = ((bool)(resources.GetObject("menuItem1.ShowShortcut")));
			this.menuItem1.Text = resources.GetString("menuItem1.Text");
			this.menuItem1.Visible = ((bool)(resources.GetObject("menuItem1.Visible")));
			// 
			// miExit
			// 
			this.miExit.Enabled = ((bool)(resources.GetObject("miExit.Enabled")));
			this.miExit.Index = 2;
			this.miExit.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("miExit.Shortcut")));
			this.miExit.ShowShortcut = ((bool)(resources.GetObject("miExit.ShowShortcut")));
			this.miExit.Text = resources.GetString("miExit.Text");
			this.miExit.Visible = ((bool)(resources.GetObject("miExit.Visible")));
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			// 
			// tmRefresh
			// 
			this.tmRefresh.Enabled = true;
			this.tmRefresh.Interval = 15000;
			this.tmRefresh.SynchronizingObject = this;
			this.tmRefresh.Elapsed += new System.Timers.ElapsedEventHandler(this.tmRefresh_Elapsed);
			// 
			// lbTitle
			// 
			this.lbTitle.AccessibleDescription = resources.GetString("lbTitle.AccessibleDescription");
			this.lbTitle.AccessibleName = resources.GetString("lbTitle.AccessibleName");
			this.lbTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lbTitle.Anchor")));
			this.lbTitle.AutoSize = ((bool)(resources.GetObject("lbTitle.AutoSize")));
			this.lbTitle.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lbTitle.Dock")));
			this.lbTitle.Enabled = ((bool)(resources.GetObject("lbTitle.Enabled")));
			this.lbTitle.Font = ((System.Drawing.Font)(resources.GetObject("lbTitle.Font")));
			this.lbTitle.Image = ((System.Drawing.Image)(resources.GetObject("lbTitle.Image")));
			this.lbTitle.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lbTitle.ImageAlign")));
			this.lbTitle.ImageIndex = ((int)(resources.GetObject("lbTitle.ImageIndex")));
			this.lbTitle.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lbTitle.ImeMode")));
			this.lbTitle.Location = ((System.Drawing.Point)(resources.GetObject("lbTitle.Location")));
			this.lbTitle.Name = "lbTitle";
			this.lbTitle.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lbTitle.RightToLeft")));
			this.lbTitle.Size = ((System.Drawing.Size)(resources.GetObject("lbTitle.Size")));
			this.lbTitle.TabIndex = ((int)(resources.GetObject("lbTitle.TabIndex")));
			this.lbTitle.Text = resources.GetString("lbTitle.Text");
			this.lbTitle.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lbTitle.TextAlign")));
			this.lbTitle.Visible = ((bool)(resources.GetObject("lbTitle.Visible")));
			// 
			// tmStart
			// 
			this.tmStart.Enabled = true;
			this.tmStart.Interval = 10;
			this.tmStart.Tick += new System.EventHandler(this.tmStart_Tick);
			// 
			// FrmMain
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.lbTitle);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "FrmMain";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.ShowInTaskbar = false;
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			((System.ComponentModel.ISupportInitialize)(this.tmRefresh)).EndInit();
			this.ResumeLayout(false);
		}

		#endregion

		#region Dispose

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The icon is hidden here as well as in Closing and Closed, so it is removed
				// however the form goes away.
				this.niLiveProtect.Visible = false;
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion
	}
}
