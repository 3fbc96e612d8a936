/*
 * SolidWorks add-in entry point that links the CAD session to a remote product-data server. On
 * connect it builds the API client and workspace services, hosts a Windows Forms home form inside
 * a SolidWorks task pane, and exposes command handlers for sync, import, identity repair,
 * packaging, lock check-out and check-in, and catalog browsing. Most commands read the active
 * ModelDoc2, load settings, make sure the user is logged in, call a service synchronously, report
 * the result in a message box and then refresh the pane. A timer and several Task.Run workers
 * refresh the project and assembly catalog, download assemblies, cache previews and check for
 * plugin updates. They share the catalog lists under _catalogLock and report through status
 * strings that GetHomeSnapshot turns into the pane's view. Save notifications go through a
 * first-save registration flow and an after-save upload, and both are suppressed while
 * _saveFlowRunning or _migrationRunning is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Host.SolidWorks.Domain;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using Newtonsoft.Json.Linq;
using SWCONST = SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace Evdatra.CadPlugin.Host.SolidWorks.Addin
{
    [ComVisible(true)]
    [Guid("1EF2FD3B-76EA-40CB-8975-6A1F82060AD6")]
    [ProgId("evdatra.SolidWorks")]
    public sealed partial class SolidWorksUnifiedAddin : ISwAddin
    {
        /// <summary>
        /// Passed to UnifiedAssistantService.CreateDefault and AuthSessionStore, used as the
        /// task-pane title and message-box caption, and used as the AppData folder name for the
        /// pane icon and preview cache. Changing it points stored settings, the saved session and
        /// cached files at a different place.
        /// </summary>
        private const string PluginName = "evdatra-cad-plugin";
        /// <summary>
        /// Retry budgets for the three task-pane loops that OnIdleNotify drives. Creation stops
        /// after 30 failed attempts spaced at least 2 seconds apart. Activation stops after 8
        /// attempts spaced at least 1 second apart, and its first 'setup' attempt is not spaced.
        /// Layout fitting stops after 8 attempts and has no spacing.
        /// </summary>
        private const int MaxTaskPaneInitAttempts = 30;
        private const int MaxTaskPaneActivationAttempts = 8;
        private const int MaxTaskPaneLayoutAttempts = 8;
        /// <summary>
        /// SetWindowPos flags used together in FitTaskPaneFormToScreenBounds: they keep the
        /// window's place in the z-order and do not activate it, so the call only resizes the
        /// hosted form's native window.
        /// </summary>
        private const int SwpNoZOrder = 0x0004;
        private const int SwpNoActivate = 0x0010;

        /// <summary>
        /// Win32 resize of the hosted form's handle. It is called after Bounds is set so the native
        /// window also takes the computed size.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            int uFlags);

        /// <summary>
        /// Host application and add-in cookie. Both are set in ConnectToSW and cleared in
        /// DisconnectFromSW, and most handlers return early while _swApp is null.
        /// </summary>
        private SldWorks _swApp;
        private int _cookie;
        /// <summary>
        /// Settings service plus the server clients and workspace services wired up by
        /// SetupEvdatraClients. All of them are dropped on disconnect, and each handler checks the
        /// ones it needs for null before using them.
        /// </summary>
        private UnifiedAssistantService _service;
        private EvdatraApiClient _apiClient;
        private EvdatraCadClient _cadClient;
        private CadFileSyncService _cadFileSyncService;
        private CadCheckinService _cadCheckinService;
        private SolidWorksSaveFlowService _saveFlowService;
        private SolidWorksMigrationService _migrationService;
        private SolidWorksPackageService _packageService;
        private SolidWorksIdentityService _identityService;
        private SolidWorksCadNodeBuilder _cadNodeBuilder;
        private SolidWorksOpenService _openService;
        private ModelChangeMonitor _changeMonitor;
        /// <summary>
        /// The SolidWorks task pane and the child form embedded in it. SetupTaskPane creates both
        /// together and DisposeTaskPane tears both down together.
        /// </summary>
        private TaskpaneView _taskPaneView;
        private PluginHomeForm _taskPaneForm;
        /// <summary>
        /// State for the activation and layout retry loops. The pending flag keeps OnIdleNotify
        /// retrying, the attempt counter enforces the cap, and the timestamp keeps activation
        /// retries at least 1 second apart.
        /// </summary>
        private bool _taskPaneActivationPending;
        private int _taskPaneActivationAttempts;
        private bool _taskPaneLayoutPending;
        private int _taskPaneLayoutAttempts;
        private DateTime _lastTaskPaneActivationAttempt = DateTime.MinValue;
        /// <summary>
        /// Creation retry state. While pending, SetupTaskPane runs at most once every 2 seconds and
        /// stops after 30 attempts; OnShowHome resets the counter.
        /// </summary>
        private bool _taskPaneInitPending;
        private int _taskPaneInitAttempts;
        private DateTime _lastTaskPaneInitAttempt = DateTime.MinValue;
        /// <summary>
        /// Status lines handed to the pane. GetHomeSnapshot recomputes both on every call from the
        /// current catalog, access, open and sync state, so values written here by other methods
        /// are replaced by the next snapshot.
        /// </summary>
        private string[] _cachedServerAssemblies = new string[0];
        private string _cachedServerInfo = "Требуется вход";
        /// <summary>
        /// Non-empty after a catalog refresh fails with 401 or 403. While it is set, the snapshot
        /// shows it as the server info and disables server actions. A successful refresh, a login
        /// and a logout clear it.
        /// </summary>
        private string _serverAccessProblemStatus = string.Empty;
        /// <summary>
        /// Guards the catalog lists, the active project, the refresh, open and auto-resolve running
        /// flags, and the pending-refresh fields, all of which are touched from UI, timer and
        /// Task.Run threads. Readers copy the lists to arrays inside the lock.
        /// </summary>
        private readonly object _catalogLock = new object();
        /// <summary>
        /// Assemblies of the active project and the list of CAD projects. These lists are only ever
        /// replaced whole, never added to; only item fields such as PreviewPath change in place, so
        /// a copy taken under the lock stays consistent.
        /// </summary>
        private List<PluginCatalogItem> _catalogItems = new List<PluginCatalogItem>();
        private List<PluginCatalogItem> _projectItems = new List<PluginCatalogItem>();
        private PluginCatalogItem _activeProjectItem;
        /// <summary>
        /// Thread-pool timer that asks for a non-forced refresh every CatalogRefreshInterval. The
        /// refresh throttle turns a tick into a no-op when a refresh finished within the last
        /// interval.
        /// </summary>
        private Timer _catalogRefreshTimer;
        private static readonly TimeSpan CatalogRefreshInterval = TimeSpan.FromMinutes(5);
        private bool _catalogRefreshRunning;
        private bool _catalogOpenRunning;
        private bool _projectAutoResolveRunning;
        /// <summary>
        /// Set only when the user picks a project, opens a catalog item, or auto-resolve finds
        /// exactly one project. SelectActiveProject returns no project unless it is set, so a
        /// ProjectCode stored in settings does not activate anything on its own after a login, a
        /// logout or a 401.
        /// </summary>
        private bool _projectSelectedThisSession;
        /// <summary>
        /// Re-entry guard: while it is set, SelectProjectInteractive returns false instead of
        /// opening a second project dialog.
        /// </summary>
        private bool _projectSelectionDialogOpen;
        /// <summary>
        /// One-slot queue for a forced refresh requested while another refresh runs. The last
        /// reason wins, and the finally block of BeginCatalogRefresh replays it once.
        /// </summary>
        private bool _catalogRefreshPending;
        private string _catalogRefreshPendingReason = string.Empty;
        private string _catalogOpenStatus = string.Empty;
        /// <summary>
        /// Completion time of the last refresh, whether it succeeded or failed. Non-forced
        /// refreshes are skipped until CatalogRefreshInterval has passed since this time.
        /// </summary>
        private DateTime _lastCatalogRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Key of the last auto-resolve attempt, in the form productId|variantId|path. The same key
        /// is not resolved twice, so reopening the same file does not query the server again until
        /// a different key is tried.
        /// </summary>
        private string _lastProjectAutoResolveKey = string.Empty;
        private CadFileSyncResult _lastFileSyncResult;
        private SolidWorksMigrationResult _lastMigrationResult;
        private string _lastLockStatus = string.Empty;
        private string _activeWorkspaceContext = string.Empty;
        private string _workspaceWarningStatus = string.Empty;
        private object _saveEventDocument;
        private int _saveEventDocumentType;
        /// <summary>
        /// While true, both save handlers return at once. It is set around the add-in's own saves
        /// and identity writes and around the first-save and after-save work, so that work does not
        /// re-enter the save flow.
        /// </summary>
        private bool _saveFlowRunning;
        /// <summary>
        /// Has the same effect as _saveFlowRunning and is held for the whole import, including the
        /// save made before it.
        /// </summary>
        private bool _migrationRunning;
        /// <summary>
        /// Status-bar progress bar. UpdateSolidWorksProgressBar creates it lazily and
        /// EndSolidWorksProgressBar resets it to null.
        /// </summary>
        private UserProgressBar _solidWorksProgressBar;
        private bool _solidWorksProgressActive;
        /// <summary>
        /// Update-check state. _updateCheckRunning prevents overlapping checks. Once a package is
        /// ready, _updateReadyToInstall together with _pendingUpdatePath tells DisconnectFromSW to
        /// start the updater.
        /// </summary>
        private bool _updateCheckRunning;
        private bool _updateReadyToInstall;
        private string _updateStatus = string.Empty;
        private string _pendingUpdatePath = string.Empty;

        /// <summary>
        /// The order of these calls matters. The settings service must exist before
        /// SetupEvdatraClients loads settings, and the clients must exist before ApplySettings and
        /// the event subscriptions run. BeginCatalogRefresh only does work when the API client
        /// already reports an authorized session. The task pane is not built here; the pending flag
        /// lets later idle and document handlers create it. Any exception is logged and reported as
        /// false.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                _swApp = (SldWorks)ThisSW;
                _cookie = Cookie;
                // Registers this object as the callback target for the add-in's commands,
                // identified by the cookie SolidWorks passed in.
                _swApp.SetAddinCallbackInfo2(0, this, _cookie);
                _service = UnifiedAssistantService.CreateDefault(PluginName);
                SetupEvdatraClients();
                ApplySettings();
                SubscribeAppEvents();
                SubscribeActiveDocumentSaveEvents();
                // Defers pane creation: OnIdleNotify and the document handlers call SetupTaskPane
                // while this flag is set.
                _taskPaneInitPending = true;
                StartCatalogRefreshTimer();
                // Forced so the startup refresh ignores the throttle. It still does nothing unless
                // the API client is already authorized.
                BeginCatalogRefresh("startup", force: true);
                BeginUpdateCheck("startup");
                return true;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("ConnectToSW failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// All cleanup steps share one try block, so an exception in one step skips the steps after
        /// it. The field resets below still always run, and the method always returns true. The
        /// updater starts last, after the events, timer and pane are gone.
        /// </summary>
        public bool DisconnectFromSW()
        {
            try
            {
                UnsubscribeAppEvents();
                UnsubscribeActiveDocumentSaveEvents();
                _changeMonitor?.Stop();
                StopCatalogRefreshTimer();
                DisposeTaskPane();
                StartPendingUpdaterIfReady();
            }
            catch
            {
                // Best-effort cleanup only.
            }

            _service = null;
            // Only the API client is disposed; the other services are released simply by dropping
            // the references.
            _apiClient?.Dispose();
            _apiClient = null;
            _cadClient = null;
            _cadFileSyncService = null;
            _cadCheckinService = null;
            _saveFlowService = null;
            _migrationService = null;
            _packageService = null;
            _identityService = null;
            _cadNodeBuilder = null;
            _openService = null;
            _swApp = null;
            _cookie = 0;
            return true;
        }

        /// <summary>
        /// Always reports the add-in as enabled; each handler checks its own prerequisites.
        /// </summary>
        public int OnEnable()
        {
            return 1;
        }

        /// <summary>
        /// Returns 0 when the add-in is not connected or the dialog is cancelled. After saving, it
        /// pushes the new base URL to the live client, re-applies change tracking and rebuilds the
        /// pane context.
        /// </summary>
        public int OnSettings()
        {
            if (_service == null)
            {
                return 0;
            }

            PluginSettings settings = _service.LoadSettings();
            PluginSettings updated;
            if (!SettingsDialog.TryEdit(settings, out updated))
            {
                return 0;
            }

            _service.SaveSettings(updated);
            _apiClient?.SetBaseUrl(updated.ApiBaseUrl);
            ApplySettings();
            RefreshTaskPaneContext();

            System.Windows.Forms.MessageBox.Show(
                "Настройки сохранены.",
                PluginName,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return 1;
        }

        /// <summary>
        /// Resets the creation counter so a pane that used up all 30 attempts gets a new budget. It
        /// then tries to build the pane immediately and starts the activation retries.
        /// </summary>
        public int OnShowHome()
        {
            try
            {
                _taskPaneInitAttempts = 0;
                _taskPaneInitPending = true;
                SetupTaskPane();
                ScheduleTaskPaneActivation();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnShowHome failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Idempotent: an existing live pane is only refreshed. Otherwise it tears down leftovers,
        /// creates the view, embeds a new PluginHomeForm by its window handle, and schedules layout
        /// and activation. A null view or a failed embedding leaves _taskPaneInitPending set, so
        /// OnIdleNotify retries within the spacing and attempt limits.
        /// </summary>
        private void SetupTaskPane()
        {
            if (_swApp == null)
            {
                return;
            }

            if (_taskPaneView != null && _taskPaneForm != null && !_taskPaneForm.IsDisposed)
            {
                _taskPaneInitPending = false;
                RefreshTaskPaneContext();
                return;
            }

            // Budget used up: no more retries until OnShowHome resets the counter.
            if (_taskPaneInitPending && _taskPaneInitAttempts >= MaxTaskPaneInitAttempts)
            {
                return;
            }

            // Spacing check. After a failure at second 0, an idle call at second 1.5 returns here,
            // and the next attempt can start at second 2.
            if (_taskPaneInitPending && (DateTime.UtcNow - _lastTaskPaneInitAttempt).TotalSeconds < 2)
            {
                return;
            }

            // Clears any half-built view and form left by an earlier failed attempt before
            // counting a new attempt.
            DisposeTaskPane();
            _taskPaneInitAttempts++;
            _lastTaskPaneInitAttempt = DateTime.UtcNow;

            string iconPath = EnsureTaskPaneIcon();
            // A null view means SolidWorks did not create the pane; the icon path and PluginName
            // are passed as the bitmap and title.
            _taskPaneView = _swApp.CreateTaskpaneView2(iconPath, PluginName);
            if (_taskPaneView == null)
            {
                _taskPaneInitPending = true;
                AddinLogger.Log("CreateTaskpaneView2 returned null. attempt=" + _taskPaneInitAttempts + " iconPath=" + iconPath);
                return;
            }

            // The form is configured as a borderless, non-top-level child that fills its host,
            // which is what lets the task pane adopt its window handle.
            _taskPaneForm = new PluginHomeForm(CreateHomeContext())
            {
                TopLevel = false,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                ShowInTaskbar = false,
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            _taskPaneForm.Show();

            long hwnd = _taskPaneForm.Handle.ToInt64();
            // The handle is passed as a 64-bit integer. On failure the pane is torn down and left
            // pending for another attempt.
            if (!_taskPaneView.DisplayWindowFromHandlex64(hwnd))
            {
                AddinLogger.Log("DisplayWindowFromHandlex64 failed for PluginHomeForm handle=" + hwnd);
                DisposeTaskPane();
                _taskPaneInitPending = true;
                return;
            }

            // Success: start the fit and activation loops and clear the creation retry state, so a
            // later failure starts counting from zero.
            ScheduleTaskPaneLayoutFit();
            ScheduleTaskPaneActivation();
            _taskPaneInitPending = false;
            _taskPaneInitAttempts = 0;
            _lastTaskPaneInitAttempt = DateTime.MinValue;
            AddinLogger.Log("Task pane initialized.");
        }

        /// <summary>
        /// Starts a fresh layout budget and makes the first attempt at once. OnIdleNotify continues
        /// the attempts while _taskPaneLayoutPending stays set.
        /// </summary>
        private void ScheduleTaskPaneLayoutFit()
        {
            _taskPaneLayoutPending = true;
            _taskPaneLayoutAttempts = 0;
            FitTaskPaneFormToSolidWorksView("setup");
        }

        /// <summary>
        /// Makes one counted layout attempt. Pending ends on a successful fit, after 8 attempts, or
        /// when the pane is gone.
        /// </summary>
        private void FitTaskPaneFormToSolidWorksView(string reason)
        {
            if (_taskPaneView == null || _taskPaneForm == null || _taskPaneForm.IsDisposed)
            {
                _taskPaneLayoutPending = false;
                return;
            }

            _taskPaneLayoutAttempts++;
            if (FitTaskPaneFormToScreenBounds(reason))
            {
                _taskPaneLayoutPending = false;
                return;
            }

            if (_taskPaneLayoutAttempts >= MaxTaskPaneLayoutAttempts)
            {
                _taskPaneLayoutPending = false;
            }
        }

        /// <summary>
        /// Sizes the form from its own screen position. Width comes from GetSafeTaskPaneWidth, and
        /// height runs down to the bottom of the working area minus a scrollbar allowance. The fit
        /// is refused unless the new height exceeds the current one by more than 20 pixels.
        /// Example: form top at Y 200, working-area bottom 1040 and scrollbar height 17 give an
        /// allowance of 23 and a height of 817. A form already 800 high is refused, since 817 is
        /// not above 820.
        /// </summary>
        private bool FitTaskPaneFormToScreenBounds(string reason)
        {
            if (_taskPaneForm == null || _taskPaneForm.IsDisposed)
            {
                return false;
            }

            // Screen coordinates of the form's client origin, which depend on where SolidWorks
            // placed the pane.
            System.Drawing.Point screenPoint = _taskPaneForm.PointToScreen(System.Drawing.Point.Empty);
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromPoint(screenPoint);
            int width = GetSafeTaskPaneWidth(screen, screenPoint);

            int scrollbarAllowance = System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight + 6;
            // Math.Max keeps the current height when the working area would allow less.
            int height = Math.Max(_taskPaneForm.Height, screen.WorkingArea.Bottom - screenPoint.Y - scrollbarAllowance);
            if (width <= 0 || height <= 0 || height <= _taskPaneForm.Height + 20)
            {
                return false;
            }

            // Bounds are relative to the host pane, hence the 0,0 origin. SetWindowPos then
            // applies the same size to the native window without moving or activating it.
            _taskPaneForm.Bounds = new System.Drawing.Rectangle(0, 0, width, height);
            SetWindowPos(_taskPaneForm.Handle, IntPtr.Zero, 0, 0, width, height, SwpNoZOrder | SwpNoActivate);
            _taskPaneForm.PerformLayout();
            AddinLogger.Log("TaskPane layout fit by screen reason=" + reason + " size=" + width + "x" + height);
            return true;
        }

        /// <summary>
        /// Width starts from the form's current width, or 320 if it has none, and never drops below
        /// 280. It widens to the remaining space only when the form sits more than 50 pixels right
        /// of the screen's left edge and more than 220 pixels remain to the right. Example: with a
        /// working area from 0 to 1920, a form at X 1600 gets 320; a form at X 1800 leaves only
        /// 120, so the safe width is kept.
        /// </summary>
        private int GetSafeTaskPaneWidth(System.Windows.Forms.Screen screen, System.Drawing.Point screenPoint)
        {
            int desiredWidth = _taskPaneForm?.Width > 0 ? _taskPaneForm.Width : 320;
            int safeWidth = Math.Max(280, desiredWidth);
            if (screen == null)
            {
                return safeWidth;
            }

            int available = screen.WorkingArea.Right - screenPoint.X;
            if (screenPoint.X <= screen.WorkingArea.Left + 50 || available <= 220)
            {
                return safeWidth;
            }

            return Math.Max(280, available);
        }

        /// <summary>
        /// Resets the activation budget and tries at once with reason 'setup', which skips the
        /// 1-second spacing.
        /// </summary>
        private void ScheduleTaskPaneActivation()
        {
            _taskPaneActivationPending = true;
            _taskPaneActivationAttempts = 0;
            _lastTaskPaneActivationAttempt = DateTime.MinValue;
            AttemptTaskPaneActivation("setup");
        }

        /// <summary>
        /// Success is judged by IsActiveTab, not by the return value of ShowView, which is only
        /// logged. Pending ends when the tab is active, after 8 attempts, or when there is no view.
        /// </summary>
        private void AttemptTaskPaneActivation(string reason)
        {
            if (_taskPaneView == null)
            {
                _taskPaneActivationPending = false;
                return;
            }

            // Later attempts from idle are held at least 1 second apart.
            if (reason != "setup" && (DateTime.UtcNow - _lastTaskPaneActivationAttempt).TotalSeconds < 1)
            {
                return;
            }

            _taskPaneActivationAttempts++;
            _lastTaskPaneActivationAttempt = DateTime.UtcNow;
            bool? show = ActivateTaskPane();
            bool active = IsTaskPaneActive();
            AddinLogger.Log("TaskPane activation attempt reason=" + reason + " attempt=" + _taskPaneActivationAttempts + " show=" + (show.HasValue ? show.Value.ToString() : "null") + " active=" + active);

            if (active)
            {
                _taskPaneActivationPending = false;
                return;
            }

            if (_taskPaneActivationAttempts >= MaxTaskPaneActivationAttempts)
            {
                AddinLogger.Log("TaskPane activation attempts finished. active=" + active);
                _taskPaneActivationPending = false;
            }
        }

        /// <summary>
        /// Returns null when there is no view or ShowView throws; otherwise returns ShowView's
        /// result. A false result is only logged.
        /// </summary>
        private bool? ActivateTaskPane()
        {
            try
            {
                bool? show = _taskPaneView?.ShowView();
                if (show == false)
                {
                    AddinLogger.Log("TaskPane ShowView returned false.");
                }

                return show;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("TaskPane ShowView failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A failing IsActiveTab call counts as not active, so the retry loop keeps going until it
        /// reaches its cap.
        /// </summary>
        private bool IsTaskPaneActive()
        {
            try
            {
                return _taskPaneView?.IsActiveTab() == true;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("TaskPane IsActiveTab failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes a 20x20 BMP into AppData under PluginName on first use and reuses the existing
        /// file after that. Changing the drawing code below therefore does not replace an icon
        /// already on disk.
        /// </summary>
        private static string EnsureTaskPaneIcon()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                PluginName);
            Directory.CreateDirectory(dir);
            string iconPath = Path.Combine(dir, "taskpane-icon.bmp");
            if (File.Exists(iconPath))
            {
                return iconPath;
            }

            // Draws a filled blue square, inset by one pixel, on a white background with a white
            // letter on it.
            using (var bitmap = new System.Drawing.Bitmap(20, 20))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(32, 92, 160)))
            using (var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
            using (var font = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.FillRectangle(brush, 1, 1, 18, 18);
                graphics.DrawString("V", font, textBrush, 5, 3);
                bitmap.Save(iconPath, System.Drawing.Imaging.ImageFormat.Bmp);
            }

            return iconPath;
        }

        /// <summary>
        /// Can be called from any thread. Off the form's thread it posts the update with
        /// BeginInvoke and returns without waiting. Each call builds a fresh context so the form
        /// pulls a new snapshot. BeginInvoke and the attach call can throw
        /// InvalidOperationException when the form's handle is missing or being destroyed; that
        /// case is ignored, since there is nothing to refresh.
        /// </summary>
        private void RefreshTaskPaneContext()
        {
            if (_taskPaneForm == null || _taskPaneForm.IsDisposed)
            {
                return;
            }

            try
            {
                if (_taskPaneForm.InvokeRequired)
                {
                    _taskPaneForm.BeginInvoke(new Action(() =>
                    {
                        // Checked again inside the posted delegate, because the pane may be
                        // disposed between posting and running.
                        if (_taskPaneForm != null && !_taskPaneForm.IsDisposed)
                        {
                            _taskPaneForm.AttachContext(CreateHomeContext());
                        }
                    }));
                    return;
                }

                _taskPaneForm.AttachContext(CreateHomeContext());
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The form receives only delegates: GetHomeSnapshot for data and the command handlers for
        /// actions. Every context built here therefore points back at the same add-in methods.
        /// </summary>
        private PluginHomeContext CreateHomeContext()
        {
            return new PluginHomeContext(
                GetHomeSnapshot,
                EnsureAuthorized,
                Logout,
                OnSync,
                OnMigrateAssembly,
                OnRepairActiveDocumentIdentity,
                OnCreateAssemblyPackage,
                OnCheckout,
                OnCheckin,
                OnReleaseLock,
                OnShowLockStatus,
                OnOpenProductFolder,
                OnRefreshCatalog,
                OnSelectProject,
                OnOpenCatalogItem,
                OnSettings,
                OnShowLog);
        }

        /// <summary>
        /// Resets the activation and layout loops first. It then deletes the view and closes the
        /// form in separate try blocks whose errors are swallowed, so a failing COM call does not
        /// stop the form cleanup; the fields are nulled either way. The creation pending flag is
        /// left for callers to set.
        /// </summary>
        private void DisposeTaskPane()
        {
            _taskPaneActivationPending = false;
            _taskPaneActivationAttempts = 0;
            _lastTaskPaneActivationAttempt = DateTime.MinValue;
            _taskPaneLayoutPending = false;
            _taskPaneLayoutAttempts = 0;
            try
            {
                _taskPaneView?.DeleteView();
            }
            catch
            {
            }

            try
            {
                _taskPaneForm?.Close();
                _taskPaneForm?.Dispose();
            }
            catch
            {
            }

            _taskPaneView = null;
            _taskPaneForm = null;
        }

        /// <summary>
        /// Composition root for the server clients. One path policy, manifest store and index store
        /// are shared by the sync, check-in, save-flow and migration services, so all of them act
        /// on the same workspace records. One identity service is shared by the node builder, save
        /// flow and migration. Requires _service to be set.
        /// </summary>
        private void SetupEvdatraClients()
        {
            PluginSettings settings = _service.LoadSettings();
            _identityService = new SolidWorksIdentityService();
            _cadNodeBuilder = new SolidWorksCadNodeBuilder(_identityService);
            _openService = new SolidWorksOpenService();
            _apiClient = new EvdatraApiClient(settings.ApiBaseUrl, new AuthSessionStore(PluginName));
            _cadClient = new EvdatraCadClient(_apiClient);
            var pathPolicy = new WorkspacePathPolicy();
            var manifestStore = new WorkspaceManifestStore();
            var indexStore = new WorkspaceIndexStore();
            _cadFileSyncService = new CadFileSyncService(_cadClient, pathPolicy, manifestStore, indexStore);
            _cadCheckinService = new CadCheckinService(_cadClient, pathPolicy, manifestStore, indexStore);
            _saveFlowService = new SolidWorksSaveFlowService(_cadClient, pathPolicy, manifestStore, indexStore, _identityService);
            _migrationService = new SolidWorksMigrationService(_cadClient, pathPolicy, manifestStore, indexStore, _identityService);
            _packageService = new SolidWorksPackageService(_openService);
        }

        /// <summary>
        /// Makes sure the active model has a server product id, registering its root node when it
        /// lacks one, and then downloads that product's files into the workspace. Returns 1 on
        /// success. Returns 0 when not connected, with no active document, on a declined login, or
        /// on any error, which is logged and shown.
        /// </summary>
        public int OnSync()
        {
            if (_service == null || _swApp == null || _cadClient == null || _cadFileSyncService == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (model == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Нет активного документа.",
                    "evdatra",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }

            try
            {
                PluginSettings settings = _service.LoadSettings();
                // The base URL is re-read from settings before the server calls, so an edited
                // address takes effect without reconnecting; the other commands below follow the
                // same pattern.
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                // Reads the file's stored identity, making sure it has a local uid, before
                // deciding whether a server registration is needed.
                SolidWorksIdentity identity = _identityService.EnsureLocalUid(model, true);
                int? productId = identity.ProductId;
                int? variantId = identity.VariantId;
                // No positive product id yet: register the root node and write the canonical ids
                // and uid returned by the server back into the model, so later calls skip this
                // branch.
                if (!productId.HasValue || productId.Value <= 0)
                {
                    var request = _cadNodeBuilder.BuildRootSyncRequest(model, settings.ProjectCode);
                    var response = _cadClient.SyncNodeAsync(request).GetAwaiter().GetResult();
                    productId = response.ProductId;
                    variantId = response.VariantId;
                    _identityService.WriteCanonicalIdentity(model, response.ProductId, response.VariantId, response.LocalUid, true);
                    if (response.IdentityRematched)
                    {
                        AddinLogger.Log("EVDATRA identity rematched. previousProductId=" + response.PreviousProductId + " previousVariantId=" + response.PreviousVariantId);
                    }
                }

                // Blocks the calling thread until the product's files are synced. The result is
                // kept for the pane's status lines and for the open-folder command.
                _lastFileSyncResult = _cadFileSyncService.SyncProductAsync(settings, productId.Value, variantId).GetAwaiter().GetResult();
                System.Windows.Forms.MessageBox.Show(
                    "Синхронизация файлов из EVDATRA завершена." + Environment.NewLine +
                    "Скачано: " + _lastFileSyncResult.Downloaded + Environment.NewLine +
                    "Пропущено: " + _lastFileSyncResult.Skipped + Environment.NewLine +
                    "Активных lock-ов: " + _lastFileSyncResult.ActiveLocks + Environment.NewLine +
                    "Папка: " + _lastFileSyncResult.ProductRoot,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnSync failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка синхронизации: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Imports the active saved document into the workspace and onto the server. The steps run
        /// in this order: check for a saved file and an active project, ask for confirmation, log
        /// in, save silently, then run the migration on a worker thread behind a modal progress
        /// form that can cancel it. Returns 1 when the import finishes, even with per-file errors,
        /// and 0 on any early stop, cancel or exception.
        /// </summary>
        public int OnMigrateAssembly()
        {
            if (_service == null || _swApp == null || _migrationService == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (!TryGetActiveDocumentPath(model, out string localPath))
            {
                return 0;
            }

            if (!EnsureProjectSelected())
            {
                return 0;
            }

            PluginSettings settings = _service.LoadSettings();
            var confirm = System.Windows.Forms.MessageBox.Show(
                "Плагин скопирует активную сборку/модель в EVDATRA workspace и загрузит найденные файлы на сервер." +
                Environment.NewLine + Environment.NewLine +
                "Проект: " + settings.ProjectCode.Trim() + Environment.NewLine +
                Environment.NewLine +
                "Исходная папка не будет перемещена, но в исходные SolidWorks-файлы будут записаны EVDATRA custom properties." +
                Environment.NewLine + Environment.NewLine +
                "Продолжить?",
                PluginName,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning);
            if (confirm != System.Windows.Forms.DialogResult.Yes)
            {
                return 0;
            }

            try
            {
                // Settings are reloaded after the dialog so the run uses what is stored at that
                // moment.
                settings = _service.LoadSettings();
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                // Raised before the pre-import save so that save does not start the first-save
                // dialog or the after-save upload. The finally block clears it on every exit,
                // including the early return below.
                _migrationRunning = true;
                if (!TrySaveActiveModel(model, out string saveError))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Не удалось сохранить активный документ перед импортом: " + saveError,
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return 0;
                }

                using (var cts = new CancellationTokenSource())
                using (var progressForm = new MigrationProgressForm())
                {
                    // The cancel button only signals the token and marks the form as stopping; the
                    // migration ends when it observes the token.
                    progressForm.CancelRequested += (_, _) =>
                    {
                        cts.Cancel();
                        progressForm.MarkStopping();
                    };
                    // Progress<T> captures the UI synchronization context here, so each report
                    // runs on the UI thread, where the form and status bar can be touched.
                    var progress = new Progress<SolidWorksMigrationProgress>(p =>
                    {
                        progressForm.UpdateProgress(p);
                        UpdateSolidWorksProgressBar(FormatMigrationStatusProgress(p), GetProgressPercent(p?.Current ?? 0, p?.Total ?? 0));
                    });
                    // Task.Run keeps the migration off the UI thread. The continuation, scheduled
                    // on the UI context, closes the form however the task ends, and ShowDialog
                    // pumps messages until then. GetResult rethrows the task's exception, so a
                    // cancellation lands in the OperationCanceledException branch.
                    Task<SolidWorksMigrationResult> task = Task.Run(() => _migrationService.MigrateActiveDocumentAsync(_swApp, settings, model, progress, cts.Token).GetAwaiter().GetResult());
                    task.ContinueWith(_ => progressForm.CompleteAndClose(), TaskScheduler.FromCurrentSynchronizationContext());
                    progressForm.ShowDialog();
                    _lastMigrationResult = task.GetAwaiter().GetResult();
                    EndSolidWorksProgressBar("Импорт в EVDATRA завершен");
                }
                // Records the import as the last workspace result so the pane and the open-folder
                // command point at its root. Downloaded is 0 and Skipped carries the upload count.
                _lastFileSyncResult = new CadFileSyncResult
                {
                    ProductId = _lastMigrationResult.RootProductId,
                    VariantId = _lastMigrationResult.RootVariantId,
                    ProjectCode = settings.ProjectCode,
                    ProductRoot = _lastMigrationResult.ProductRoot,
                    ManifestPath = _lastMigrationResult.ManifestPath,
                    Downloaded = 0,
                    Skipped = _lastMigrationResult.Uploaded
                };
                // Only the first 50 errors are logged.
                foreach (string error in _lastMigrationResult.Errors.Take(50))
                {
                    AddinLogger.Log("Migration error: " + error);
                }

                // Any failed upload, preview, BOM or relink step, or any error text, switches the
                // header and icon to the warning form.
                bool hasProblems = _lastMigrationResult.UploadFailed > 0 ||
                                   _lastMigrationResult.PreviewFailed > 0 ||
                                   _lastMigrationResult.DirectBomFailed > 0 ||
                                   _lastMigrationResult.RelinkFailed > 0 ||
                                   _lastMigrationResult.Errors.Count > 0;
                System.Windows.Forms.MessageBox.Show(
                    (hasProblems ? "Импорт в EVDATRA завершен с ошибками." : "Импорт в EVDATRA завершен.") + Environment.NewLine +
                    "Файлов найдено: " + _lastMigrationResult.ScannedFiles + Environment.NewLine +
                    "Скопировано: " + _lastMigrationResult.Copied + Environment.NewLine +
                    "Пропущено копирование: " + _lastMigrationResult.CopySkipped + Environment.NewLine +
                    "Загружено: " + _lastMigrationResult.Uploaded + Environment.NewLine +
                    "Пропущено загрузку: " + _lastMigrationResult.UploadSkipped + Environment.NewLine +
                    "Ошибок загрузки: " + _lastMigrationResult.UploadFailed + Environment.NewLine +
                    "Preview проверено: " + _lastMigrationResult.PreviewProcessed + Environment.NewLine +
                    "Preview загружено: " + _lastMigrationResult.PreviewUploaded + Environment.NewLine +
                    "Preview пропущено: " + _lastMigrationResult.PreviewSkipped + Environment.NewLine +
                    "Ошибок preview: " + _lastMigrationResult.PreviewFailed + Environment.NewLine +
                    "BOM синхронизировано: " + _lastMigrationResult.DirectBomSynced + Environment.NewLine +
                    "BOM пропущено: " + _lastMigrationResult.DirectBomSkipped + Environment.NewLine +
                    "Ошибок BOM: " + _lastMigrationResult.DirectBomFailed + Environment.NewLine +
                    "References обновлено: " + _lastMigrationResult.RelinkedReferences + Environment.NewLine +
                    "References пропущено: " + _lastMigrationResult.RelinkSkipped + Environment.NewLine +
                    "Ошибок references: " + _lastMigrationResult.RelinkFailed + Environment.NewLine +
                    "Workspace: " + _lastMigrationResult.ProductRoot +
                    FormatMigrationErrors(_lastMigrationResult),
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    hasProblems ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Information);
                // Forced refresh so the imported assembly shows up in the catalog.
                BeginCatalogRefresh("migration-completed", force: true);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (OperationCanceledException)
            {
                // Cancel path: ends the status-bar progress with a stopped title and returns 0
                // without a catalog refresh.
                EndSolidWorksProgressBar("Импорт в EVDATRA остановлен");
                AddinLogger.Log("OnMigrateAssembly canceled path=" + localPath);
                System.Windows.Forms.MessageBox.Show(
                    "Импорт в EVDATRA остановлен.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RefreshTaskPaneContext();
                return 0;
            }
            catch (Exception ex)
            {
                EndSolidWorksProgressBar("Ошибка импорта в EVDATRA");
                AddinLogger.Log("OnMigrateAssembly failed path=" + localPath + " error=" + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка импорта в EVDATRA: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
            finally
            {
                _migrationRunning = false;
            }
        }

        /// <summary>
        /// Re-registers the active saved file with the server under the stored project and writes
        /// the canonical product and variant ids returned by the server into its custom properties.
        /// The old ids are sent only as diagnostic metadata. Returns 1 on success. Returns 0 when
        /// services are missing, no project code is stored, the user declines login or
        /// confirmation, the server returns no positive product id, or anything throws.
        /// </summary>
        public int OnRepairActiveDocumentIdentity()
        {
            AddinLogger.Log("OnRepairActiveDocumentIdentity started.");
            if (_service == null || _swApp == null || _cadClient == null || _identityService == null)
            {
                AddinLogger.Log("OnRepairActiveDocumentIdentity skipped: services are not ready.");
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (!TryGetActiveDocumentPath(model, out string localPath))
            {
                return 0;
            }

            PluginSettings settings = _service.LoadSettings();
            if (string.IsNullOrWhiteSpace(settings.ProjectCode))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Перед восстановлением identity выберите активный CAD projectCode.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }

            try
            {
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                SolidWorksIdentity oldIdentity = _identityService.Read(model);
                // An existing local uid is kept so the server can match the file; only a file
                // without one gets a new uid.
                SolidWorksIdentity identity = string.IsNullOrWhiteSpace(oldIdentity.LocalUid)
                    ? _identityService.EnsureLocalUid(model, _identityService.GetActiveConfigurationName(model), false)
                    : oldIdentity;

                string documentType = ResolveDocumentType(model);
                string configuration = _identityService.GetActiveConfigurationName(model);
                string suggestedFileName = Path.GetFileName(localPath);
                // The title is the file name without its extension. SplitCadCodeAndName takes a
                // leading code from it, so 'AB.01.002 Bracket' gives the code 'AB.01.002' and the
                // product name 'Bracket'.
                string title = Path.GetFileNameWithoutExtension(localPath);
                (string code, string productName) = SplitCadCodeAndName(title);

                System.Windows.Forms.DialogResult confirm = System.Windows.Forms.MessageBox.Show(
                    "Плагин восстановит EVDATRA identity активного файла через сервер." + Environment.NewLine +
                    Environment.NewLine +
                    "Файл: " + localPath + Environment.NewLine +
                    "Тип документа: " + documentType + Environment.NewLine +
                    "Старый productId/variantId: " + (oldIdentity.ProductId?.ToString() ?? "-") + "/" + (oldIdentity.VariantId?.ToString() ?? "-") + Environment.NewLine +
                    Environment.NewLine +
                    "Старые ID будут отправлены только как диагностика. Сервер вернет canonical productId/variantId, и плагин запишет их в custom properties файла." + Environment.NewLine +
                    Environment.NewLine +
                    "Продолжить?",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                if (confirm != System.Windows.Forms.DialogResult.Yes)
                {
                    AddinLogger.Log("OnRepairActiveDocumentIdentity canceled by user. path=" + localPath);
                    return 0;
                }

                // Code is sent as null when none was found, and the variant title falls back to
                // 'Default' when the active configuration name is blank.
                var request = new CadNodeRegisterRequest
                {
                    ProjectCode = settings.ProjectCode,
                    LocalUid = identity.LocalUid,
                    DocumentType = documentType,
                    Source = "solidworks",
                    Title = title,
                    Code = string.IsNullOrWhiteSpace(code) ? null : code,
                    ProductName = productName,
                    VariantTitle = string.IsNullOrWhiteSpace(configuration) ? "Default" : configuration,
                    Configuration = configuration,
                    SuggestedFileName = suggestedFileName,
                    Metadata = new JObject
                    {
                        ["recovery"] = true,
                        ["sourcePath"] = localPath,
                        ["documentType"] = documentType,
                        ["code"] = code,
                        ["productName"] = productName,
                        ["suggestedFileName"] = suggestedFileName,
                        ["oldProductId"] = oldIdentity.ProductId,
                        ["oldVariantId"] = oldIdentity.VariantId,
                        ["oldLocalUid"] = oldIdentity.LocalUid ?? string.Empty
                    }
                };
                AddinLogger.Log("OnRepairActiveDocumentIdentity request prepared. projectCode=" + request.ProjectCode + " documentType=" + request.DocumentType + " code=" + (request.Code ?? string.Empty) + " productName=" + (request.ProductName ?? string.Empty) + " oldProductId=" + (oldIdentity.ProductId?.ToString() ?? "-") + " oldVariantId=" + (oldIdentity.VariantId?.ToString() ?? "-") + " path=" + localPath);

                CadNodeRegisterResponse response;
                using (var cts = new CancellationTokenSource())
                using (var progressForm = new MigrationProgressForm())
                {
                    // Recovery has no measurable steps, so the form starts at 0 of 0.
                    progressForm.UpdateProgress(SolidWorksMigrationProgress.Create("Recovery", 0, 0, "Запрос canonical identity у EVDATRA"));
                    progressForm.CancelRequested += (_, _) =>
                    {
                        cts.Cancel();
                        progressForm.MarkStopping();
                    };

                    // The token goes to both Task.Run and the request, so a cancel before the task
                    // starts also cancels it. GetResult then rethrows, and the outer catch reports
                    // the error.
                    Task<CadNodeRegisterResponse> task = Task.Run(() => _cadClient.RegisterNodeAsync(request, cts.Token).GetAwaiter().GetResult(), cts.Token);
                    task.ContinueWith(_ => progressForm.CompleteAndClose(), TaskScheduler.FromCurrentSynchronizationContext());
                    progressForm.ShowDialog();
                    response = task.GetAwaiter().GetResult();
                }

                // Nothing is written to the file unless the server returned a positive product id.
                if (response == null || response.ProductId <= 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Сервер не вернул canonical productId для восстановления identity.",
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return 0;
                }

                // Keeps the save handlers idle while the identity properties are written to the
                // model.
                _saveFlowRunning = true;
                try
                {
                    _identityService.WriteCanonicalIdentity(model, response.ProductId, response.VariantId, identity.LocalUid, configuration, true);
                }
                finally
                {
                    _saveFlowRunning = false;
                }

                AddinLogger.Log("OnRepairActiveDocumentIdentity completed. productId=" + response.ProductId + " variantId=" + (response.VariantId?.ToString() ?? "-") + " kind=" + (response.Kind ?? string.Empty) + " path=" + localPath);
                // Clears any workspace warning and leaves a status line showing the new ids.
                _workspaceWarningStatus = string.Empty;
                _cachedServerInfo = "Identity восстановлена: productId=" + response.ProductId + ", variantId=" + (response.VariantId?.ToString() ?? "-");
                RefreshTaskPaneContext();

                System.Windows.Forms.MessageBox.Show(
                    "EVDATRA identity файла восстановлена." + Environment.NewLine +
                    "productId: " + response.ProductId + Environment.NewLine +
                    "variantId: " + (response.VariantId?.ToString() ?? "-") + Environment.NewLine +
                    "kind: " + (response.Kind ?? string.Empty),
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnRepairActiveDocumentIdentity failed path=" + localPath + " error=" + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка восстановления EVDATRA identity: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Builds a local package of the active document through the package service. It needs no
        /// login and no check for a saved path. Returns 0 on cancel, on any exception, and also
        /// when the package was built but reported errors; returns 1 only on a clean result.
        /// </summary>
        public int OnCreateAssemblyPackage()
        {
            if (_service == null || _swApp == null || _packageService == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (model == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Нет активного документа.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }

            try
            {
                PluginSettings settings = _service.LoadSettings();
                SolidWorksPackageOptions options;
                // The dialog starts from the default output root for these settings and this
                // model, and is owned by the pane form when one exists.
                if (!PackageOptionsDialog.TryEdit(
                        _packageService.GetDefaultOutputRoot(settings, model),
                        _taskPaneForm,
                        out options))
                {
                    return 0;
                }

                SolidWorksPackageResult result = _packageService.CreatePackage(_swApp, settings, model, options);

                if (options.OpenFolderAfterCreate)
                {
                    _openService.OpenFolder(result.OutputRoot);
                }

                bool hasErrors = result.Errors.Count > 0;
                System.Windows.Forms.MessageBox.Show(
                    "Пакет сборки сформирован." + Environment.NewLine +
                    "Источник: " + result.SourceDescription + Environment.NewLine +
                    "Файлов найдено SolidWorks: " + result.DocumentCount + Environment.NewLine +
                    "Папка: " + result.OutputRoot + FormatPackageErrors(result),
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    hasErrors ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Information);
                return hasErrors ? 0 : 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnCreateAssemblyPackage failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка формирования пакета: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Locks the active saved document on the server for editing. After login it makes sure the
        /// file has a server product id, registering it when needed, then checks it out with a role
        /// taken from the file extension and records the lock for the pane. Returns 1 on success
        /// and 0 otherwise.
        /// </summary>
        public int OnCheckout()
        {
            if (_service == null || _swApp == null || _cadCheckinService == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (!TryGetActiveDocumentPath(model, out string localPath))
            {
                return 0;
            }

            try
            {
                PluginSettings settings = _service.LoadSettings();
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                SolidWorksIdentity identity = EnsureEvdatraIdentity(model, settings);
                // The identity helper returns either the file's own id or the one the server just
                // issued. ResolveCadRole maps the extension, so a .sldasm or .sldprt file is sent
                // as 'model'.
                var result = _cadCheckinService.CheckoutAsync(settings, identity.ProductId.Value, identity.VariantId, localPath, ResolveCadRole(localPath)).GetAwaiter().GetResult();
                _lastLockStatus = "Local lock: id=" + result.LockId + ", scope=" + result.Scope + ", baseRev=" + (result.BaseRevision.HasValue ? result.BaseRevision.Value.ToString() : "-");
                System.Windows.Forms.MessageBox.Show(
                    "Документ взят в работу." + Environment.NewLine +
                    "Lock ID: " + result.LockId + Environment.NewLine +
                    "Base revision: " + (result.BaseRevision.HasValue ? result.BaseRevision.Value.ToString() : "-"),
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnCheckout failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось взять документ в работу: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Saves the active document before anything else, then logs in, makes sure the file has a
        /// server identity, and checks it in. The lock status line records whether the server
        /// released the lock. Returns 1 on success, and 0 on a failed save, a declined login or an
        /// error.
        /// </summary>
        public int OnCheckin()
        {
            if (_service == null || _swApp == null || _cadCheckinService == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (!TryGetActiveDocumentPath(model, out string localPath))
            {
                return 0;
            }

            try
            {
                // The check-in uploads the file itself, so the save below must not start the
                // after-save upload. The finally block clears the flag.
                _saveFlowRunning = true;
                if (!TrySaveActiveModel(model, out string saveError))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Не удалось сохранить документ перед сдачей: " + saveError,
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return 0;
                }

                PluginSettings settings = _service.LoadSettings();
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                SolidWorksIdentity identity = EnsureEvdatraIdentity(model, settings);
                var result = _cadCheckinService.CheckinAsync(settings, identity.ProductId.Value, identity.VariantId, localPath, ResolveCadRole(localPath)).GetAwaiter().GetResult();
                _lastLockStatus = result.Released ? "Local lock: released after check-in" : "Local lock: remains active";

                System.Windows.Forms.MessageBox.Show(
                    "Сдача изменений завершена." + Environment.NewLine +
                    "Uploaded: " + result.Uploaded + Environment.NewLine +
                    "Revision: " + (result.Revision > 0 ? result.Revision.ToString() : "-") + Environment.NewLine +
                    "Released: " + result.Released + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(result.Message) ? string.Empty : "Message: " + result.Message),
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnCheckin failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось сдать изменения: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
            finally
            {
                _saveFlowRunning = false;
            }
        }

        /// <summary>
        /// Releases the server lock for the active document's product and variant. Unlike
        /// check-out, it needs only an active document, not a saved path. A model without a product
        /// id is still registered on the server first by the identity helper.
        /// </summary>
        public int OnReleaseLock()
        {
            if (_service == null || _swApp == null || _cadCheckinService == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (model == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Нет активного документа.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }

            try
            {
                PluginSettings settings = _service.LoadSettings();
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                SolidWorksIdentity identity = EnsureEvdatraIdentity(model, settings);
                var result = _cadCheckinService.ReleaseAsync(settings, identity.ProductId.Value, identity.VariantId).GetAwaiter().GetResult();
                _lastLockStatus = "Local lock released: id=" + result.LockId;
                System.Windows.Forms.MessageBox.Show(
                    "Lock освобожден: " + result.LockId,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnReleaseLock failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось освободить lock: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Lists the server's locks for the active document's product and variant and shows the
        /// ones still active in one status line.
        /// </summary>
        public int OnShowLockStatus()
        {
            if (_service == null || _swApp == null || _cadClient == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp.ActiveDoc as ModelDoc2;
            if (model == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Нет активного документа.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }

            try
            {
                PluginSettings settings = _service.LoadSettings();
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                SolidWorksIdentity identity = EnsureEvdatraIdentity(model, settings);
                var locks = _cadClient.ListLocksAsync(identity.ProductId, identity.VariantId, null).GetAwaiter().GetResult();
                // A lock counts as active when its status is 'active' in any letter case, or when
                // it has no release time. A lock marked 'released' but lacking ReleasedAt is
                // therefore still listed.
                var items = (locks?.Items ?? new List<CadLockInfo>())
                    .Where(l => string.Equals(l.Status, "active", StringComparison.OrdinalIgnoreCase) || !l.ReleasedAt.HasValue)
                    .ToArray();
                // Each lock is formatted by FormatLockInfo, and the results are joined with '; '.
                _lastLockStatus = items.Length == 0 ? "Server locks: нет активных lock-ов" : "Server locks: " + string.Join("; ", items.Select(FormatLockInfo));
                System.Windows.Forms.MessageBox.Show(
                    _lastLockStatus,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnShowLockStatus failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось получить статус lock: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Opens the log window; a failure is logged and returns 0.
        /// </summary>
        public int OnShowLog()
        {
            try
            {
                LogWindow.ShowWindow();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnShowLog failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Creates the change monitor once, on the first call with a connected host, then starts or
        /// stops it to match EnableModelChangeTracking. Called at connect and after a settings
        /// change; requires _service.
        /// </summary>
        private void ApplySettings()
        {
            PluginSettings settings = _service.LoadSettings();
            if (_changeMonitor == null && _swApp != null)
            {
                _changeMonitor = new ModelChangeMonitor(_swApp, message => AddinLogger.Log("ModelEvent: " + message));
            }

            if (_changeMonitor != null)
            {
                if (settings.EnableModelChangeTracking)
                {
                    _changeMonitor.Start();
                }
                else
                {
                    _changeMonitor.Stop();
                }
            }
        }

        /// <summary>
        /// Opens the folder of the last sync or import, or the configured workspace root when there
        /// was none. Returns 0 if neither is set or the folder fails to open.
        /// </summary>
        public int OnOpenProductFolder()
        {
            try
            {
                string outputRoot = _lastFileSyncResult?.ProductRoot;
                if (string.IsNullOrWhiteSpace(outputRoot))
                {
                    outputRoot = _service?.LoadSettings()?.WorkspaceRoot;
                }

                if (string.IsNullOrWhiteSpace(outputRoot))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Папка workspace не задана.",
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return 0;
                }

                _openService.OpenFolder(outputRoot);
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnOpenProductFolder failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось открыть папку: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Logs in when needed, then forces a catalog refresh. A fresh login already starts a
        /// refresh, so this request is queued as pending and replayed when that refresh finishes.
        /// </summary>
        public int OnRefreshCatalog()
        {
            try
            {
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                BeginCatalogRefresh("manual", force: true);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnRefreshCatalog failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось загрузить каталог сборок: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Project selection from the pane; errors are shown and return 0.
        /// </summary>
        public int OnSelectProject()
        {
            try
            {
                return SelectProjectInteractive(false) ? 1 : 0;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnSelectProject failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось выбрать проект: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Returns true without a dialog only when the active project item matches the stored
        /// ProjectCode, ignoring case. Otherwise it asks the user, which also requires login.
        /// </summary>
        private bool EnsureProjectSelected()
        {
            PluginSettings settings = _service?.LoadSettings();
            lock (_catalogLock)
            {
                if (_activeProjectItem != null &&
                    !string.IsNullOrWhiteSpace(_activeProjectItem.ProjectCode) &&
                    string.Equals(_activeProjectItem.ProjectCode, settings?.ProjectCode, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return SelectProjectInteractive(false);
        }

        /// <summary>
        /// Shows the project picker and applies the choice. If no projects are cached, it first
        /// loads the catalog synchronously on the calling thread, and exceptions from that load
        /// reach the caller. With startupPrompt set, an empty project list returns false without a
        /// message. Returns false on a declined login, no projects, a dialog already open, or a
        /// cancelled dialog.
        /// </summary>
        private bool SelectProjectInteractive(bool startupPrompt)
        {
            if (!EnsureAuthorized())
            {
                return false;
            }

            PluginSettings settings = _service.LoadSettings();
            PluginCatalogItem[] projectItems;
            lock (_catalogLock)
            {
                projectItems = _projectItems.ToArray();
            }

            if (projectItems.Length == 0)
            {
                RefreshCatalogCore();
                lock (_catalogLock)
                {
                    projectItems = _projectItems.ToArray();
                }
            }

            if (projectItems.Length == 0)
            {
                if (!startupPrompt)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "На сервере нет доступных CAD-проектов.",
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                return false;
            }

            // Guard against opening a second dialog while one is already open.
            if (_projectSelectionDialogOpen)
            {
                return false;
            }

            try
            {
                _projectSelectionDialogOpen = true;
                // Brings the pane forward before the modal dialog, which is owned by the pane form
                // when that form is alive.
                _taskPaneView?.ShowView();
                using (var form = new ProjectSelectionForm(projectItems, settings.ProjectCode))
                {
                    PluginHomeForm owner = _taskPaneForm == null || _taskPaneForm.IsDisposed ? null : _taskPaneForm;
                    if (form.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK ||
                        form.SelectedProject == null)
                    {
                        return false;
                    }

                    ApplySelectedProject(settings, form.SelectedProject);
                    return true;
                }
            }
            finally
            {
                _projectSelectionDialogOpen = false;
            }
        }

        /// <summary>
        /// Persists the chosen project, marks it as chosen for this session and makes it active.
        /// The assembly list is emptied at once so the previous project's assemblies stop showing,
        /// and a forced refresh loads the new ones. Does nothing when the settings, the project or
        /// its code is missing.
        /// </summary>
        private void ApplySelectedProject(PluginSettings settings, PluginCatalogItem selectedProject)
        {
            if (settings == null || selectedProject == null || string.IsNullOrWhiteSpace(selectedProject.ProjectCode))
            {
                return;
            }

            settings.ProjectCode = selectedProject.ProjectCode;
            _service.SaveSettings(settings);
            _projectSelectedThisSession = true;

            lock (_catalogLock)
            {
                _activeProjectItem = selectedProject;
                _catalogItems = new List<PluginCatalogItem>();
            }

            ActivateCatalogProjectContext(selectedProject);
            BeginCatalogRefresh("project-selected", force: true);
            RefreshTaskPaneContext();
        }

        /// <summary>
        /// Opens a catalog assembly. It switches to the item's project when that differs from the
        /// stored one, and opens a local copy directly when the workspace manifest lists one. If
        /// the server has no files for the item it only reports that; otherwise it starts a
        /// background download that opens the assembly when done. Returns 1 when opened or started,
        /// and 0 for an invalid item, a missing project code or an error.
        /// </summary>
        public int OnOpenCatalogItem(PluginCatalogItem item)
        {
            if (item == null || item.ProductId <= 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Выберите сборку в каталоге.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }

            try
            {
                if (!EnsureAuthorized())
                {
                    return 0;
                }

                PluginSettings settings = _service.LoadSettings();
                // A JSON clone lets the item's project code drive this sync without changing the
                // loaded settings object. The stored settings change only below, when the two
                // codes differ.
                PluginSettings syncSettings = CloneSettings(settings);
                syncSettings.ProjectCode = string.IsNullOrWhiteSpace(item.ProjectCode) ? settings.ProjectCode : item.ProjectCode;
                if (string.IsNullOrWhiteSpace(syncSettings.ProjectCode))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "У выбранной сборки нет projectCode. Обновите каталог проектов.",
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return 0;
                }

                if (!string.Equals(settings.ProjectCode, syncSettings.ProjectCode, StringComparison.OrdinalIgnoreCase))
                {
                    settings.ProjectCode = syncSettings.ProjectCode;
                    _service.SaveSettings(settings);
                }

                ActivateCatalogProjectContext(item);

                // A local copy recorded in the manifest is opened without any server call.
                string localPath = FindLocalRootAssembly(syncSettings, item);
                if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                {
                    return OpenCatalogAssemblyOnUi(item, localPath);
                }

                // No files on the server: the project is activated but nothing is downloaded.
                if (item.Files <= 0)
                {
                    _catalogOpenStatus = "Выбран проект " + syncSettings.ProjectCode + ": CAD-файлы еще не загружены";
                    _cachedServerInfo = _catalogOpenStatus;
                    System.Windows.Forms.MessageBox.Show(
                        "На сервере есть запись сборки, но CAD-файлов для нее пока нет." + Environment.NewLine +
                        "Проект выбран активным. Теперь откройте локальную подсборку и нажмите \"Импорт\".",
                        PluginName,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    RefreshTaskPaneContext();
                    return 1;
                }

                BeginOpenCatalogItem(item, syncSettings);
                RefreshTaskPaneContext();
                return 1;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnOpenCatalogItem failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось открыть сборку: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                RefreshTaskPaneContext();
                return 0;
            }
        }

        /// <summary>
        /// Makes the item's project the working context for the pane. It clears the workspace
        /// warning, marks a project as chosen for this session, and sets the context label and
        /// status. It does not change _activeProjectItem or the settings.
        /// </summary>
        private void ActivateCatalogProjectContext(PluginCatalogItem item)
        {
            if (item == null)
            {
                return;
            }

            _workspaceWarningStatus = string.Empty;
            _projectSelectedThisSession = true;
            _activeWorkspaceContext = BuildCatalogProjectContextLabel(item);
            _cachedServerInfo = "Активный проект: " + item.ProjectCode;
            AddinLogger.Log(
                "Catalog project activated. projectCode=" + item.ProjectCode +
                " productId=" + item.ProductId +
                " variantId=" + (item.VariantId?.ToString() ?? "-") +
                " title=" + item.DisplayTitle);
        }

        /// <summary>
        /// Runs one catalog download at a time; a second request while one is running only updates
        /// the status text. The worker syncs the product's files, picks the assembly to open and
        /// opens it on the pane's thread, where errors are shown too. The running flag is cleared
        /// in finally.
        /// </summary>
        private void BeginOpenCatalogItem(PluginCatalogItem item, PluginSettings syncSettings)
        {
            lock (_catalogLock)
            {
                if (_catalogOpenRunning)
                {
                    _catalogOpenStatus = "Уже открывается сборка из каталога...";
                    return;
                }

                _catalogOpenRunning = true;
                _catalogOpenStatus = "Подготовка скачивания: " + item.DisplayTitle;
                _cachedServerInfo = _catalogOpenStatus;
            }

            UpdateSolidWorksProgressBar(_catalogOpenStatus, 0);
            RefreshTaskPaneContext();
            Task.Run(() =>
            {
                try
                {
                    // Created on a thread-pool thread with no synchronization context, so reports
                    // arrive on pool threads. That is why the status fields are written under the
                    // lock and why the progress bar and pane refresh marshal themselves to the UI
                    // thread.
                    var progress = new Progress<CadFileSyncProgress>(p =>
                    {
                        string status = FormatCatalogDownloadProgress(item, p);
                        lock (_catalogLock)
                        {
                            _catalogOpenStatus = status;
                            _cachedServerInfo = _catalogOpenStatus;
                        }
                        UpdateSolidWorksProgressBar(status, p?.Percent ?? 0);
                        RefreshTaskPaneContext();
                    });
                    CadFileSyncResult syncResult = _cadFileSyncService.SyncProductAsync(syncSettings, item.ProductId, item.VariantId, progress).GetAwaiter().GetResult();
                    _lastFileSyncResult = syncResult;
                    EndSolidWorksProgressBar("Скачивание завершено");
                    // Prefers the assembly path chosen by the sync and falls back to a manifest
                    // lookup.
                    string assemblyPath = !string.IsNullOrWhiteSpace(syncResult.BestAssemblyPath)
                        ? syncResult.BestAssemblyPath
                        : FindLocalRootAssembly(syncSettings, item);
                    if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
                    {
                        ShowOnTaskPaneThread(
                            "Сборка синхронизирована, но файл .SLDASM не найден.",
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        lock (_catalogLock)
                        {
                            _catalogOpenStatus = "Файл сборки не найден: " + item.DisplayTitle;
                            _cachedServerInfo = _catalogOpenStatus;
                        }
                        return;
                    }

                    // Opening must happen on the pane's thread. InvokeOnTaskPaneThread posts the
                    // call there, or runs it here when there is no live pane.
                    InvokeOnTaskPaneThread(() => OpenCatalogAssemblyOnUi(item, assemblyPath));
                }
                catch (Exception ex)
                {
                    EndSolidWorksProgressBar("Ошибка скачивания из EVDATRA");
                    AddinLogger.Log("BeginOpenCatalogItem failed: " + ex);
                    lock (_catalogLock)
                    {
                        _catalogOpenStatus = "Ошибка открытия сборки: " + ex.Message;
                        _cachedServerInfo = _catalogOpenStatus;
                    }
                    ShowOnTaskPaneThread(
                        "Не удалось открыть сборку: " + ex.Message,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
                finally
                {
                    // Cleared whatever happened, so later catalog opens are not blocked.
                    lock (_catalogLock)
                    {
                        _catalogOpenRunning = false;
                    }
                    RefreshTaskPaneContext();
                }
            });
        }

        /// <summary>
        /// Builds the download status line. Without totals it shows the phase, or a preparing text,
        /// followed by the title. Otherwise it joins the phase, the percent, files done out of the
        /// total, bytes done out of the total when known, and the current file name. Example: no
        /// phase, Percent 40, 2 of 5 files, 1536 of 10485760 bytes and file 'a.sldprt' give the
        /// default label followed by 40% · 2/5 · 1.5 / 10.0 in FormatBytes units · a.sldprt.
        /// </summary>
        private static string FormatCatalogDownloadProgress(PluginCatalogItem item, CadFileSyncProgress progress)
        {
            if (progress == null)
            {
                return "Скачивание сборки: " + (item?.DisplayTitle ?? string.Empty);
            }

            int total = Math.Max(0, progress.TotalFiles);
            if (total == 0 && progress.TotalBytes <= 0)
            {
                if (!string.IsNullOrWhiteSpace(progress.Phase))
                {
                    return progress.Phase + ": " + (item?.DisplayTitle ?? string.Empty);
                }

                return "Подготовка скачивания: " + (item?.DisplayTitle ?? string.Empty);
            }

            string files = total > 0 ? progress.DownloadedFiles + "/" + total : "0/0";
            string bytes = progress.TotalBytes > 0
                ? FormatBytes(progress.DownloadedBytes) + " / " + FormatBytes(progress.TotalBytes)
                : string.Empty;
            string file = string.IsNullOrWhiteSpace(progress.CurrentFileName)
                ? string.Empty
                : " · " + progress.CurrentFileName;
            return FirstNonEmpty(progress.Phase, "Скачивание") + " " + progress.Percent + "% · " + files +
                   (string.IsNullOrWhiteSpace(bytes) ? string.Empty : " · " + bytes) + file;
        }

        /// <summary>
        /// Status-bar line for import progress: the percent computed from Current and Total, then
        /// the phase, then the message when there is one.
        /// </summary>
        private static string FormatMigrationStatusProgress(SolidWorksMigrationProgress progress)
        {
            if (progress == null)
            {
                return "Импорт в EVDATRA";
            }

            int percent = GetProgressPercent(progress.Current, progress.Total);
            string message = string.IsNullOrWhiteSpace(progress.Message) ? string.Empty : " · " + progress.Message;
            return "EVDATRA импорт " + percent + "% · " + (progress.Phase ?? string.Empty) + message;
        }

        /// <summary>
        /// Integer percent clamped to 0–100, or 0 when Total is not positive. The product uses long
        /// so large counts do not overflow: 30,000,000 of 40,000,000 gives 3,000,000,000 before the
        /// division, which is beyond int range, and yields 75. 3 of 8 truncates to 37.
        /// </summary>
        private static int GetProgressPercent(int current, int total)
        {
            if (total <= 0)
            {
                return 0;
            }

            return (int)Math.Max(0, Math.Min(100, (long)current * 100 / total));
        }

        /// <summary>
        /// Marshals to the pane form's thread when called from elsewhere. It starts a 0–100
        /// status-bar progress bar on first use, then updates its title and clamped value. With no
        /// live pane form it runs on the calling thread. Failures are only logged.
        /// </summary>
        private void UpdateSolidWorksProgressBar(string title, int percent)
        {
            PluginHomeForm ownerForm = _taskPaneForm;
            if (ownerForm != null && !ownerForm.IsDisposed && ownerForm.InvokeRequired)
            {
                ownerForm.BeginInvoke(new Action(() => UpdateSolidWorksProgressBar(title, percent)));
                return;
            }

            try
            {
                if (_swApp == null)
                {
                    return;
                }

                // Makes the status bar visible so the progress bar can be seen.
                _swApp.DisplayStatusBar(true);
                // A new bar is requested whenever none is active, which is the case after each
                // EndSolidWorksProgressBar call.
                if (_solidWorksProgressBar == null || !_solidWorksProgressActive)
                {
                    UserProgressBar progressBar;
                    _swApp.GetUserProgressBar(out progressBar);
                    _solidWorksProgressBar = progressBar;
                    _solidWorksProgressBar?.Start(0, 100, title ?? string.Empty);
                    _solidWorksProgressActive = _solidWorksProgressBar != null;
                }

                if (_solidWorksProgressBar == null)
                {
                    return;
                }

                _solidWorksProgressBar.UpdateTitle(title ?? string.Empty);
                _solidWorksProgressBar.UpdateProgress(Math.Max(0, Math.Min(100, percent)));
            }
            catch (Exception ex)
            {
                AddinLogger.Log("SolidWorks status progress update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// With a title, shows it at 100% before ending the bar. The fields are cleared in finally,
        /// so the next update starts a new bar even if End failed.
        /// </summary>
        private void EndSolidWorksProgressBar(string title = null)
        {
            PluginHomeForm ownerForm = _taskPaneForm;
            if (ownerForm != null && !ownerForm.IsDisposed && ownerForm.InvokeRequired)
            {
                ownerForm.BeginInvoke(new Action(() => EndSolidWorksProgressBar(title)));
                return;
            }

            try
            {
                if (_solidWorksProgressBar != null)
                {
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        _solidWorksProgressBar.UpdateTitle(title);
                        _solidWorksProgressBar.UpdateProgress(100);
                    }

                    _solidWorksProgressBar.End();
                }
            }
            catch (Exception ex)
            {
                AddinLogger.Log("SolidWorks status progress end failed: " + ex.Message);
            }
            finally
            {
                _solidWorksProgressBar = null;
                _solidWorksProgressActive = false;
            }
        }

        /// <summary>
        /// Binary units with one decimal place. 1023 stays in bytes, 1536 becomes 1.5 in the
        /// kilobyte unit, and 5,368,709,120 becomes 5.0 in the gigabyte unit.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " Б";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.0") + " КБ";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " МБ";
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0") + " ГБ";
        }

        /// <summary>
        /// Must run on the thread that talks to SolidWorks. A null document leaves the item
        /// unchanged and returns 0. On success the item is marked local, the catalog open status is
        /// cleared so the snapshot stops showing it, and the working-context label is set to this
        /// assembly.
        /// </summary>
        private int OpenCatalogAssemblyOnUi(PluginCatalogItem item, string assemblyPath)
        {
            ModelDoc2 document = _openService.OpenDocument(_swApp, assemblyPath);
            if (document == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "SolidWorks не открыл сборку: " + assemblyPath,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                RefreshTaskPaneContext();
                return 0;
            }

            item.IsLocal = true;
            _workspaceWarningStatus = string.Empty;
            _activeWorkspaceContext = BuildWorkspaceContextLabel(item, assemblyPath);
            _catalogOpenStatus = string.Empty;
            _cachedServerInfo = "Открыта сборка: " + item.DisplayTitle;
            RefreshTaskPaneContext();
            return 1;
        }

        /// <summary>
        /// Posts the action without waiting when the pane form lives on another thread. Runs it
        /// inline when already on that thread or when there is no live pane form.
        /// </summary>
        private void InvokeOnTaskPaneThread(Action action)
        {
            if (action == null)
            {
                return;
            }

            PluginHomeForm ownerForm = _taskPaneForm;
            if (ownerForm != null && !ownerForm.IsDisposed && ownerForm.InvokeRequired)
            {
                ownerForm.BeginInvoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Shows the message through InvokeOnTaskPaneThread, so background workers can report
        /// errors.
        /// </summary>
        private void ShowOnTaskPaneThread(string text, System.Windows.Forms.MessageBoxIcon icon)
        {
            InvokeOnTaskPaneThread(() =>
            {
                System.Windows.Forms.MessageBox.Show(
                    text,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    icon);
            });
        }

        /// <summary>
        /// Runs at most one update check at a time. It returns early when not connected, when
        /// automatic checks are off, or when no manifest URL resolves. The worker reads the
        /// manifest, compares versions, then reuses an already prepared package or downloads a new
        /// one, and marks the update ready for DisconnectFromSW. A missing manifest or no newer
        /// version just clears the status.
        /// </summary>
        private void BeginUpdateCheck(string reason)
        {
            if (_service == null)
            {
                return;
            }

            PluginSettings settings = _service.LoadSettings();
            if (!settings.AutoCheckUpdates)
            {
                return;
            }

            string manifestUrl = ResolveUpdateManifestUrl(settings);
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                return;
            }

            if (_updateCheckRunning)
            {
                return;
            }

            _updateCheckRunning = true;
            _updateStatus = "Проверка обновления плагина...";
            RefreshTaskPaneContext();

            Task.Run(() =>
            {
                try
                {
                    // A new HttpClient for each check, disposed when the check ends.
                    using (var httpClient = new System.Net.Http.HttpClient())
                    {
                        var service = new PluginUpdateService(httpClient);
                        PluginUpdateManifest manifest = service.TryReadManifestAsync(manifestUrl).GetAwaiter().GetResult();
                        if (manifest == null)
                        {
                            _updateStatus = string.Empty;
                            AddinLogger.Log("Plugin update manifest is not published. url=" + manifestUrl);
                            return;
                        }

                        string currentVersion = GetCurrentPluginVersion();
                        if (!service.IsNewerThanCurrent(currentVersion, manifest))
                        {
                            _updateStatus = string.Empty;
                            AddinLogger.Log("Plugin update not required. current=" + currentVersion + " remote=" + manifest.Version + " assembly=" + typeof(SolidWorksUnifiedAddin).Assembly.Location + " reason=" + reason);
                            return;
                        }

                        PendingPluginUpdate existingPending;
                        // A matching package prepared earlier is reused instead of being
                        // downloaded again.
                        if (TryUseExistingPendingUpdate(manifest, out existingPending))
                        {
                            _pendingUpdatePath = PluginUpdateService.DefaultPendingUpdatePath();
                            _updateReadyToInstall = true;
                            _updateStatus = "Обновление " + existingPending.Version + " уже скачано. Установится после закрытия SolidWorks.";
                            AddinLogger.Log("Plugin update already pending. current=" + currentVersion + " remote=" + manifest.Version + " package=" + existingPending.PackagePath);
                            return;
                        }

                        PendingPluginUpdate pending = service.DownloadAndPrepareAsync(
                            manifest,
                            PluginUpdateService.DefaultUpdatesRoot()).GetAwaiter().GetResult();
                        _pendingUpdatePath = PluginUpdateService.DefaultPendingUpdatePath();
                        _updateReadyToInstall = true;
                        _updateStatus = "Скачано обновление " + pending.Version + ". Установится после закрытия SolidWorks.";
                        AddinLogger.Log("Plugin update downloaded. version=" + pending.Version + " package=" + pending.PackagePath);
                    }
                }
                catch (Exception ex)
                {
                    _updateStatus = "Ошибка обновления плагина: " + ex.Message;
                    AddinLogger.Log("Plugin update check failed. reason=" + reason + " error=" + ex);
                }
                finally
                {
                    _updateCheckRunning = false;
                    RefreshTaskPaneContext();
                }
            });
        }

        /// <summary>
        /// Reuses the pending-update record on disk only when its version equals the manifest's,
        /// ignoring case, and its package file still exists. When the manifest carries a SHA-256,
        /// the package's hash must also match it after trimming. Unreadable or unparsable records
        /// give false, which leads to a fresh download.
        /// </summary>
        private static bool TryUseExistingPendingUpdate(PluginUpdateManifest manifest, out PendingPluginUpdate pending)
        {
            pending = null;
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return false;
            }

            string updatePath = PluginUpdateService.DefaultPendingUpdatePath();
            if (!File.Exists(updatePath))
            {
                return false;
            }

            try
            {
                PendingPluginUpdate existing = Newtonsoft.Json.JsonConvert.DeserializeObject<PendingPluginUpdate>(File.ReadAllText(updatePath));
                if (existing == null ||
                    !string.Equals(existing.Version, manifest.Version, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(existing.PackagePath) ||
                    !File.Exists(existing.PackagePath))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(manifest.Sha256) &&
                    !string.Equals(PluginUpdateService.ComputeSha256(existing.PackagePath), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                pending = existing;
                return true;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("Unable to use existing pending plugin update: " + ex.Message);
                return false;
            }
        }

        private static string GetCurrentPluginVersion()
        {
            var assembly = typeof(SolidWorksUnifiedAddin).Assembly;
            string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                return informational;
            }

            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// A blank setting, PluginSettings.LegacyApiUpdateManifestPath, or that path resolved under
        /// the API base all map to the default manifest URL. An absolute URL is used as is. Any
        /// other relative path is resolved under ApiBaseUrl; an unusable base gives an empty
        /// string, which makes BeginUpdateCheck skip the check.
        /// </summary>
        private static string ResolveUpdateManifestUrl(PluginSettings settings)
        {
            string configured = (settings?.UpdateManifestUrl ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(configured) ||
                string.Equals(
                    configured,
                    PluginSettings.LegacyApiUpdateManifestPath,
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    configured.TrimEnd('/'),
                    CombineUrl(settings?.ApiBaseUrl, PluginSettings.LegacyApiUpdateManifestPath)
                        .TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return PluginSettings.DefaultUpdateManifestUrl;
            }

            if (!string.IsNullOrWhiteSpace(configured))
            {
                Uri absolute;
                if (Uri.TryCreate(configured, UriKind.Absolute, out absolute))
                {
                    return configured;
                }

                return CombineUrl(settings?.ApiBaseUrl, configured);
            }

            return PluginSettings.DefaultUpdateManifestUrl;
        }

        /// <summary>
        /// Resolves relativeUrl under baseUrl. A trailing slash is forced onto the base and a
        /// leading slash is removed from the relative part, so the path is appended instead of
        /// replacing the base's last segment. A base ending in '/api' with '/updates/m.json'
        /// resolves to '.../api/updates/m.json'. Returns empty when either input is blank or the
        /// base is not absolute.
        /// </summary>
        private static string CombineUrl(string baseUrl, string relativeUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(relativeUrl))
            {
                return string.Empty;
            }

            Uri baseUri;
            if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out baseUri))
            {
                return string.Empty;
            }

            return new Uri(baseUri, relativeUrl.TrimStart('/')).ToString();
        }

        /// <summary>
        /// Runs at disconnect. It starts the updater with --pending and the quoted record path only
        /// when an update is ready, the updater executable is found and the record file exists.
        /// Each miss and a failed start are only logged.
        /// </summary>
        private void StartPendingUpdaterIfReady()
        {
            if (!_updateReadyToInstall)
            {
                return;
            }

            string updaterPath = FindUpdaterExecutable();
            if (string.IsNullOrWhiteSpace(updaterPath))
            {
                AddinLogger.Log("Pending plugin update exists, but updater executable was not found.");
                return;
            }

            string pendingPath = string.IsNullOrWhiteSpace(_pendingUpdatePath)
                ? PluginUpdateService.DefaultPendingUpdatePath()
                : _pendingUpdatePath;
            if (!File.Exists(pendingPath))
            {
                AddinLogger.Log("Pending plugin update file was not found: " + pendingPath);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = "--pending \"" + pendingPath + "\"",
                    UseShellExecute = true
                });
                AddinLogger.Log("Plugin updater started: " + updaterPath);
            }
            catch (Exception ex)
            {
                AddinLogger.Log("Unable to start plugin updater: " + ex);
            }
        }

        /// <summary>
        /// Returns the first updater that exists, checking the AppDomain base directory and then
        /// this assembly's folder; empty when neither has one.
        /// </summary>
        private static string FindUpdaterExecutable()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "evdatra.CadPlugin.Updater.exe"),
                Path.Combine(Path.GetDirectoryName(typeof(SolidWorksUnifiedAddin).Assembly.Location) ?? baseDir, "evdatra.CadPlugin.Updater.exe")
            };

            return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
        }

        /// <summary>
        /// The first tick comes after one interval and then every interval, on a pool thread. Ticks
        /// are non-forced, so they respect the throttle.
        /// </summary>
        private void StartCatalogRefreshTimer()
        {
            if (_catalogRefreshTimer != null)
            {
                return;
            }

            _catalogRefreshTimer = new Timer(_ => BeginCatalogRefresh("timer", force: false), null, CatalogRefreshInterval, CatalogRefreshInterval);
        }

        private void StopCatalogRefreshTimer()
        {
            try
            {
                _catalogRefreshTimer?.Dispose();
            }
            catch
            {
            }

            _catalogRefreshTimer = null;
        }

        /// <summary>
        /// Starts a catalog refresh on a worker unless one is already running, and needs an
        /// authorized API client. A forced call bypasses the interval throttle and, if a refresh is
        /// running, is queued as pending; a non-forced call during a run is dropped. On 401 the
        /// session is cleared, and on 401 or 403 the catalog is emptied and the access message
        /// stored. The finally block records the time and replays any queued request.
        /// </summary>
        private void BeginCatalogRefresh(string reason, bool force)
        {
            if (_apiClient?.IsAuthorized != true || _cadClient == null || _service == null)
            {
                return;
            }

            lock (_catalogLock)
            {
                if (_catalogRefreshRunning)
                {
                    if (force)
                    {
                        _catalogRefreshPending = true;
                        _catalogRefreshPendingReason = reason;
                    }
                    return;
                }

                // Throttle for timer ticks: after a refresh that finished at minute 0, a tick at
                // minute 4.9 is skipped.
                if (!force && DateTime.UtcNow - _lastCatalogRefreshUtc < CatalogRefreshInterval)
                {
                    return;
                }

                _catalogRefreshRunning = true;
                _cachedServerInfo = "Обновление каталога...";
            }

            RefreshTaskPaneContext();
            Task.Run(() =>
            {
                try
                {
                    RefreshCatalogCore();
                    AddinLogger.Log("Catalog refreshed. reason=" + reason);
                }
                catch (EvdatraApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden)
                {
                    // Both 401 and 403 empty the catalog and project list and drop the active
                    // project, so the pane shows the access message. Only 401 clears the stored
                    // session, which forces a new login.
                    string message = FormatCatalogAccessError(ex);
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _apiClient?.ClearSession();
                    }

                    lock (_catalogLock)
                    {
                        _catalogItems = new List<PluginCatalogItem>();
                        _projectItems = new List<PluginCatalogItem>();
                        _activeProjectItem = null;
                        _serverAccessProblemStatus = message;
                        _cachedServerInfo = message;
                        _cachedServerAssemblies = new string[0];
                    }
                    // Also resets the session's project choice, so after a new login the user
                    // chooses again.
                    _projectSelectedThisSession = false;
                    _projectSelectionDialogOpen = false;
                    AddinLogger.Log("Catalog access denied. reason=" + reason + " status=" + (int)ex.StatusCode + " body=" + ex.ResponseBody);
                }
                catch (Exception ex)
                {
                    lock (_catalogLock)
                    {
                        _cachedServerInfo = "Ошибка каталога: " + ex.Message;
                    }
                    AddinLogger.Log("Catalog refresh failed. reason=" + reason + " error=" + ex);
                }
                finally
                {
                    // The completion time is stored even after a failure, so failed refreshes also
                    // hold off timer ticks. A queued forced request is then started with its
                    // reason, or with 'pending' if it had none.
                    bool pending = false;
                    string pendingReason = string.Empty;
                    lock (_catalogLock)
                    {
                        _catalogRefreshRunning = false;
                        _lastCatalogRefreshUtc = DateTime.UtcNow;
                        pending = _catalogRefreshPending;
                        pendingReason = _catalogRefreshPendingReason;
                        _catalogRefreshPending = false;
                        _catalogRefreshPendingReason = string.Empty;
                    }
                    RefreshTaskPaneContext();
                    if (pending)
                    {
                        BeginCatalogRefresh(string.IsNullOrWhiteSpace(pendingReason) ? "pending" : pendingReason, force: true);
                    }
                }
            });
        }

        /// <summary>
        /// Loads the catalog synchronously on the calling thread. Projects are sorted local first,
        /// then by title. The active project is the stored code only when one was chosen this
        /// session. That project's assemblies are sorted roots first, then by depth, local first
        /// and title. The lists are published before previews load so the pane can show them at
        /// once; preview paths are then filled in on the same item objects and the lists stored
        /// again.
        /// </summary>
        private void RefreshCatalogCore()
        {
            PluginSettings settings = _service.LoadSettings();
            var projectResponse = _cadClient.ListProjectsAsync().GetAwaiter().GetResult();
            List<PluginCatalogItem> projectCatalogItems = (projectResponse?.Items ?? new List<CadProjectInfo>())
                .Where(p => !string.IsNullOrWhiteSpace(p.ProjectCode))
                .Select(p => MapProjectCatalogItem(settings, p))
                .Where(p => p != null)
                .OrderByDescending(p => p.IsLocal)
                .ThenBy(p => p.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                .ToList();
            PluginCatalogItem activeProject = SelectActiveProject(settings, projectCatalogItems);
            AddinLogger.Log("CAD projects loaded: " + string.Join(", ", projectCatalogItems.Select(p => p.ProjectCode + "=" + p.DisplayTitle)));

            List<PluginCatalogItem> assemblyCatalogItems = new List<PluginCatalogItem>();
            if (activeProject != null)
            {
                var assembliesResponse = _cadClient.ListProjectAssembliesAsync(activeProject.ProjectCode).GetAwaiter().GetResult();
                assemblyCatalogItems = (assembliesResponse?.Items ?? new List<CadProjectAssemblyInfo>())
                    .Where(a => a.ProductId > 0)
                    .Select(a => MapAssemblyCatalogItem(settings, activeProject.ProjectCode, a))
                    .Where(a => a != null)
                    .OrderByDescending(a => a.IsProjectRoot)
                    .ThenBy(a => a.Depth)
                    .ThenByDescending(a => a.IsLocal)
                    .ThenBy(a => a.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            lock (_catalogLock)
            {
                _projectItems = projectCatalogItems;
                _activeProjectItem = activeProject;
                _catalogItems = assemblyCatalogItems;
                _serverAccessProblemStatus = string.Empty;
                // Status text: no projects, choose a project, or the active project's assembly
                // count.
                _cachedServerInfo = activeProject == null
                    ? (projectCatalogItems.Count == 0 ? "Доступных CAD-проектов нет" : "Выберите проект EVDATRA")
                    : "Проект " + activeProject.ProjectCode + ": сборок " + _catalogItems.Count;
            }

            RefreshTaskPaneContext();
            LoadCatalogPreviews(projectCatalogItems);
            LoadCatalogPreviews(assemblyCatalogItems);
            lock (_catalogLock)
            {
                _projectItems = projectCatalogItems;
                _catalogItems = assemblyCatalogItems;
            }
        }

        /// <summary>
        /// A 401 gets a fixed session-expired text; other codes include the reason taken from the
        /// response body.
        /// </summary>
        private static string FormatCatalogAccessError(EvdatraApiException ex)
        {
            string reason = ExtractEvdatraApiErrorText(ex);
            if (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                return "Сессия EVDATRA устарела. Войдите заново.";
            }

            return "CAD-доступ запрещен: " + reason + ". Войдите заново или попросите администратора выдать права CAD.";
        }

        /// <summary>
        /// Uses the body's 'error' field, then 'message'. A blank value or an unparsable body falls
        /// back to the exception message, and a missing body gives a generic text.
        /// </summary>
        private static string ExtractEvdatraApiErrorText(EvdatraApiException ex)
        {
            if (ex == null || string.IsNullOrWhiteSpace(ex.ResponseBody))
            {
                return "сервер отклонил запрос";
            }

            try
            {
                JObject json = JObject.Parse(ex.ResponseBody);
                string error = json.Value<string>("error") ?? json.Value<string>("message");
                return string.IsNullOrWhiteSpace(error) ? ex.Message : error;
            }
            catch
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The root product is RootProductId when set, otherwise the first root with a positive
        /// product id, otherwise 0. The name falls back through the title, root title, root product
        /// name and code. IsLocal is true only when the workspace manifest lists a local .sldasm
        /// for that root; the check reads the manifest file once per project.
        /// </summary>
        private PluginCatalogItem MapProjectCatalogItem(PluginSettings settings, CadProjectInfo project)
        {
            if (project == null || string.IsNullOrWhiteSpace(project.ProjectCode))
            {
                return null;
            }

            string projectCode = project.ProjectCode.Trim();
            var firstRoot = project.Roots?.FirstOrDefault(r => r.ProductId > 0);
            int productId = project.RootProductId ?? firstRoot?.ProductId ?? 0;
            int? variantId = project.RootVariantId ?? firstRoot?.VariantId;
            string productName = FirstNonEmpty(project.Title, project.RootTitle, firstRoot?.ProductName, projectCode);

            return new PluginCatalogItem
            {
                Key = BuildProjectKey(projectCode),
                ItemType = "project",
                ProjectCode = projectCode,
                ProjectTitle = project.Title,
                ProductId = productId,
                VariantId = variantId,
                ProductName = productName,
                VariantTitle = firstRoot?.VariantTitle,
                PreviewFileId = project.PreviewFileId ?? firstRoot?.PreviewFileId,
                PreviewDownloadUrl = FirstNonEmpty(project.PreviewDownloadUrl, firstRoot?.PreviewDownloadUrl),
                PreviewUpdatedAt = project.PreviewUpdatedAt ?? firstRoot?.PreviewUpdatedAt,
                Files = project.ModelFilesCount,
                ByteSize = project.ByteSize,
                RootProducts = project.RootProducts,
                IsProjectRoot = true,
                DisplayInCatalog = true,
                RootProductId = project.RootProductId ?? firstRoot?.ProductId,
                RootVariantId = project.RootVariantId ?? firstRoot?.VariantId,
                HasModelFile = project.ModelFilesCount > 0,
                IsLocal = productId > 0 &&
                          !string.IsNullOrWhiteSpace(FindLocalRootAssembly(settings, projectCode, productId, variantId))
            };
        }

        /// <summary>
        /// Assembly items are keyed by project, product and variant. Quantity falls back to
        /// QuantityAlias when it is not positive, and IsLocal comes from the manifest lookup.
        /// </summary>
        private PluginCatalogItem MapAssemblyCatalogItem(PluginSettings settings, string projectCode, CadProjectAssemblyInfo assembly)
        {
            if (assembly == null || assembly.ProductId <= 0)
            {
                return null;
            }

            return new PluginCatalogItem
            {
                Key = BuildCatalogKey(projectCode, assembly.ProductId, assembly.VariantId),
                ItemType = "assembly",
                ProjectCode = projectCode,
                ProductId = assembly.ProductId,
                VariantId = assembly.VariantId,
                ProductName = FirstNonEmpty(assembly.Title, assembly.ProductName, "Сборка " + assembly.ProductId),
                VariantTitle = assembly.VariantTitle,
                VariantCode = assembly.VariantCode,
                Quantity = assembly.Quantity > 0 ? assembly.Quantity : assembly.QuantityAlias,
                Placements = assembly.Placements,
                Material = assembly.Material,
                Size = assembly.Size,
                PreviewFileId = assembly.PreviewFileId,
                PreviewDownloadUrl = assembly.PreviewDownloadUrl,
                PreviewUpdatedAt = assembly.PreviewUpdatedAt,
                Files = assembly.Files,
                ByteSize = assembly.ByteSize,
                IsLocal = !string.IsNullOrWhiteSpace(FindLocalRootAssembly(
                    settings,
                    projectCode,
                    assembly.ProductId,
                    assembly.VariantId)),
                IsProjectRoot = assembly.IsProjectRoot,
                DisplayInCatalog = assembly.DisplayInCatalog,
                RootProductId = assembly.RootProductId,
                RootVariantId = assembly.RootVariantId,
                ParentProductId = assembly.ParentProductId,
                ParentVariantId = assembly.ParentVariantId,
                Depth = assembly.Depth,
                HasModelFile = assembly.HasModelFile
            };
        }

        /// <summary>
        /// Returns the project matching the stored code, ignoring case, but only when a project was
        /// chosen this session. Returns null for an empty list or when no choice was made.
        /// </summary>
        private PluginCatalogItem SelectActiveProject(PluginSettings settings, List<PluginCatalogItem> projectItems)
        {
            if (projectItems == null || projectItems.Count == 0)
            {
                return null;
            }

            string configuredCode = (settings?.ProjectCode ?? string.Empty).Trim();
            if (!_projectSelectedThisSession || string.IsNullOrWhiteSpace(configuredCode))
            {
                return null;
            }

            return projectItems.FirstOrDefault(p => string.Equals(p.ProjectCode, configuredCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One task per item, with at most 4 inside CacheRootPreview at a time. A failing item is
        /// logged and keeps its preview path unchanged. The caller blocks until all tasks finish.
        /// </summary>
        private void LoadCatalogPreviews(List<PluginCatalogItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            using (var gate = new SemaphoreSlim(4))
            {
                Task[] tasks = items.Select(item => Task.Run(() =>
                {
                    gate.Wait();
                    try
                    {
                        item.PreviewPath = CacheRootPreview(item);
                    }
                    catch (Exception ex)
                    {
                        AddinLogger.Log("Catalog preview skipped productId=" + item.ProductId + " error=" + ex.Message);
                    }
                    finally
                    {
                        gate.Release();
                    }
                })).ToArray();
                Task.WaitAll(tasks);
            }
        }

        /// <summary>
        /// Returns a local PNG path for the item's preview. Without a download URL it asks the
        /// server for the latest preview file of the same variant, falling back to a workspace
        /// preview when there is none. It then reuses a non-empty cache file, takes over a file
        /// under the '.server-preview' name, or downloads to a temporary file and moves it into
        /// place.
        /// </summary>
        private string CacheRootPreview(PluginCatalogItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(item.PreviewDownloadUrl))
            {
                CadFileInfo preview = _cadClient.GetLatestFileAsync(item.ProductId, "preview", item.VariantId).GetAwaiter().GetResult();
                // The variant check is strict: a preview with a variant id does not serve an item
                // without one, and the reverse.
                if (preview == null || !SameVariant(preview.VariantId, item.VariantId) || string.IsNullOrWhiteSpace(preview.DownloadUrl))
                {
                    return FindLocalPreview(_service?.LoadSettings(), item);
                }

                item.PreviewFileId = preview.FileId;
                item.PreviewDownloadUrl = preview.DownloadUrl;
                item.PreviewRevision = preview.Revision;
                item.PreviewChecksumSha256 = preview.ChecksumSha256 ?? string.Empty;
            }

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PluginName, "preview-cache");
            Directory.CreateDirectory(dir);
            // The name includes the file id or a checksum, timestamp or URL hash, so a newer
            // preview lands under a new name and a stale file is not reused.
            string stableFileName = BuildPreviewCacheKey(item) + ".png";
            string target = Path.Combine(dir, stableFileName);
            if (File.Exists(target) && new FileInfo(target).Length > 0)
            {
                return target;
            }

            // A file found under the '.server-preview' name is copied to the new name; if the copy
            // fails, that file itself is returned.
            string legacyCachePath = FindLegacyPreviewCachePath(dir, item);
            if (!string.IsNullOrWhiteSpace(legacyCachePath))
            {
                try
                {
                    File.Copy(legacyCachePath, target, true);
                    return target;
                }
                catch
                {
                    return legacyCachePath;
                }
            }

            // Downloading to a temporary name keeps a partial download from looking like a valid
            // cache file. The finally block deletes any leftover temporary file.
            string tempPath = target + ".download";
            try
            {
                _cadClient.DownloadUrlAsync(item.PreviewDownloadUrl, tempPath).GetAwaiter().GetResult();
                // An empty or missing download falls back to a workspace preview.
                if (!File.Exists(tempPath) || new FileInfo(tempPath).Length <= 0)
                {
                    return FindLocalPreview(_service?.LoadSettings(), item);
                }

                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                File.Move(tempPath, target);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }
            }

            return target;
        }

        /// <summary>
        /// Looks for '&lt;key&gt;.server-preview' in the cache folder, where key is the positive
        /// preview file id or the absolute hash of the download URL. Returns the file only when it
        /// exists and is non-empty.
        /// </summary>
        private static string FindLegacyPreviewCachePath(string dir, PluginCatalogItem item)
        {
            if (string.IsNullOrWhiteSpace(dir) || item == null)
            {
                return string.Empty;
            }

            string keyBase = item.PreviewFileId.HasValue && item.PreviewFileId.Value > 0
                ? item.PreviewFileId.Value.ToString()
                : Math.Abs((item.PreviewDownloadUrl ?? string.Empty).GetHashCode()).ToString();
            string legacyPath = Path.Combine(dir, keyBase + ".server-preview");
            return File.Exists(legacyPath) && new FileInfo(legacyPath).Length > 0 ? legacyPath : string.Empty;
        }

        /// <summary>
        /// Builds a versioned cache name: project_product_variant_version, with 'default' when
        /// there is no variant. The version part is the file id when positive, otherwise the
        /// SHA-256, then the update timestamp, then a hash of the URL. A positive revision is
        /// appended to every form except the file-id one. Example: project P1, product 42, no
        /// variant, file id 7 gives 'P1_42_default_file-7'. No file id, checksum 'ab12', revision 3
        /// and variant 5 give 'P1_42_5_sha-ab12-rev-3'.
        /// </summary>
        private static string BuildPreviewCacheKey(PluginCatalogItem item)
        {
            string versionPart;
            if (!item.PreviewFileId.HasValue || item.PreviewFileId.Value <= 0)
            {
                if (!string.IsNullOrWhiteSpace(item.PreviewChecksumSha256))
                {
                    versionPart = "sha-" + item.PreviewChecksumSha256;
                }
                else if (item.PreviewUpdatedAt.HasValue && item.PreviewUpdatedAt.Value > 0)
                {
                    versionPart = "updated-" + item.PreviewUpdatedAt.Value;
                }
                else
                {
                    versionPart = "url-" + Math.Abs((item.PreviewDownloadUrl ?? string.Empty).GetHashCode());
                }
            }
            else
            {
                versionPart = "file-" + item.PreviewFileId.Value;
            }

            if (item.PreviewRevision > 0 && !versionPart.StartsWith("file-", StringComparison.OrdinalIgnoreCase))
            {
                versionPart += "-rev-" + item.PreviewRevision;
            }

            return SanitizeCacheFileName(
                (item.ProjectCode ?? string.Empty) + "_" +
                item.ProductId + "_" +
                (item.VariantId?.ToString() ?? "default") + "_" +
                versionPart);
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with '_' and cuts the result to
        /// 160 characters. Blank input becomes 'preview'.
        /// </summary>
        private static string SanitizeCacheFileName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "preview" : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '_');
            }

            return safe.Length <= 160 ? safe : safe.Substring(0, 160);
        }

        /// <summary>
        /// Workspace fallback for a preview. It uses the manifest's newest PNG preview entry for
        /// the product and variant, otherwise the most recently written PNG in the project's
        /// .evdatra/preview folder, otherwise empty.
        /// </summary>
        private static string FindLocalPreview(PluginSettings settings, PluginCatalogItem item)
        {
            if (settings == null || item == null || item.ProductId <= 0 || string.IsNullOrWhiteSpace(settings.WorkspaceRoot) || string.IsNullOrWhiteSpace(item.ProjectCode))
            {
                return string.Empty;
            }

            WorkspaceManifest manifest = LoadProjectManifest(settings, item.ProjectCode);
            string manifestPath = FindManifestLocalFile(settings, manifest, item.ProductId, item.VariantId, "preview", ".png");
            if (!string.IsNullOrWhiteSpace(manifestPath))
            {
                return manifestPath;
            }

            string previewDir = Path.Combine(
                GetProjectWorkspaceFolder(settings, item.ProjectCode),
                ".evdatra",
                "preview");
            if (!Directory.Exists(previewDir))
            {
                return string.Empty;
            }

            return Directory.GetFiles(previewDir, "*.png")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Null equals only null: (null, null) is true, (0, null) is false because only one has a
        /// value, and (5, 5) is true.
        /// </summary>
        private static bool SameVariant(int? left, int? right)
        {
            return (left ?? 0) == (right ?? 0) && left.HasValue == right.HasValue;
        }

        /// <summary>
        /// Example: ' P1 ', 42 and no variant give 'p1|42|'.
        /// </summary>
        private static string BuildCatalogKey(string projectCode, int productId, int? variantId)
        {
            return (projectCode ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   productId + "|" + (variantId?.ToString() ?? string.Empty);
        }

        private static string BuildProjectKey(string projectCode)
        {
            return "project|" + (projectCode ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. Returns empty when
        /// there is none or the array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Deep copy through a JSON round trip, so only serialized state carries over. Null input
        /// gives fresh defaults.
        /// </summary>
        private static PluginSettings CloneSettings(PluginSettings settings)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(settings ?? new PluginSettings());
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PluginSettings>(json) ?? new PluginSettings();
        }

        /// <summary>
        /// Item overload: returns empty for a null item, otherwise does the lookup below by the
        /// item's project, product and variant.
        /// </summary>
        private string FindLocalRootAssembly(PluginSettings settings, PluginCatalogItem item)
        {
            return item == null
                ? string.Empty
                : FindLocalRootAssembly(settings, item.ProjectCode, item.ProductId, item.VariantId);
        }

        /// <summary>
        /// Finds a downloaded .sldasm for the product through the project's manifest. Returns empty
        /// without a workspace root, a positive product id, a project code, or an existing file.
        /// </summary>
        private static string FindLocalRootAssembly(PluginSettings settings, string projectCode, int productId, int? variantId)
        {
            if (string.IsNullOrWhiteSpace(settings?.WorkspaceRoot) || productId <= 0 || string.IsNullOrWhiteSpace(projectCode))
            {
                return string.Empty;
            }

            WorkspaceManifest manifest = LoadProjectManifest(settings, projectCode);
            string manifestPath = FindManifestLocalFile(settings, manifest, productId, variantId, "model", ".sldasm");
            if (!string.IsNullOrWhiteSpace(manifestPath))
            {
                return manifestPath;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads &lt;workspace&gt;/projects/&lt;code&gt;/.evdatra/manifest.json. A missing, empty
        /// or unreadable file yields an empty manifest instead of an error.
        /// </summary>
        private static WorkspaceManifest LoadProjectManifest(PluginSettings settings, string projectCode)
        {
            string projectFolder = GetProjectWorkspaceFolder(settings, projectCode);
            string manifestPath = Path.Combine(projectFolder, ".evdatra", "manifest.json");
            if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            {
                return new WorkspaceManifest();
            }

            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<WorkspaceManifest>(File.ReadAllText(manifestPath))
                       ?? new WorkspaceManifest();
            }
            catch
            {
                return new WorkspaceManifest();
            }
        }

        /// <summary>
        /// Picks the manifest entry for the product with the given role whose original name or
        /// local path has the extension. A null variant matches any variant; otherwise SameVariant
        /// applies. The entry with the latest DownloadedAt wins. LocalPath is combined with the
        /// workspace root, and the result is returned only if that file exists.
        /// </summary>
        private static string FindManifestLocalFile(PluginSettings settings, WorkspaceManifest manifest, int productId, int? variantId, string role, string extension)
        {
            var entry = (manifest?.Files ?? new List<WorkspaceManifestFile>())
                .Where(f => f.ProductId == productId)
                .Where(f => !variantId.HasValue || SameVariant(f.VariantId, variantId))
                .Where(f => string.Equals(f.Role, role, StringComparison.OrdinalIgnoreCase))
                .Where(f =>
                    string.Equals(Path.GetExtension(f.OriginalName), extension, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetExtension(f.LocalPath), extension, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.DownloadedAt)
                .FirstOrDefault();
            if (entry == null || string.IsNullOrWhiteSpace(entry.LocalPath))
            {
                return string.Empty;
            }

            string path = Path.Combine(settings?.WorkspaceRoot ?? string.Empty, entry.LocalPath);
            return File.Exists(path) ? path : string.Empty;
        }

        /// <summary>
        /// Returns &lt;workspace&gt;/projects/&lt;trimmed code&gt;, or empty when the settings,
        /// root or code are missing.
        /// </summary>
        private static string GetProjectWorkspaceFolder(PluginSettings settings, string projectCode)
        {
            if (settings == null || string.IsNullOrWhiteSpace(settings.WorkspaceRoot) || string.IsNullOrWhiteSpace(projectCode))
            {
                return string.Empty;
            }

            return Path.Combine(
                settings.WorkspaceRoot,
                "projects",
                projectCode.Trim());
        }

        /// <summary>
        /// Checks for an active document, a saved path and an existing file, showing a warning for
        /// whichever check fails first. localPath is set even when the result is false.
        /// </summary>
        private bool TryGetActiveDocumentPath(ModelDoc2 model, out string localPath)
        {
            localPath = model?.GetPathName() ?? string.Empty;
            if (model == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Нет активного документа.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(localPath))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Сначала сохраните документ в файл.",
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            if (!File.Exists(localPath))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Файл активного документа не найден: " + localPath,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Anything that is not an assembly or drawing, including a null model, is reported as
        /// 'part'.
        /// </summary>
        private static string ResolveDocumentType(ModelDoc2 model)
        {
            switch (model == null ? 0 : model.GetType())
            {
                case (int)SWCONST.swDocumentTypes_e.swDocASSEMBLY:
                    return "assembly";
                case (int)SWCONST.swDocumentTypes_e.swDocDRAWING:
                    return "drawing";
                default:
                    return "part";
            }
        }

        /// <summary>
        /// Splits a file title at its first space into a code and a name when the first word looks
        /// like a code. 'AB.01.002 Bracket' gives ('AB.01.002', 'Bracket'). 'Bracket plate' gives
        /// ('', 'Bracket plate'). A single word such as 'AB.01' gives ('AB.01', 'AB.01'), while
        /// 'Bracket' gives ('', 'Bracket').
        /// </summary>
        private static (string Code, string ProductName) SplitCadCodeAndName(string title)
        {
            string safe = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(safe))
            {
                return (string.Empty, string.Empty);
            }

            int separator = safe.IndexOf(' ');
            if (separator <= 0)
            {
                return (LooksLikeCadCode(safe) ? safe : string.Empty, safe);
            }

            string first = safe.Substring(0, separator).Trim();
            string rest = safe.Substring(separator + 1).Trim();
            if (!LooksLikeCadCode(first))
            {
                return (string.Empty, safe);
            }

            return (first, string.IsNullOrWhiteSpace(rest) ? safe : rest);
        }

        /// <summary>
        /// A code has at least 3 characters, at least one dot and at least one digit, so 'v1.2'
        /// qualifies and 'AB-12' does not. ExtractCadCodeFromName uses a stricter three-dot rule.
        /// </summary>
        private static bool LooksLikeCadCode(string value)
        {
            string safe = (value ?? string.Empty).Trim();
            return safe.Length >= 3 && safe.IndexOf('.') >= 0 && safe.Any(char.IsDigit);
        }

        /// <summary>
        /// Returns the model's identity when it has a positive product id. Otherwise it registers
        /// the root node under the stored project, writes the server's ids and uid into the model,
        /// and returns an identity built from the response, turning a non-positive variant id into
        /// null.
        /// </summary>
        private SolidWorksIdentity EnsureEvdatraIdentity(ModelDoc2 model, PluginSettings settings)
        {
            SolidWorksIdentity identity = _identityService.EnsureLocalUid(model, true);
            if (identity.ProductId.HasValue && identity.ProductId.Value > 0)
            {
                return identity;
            }

            var request = _cadNodeBuilder.BuildRootSyncRequest(model, settings.ProjectCode);
            var response = _cadClient.SyncNodeAsync(request).GetAwaiter().GetResult();
            _identityService.WriteCanonicalIdentity(model, response.ProductId, response.VariantId, response.LocalUid, true);
            if (response.IdentityRematched)
            {
                AddinLogger.Log("EVDATRA identity rematched. previousProductId=" + response.PreviousProductId + " previousVariantId=" + response.PreviousVariantId);
            }
            return new SolidWorksIdentity
            {
                ProductId = response.ProductId,
                VariantId = response.VariantId <= 0 ? null : response.VariantId,
                LocalUid = response.LocalUid,
                ConfigurationName = _identityService.GetActiveConfigurationName(model)
            };
        }

        /// <summary>
        /// Silent Save3. It fails when Save3 returns false or reports any error code, with the
        /// counts put in the message; warnings alone still count as saved. Exceptions become the
        /// message.
        /// </summary>
        private static bool TrySaveActiveModel(ModelDoc2 model, out string error)
        {
            error = string.Empty;
            if (model == null)
            {
                error = "нет активного документа";
                return false;
            }

            try
            {
                int errors = 0;
                int warnings = 0;
                bool saved = model.Save3((int)SWCONST.swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                if (!saved || errors != 0)
                {
                    error = "SolidWorks save errors=" + errors + ", warnings=" + warnings;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps a file extension, ignoring case, to the role sent with check-out and check-in.
        /// .sldasm and .sldprt are 'model', .slddrw is 'drawing', .step and .stp are 'step', common
        /// image types are 'preview', and anything else is 'other'.
        /// </summary>
        private static string ResolveCadRole(string localPath)
        {
            switch (Path.GetExtension(localPath ?? string.Empty).TrimStart('.').ToLowerInvariant())
            {
                case "sldasm":
                case "sldprt":
                    return "model";
                case "slddrw":
                    return "drawing";
                case "pdf":
                    return "pdf";
                case "step":
                case "stp":
                    return "step";
                case "png":
                case "jpg":
                case "jpeg":
                case "webp":
                    return "preview";
                default:
                    return "other";
            }
        }

        /// <summary>
        /// Example: lock 12 with scope 'file' and no user name gives '#12 file by unknown'.
        /// </summary>
        private static string FormatLockInfo(CadLockInfo lockInfo)
        {
            if (lockInfo == null)
            {
                return string.Empty;
            }

            return "#" + lockInfo.LockId + " " + lockInfo.Scope + " by " + (string.IsNullOrWhiteSpace(lockInfo.LockedByUsername) ? "unknown" : lockInfo.LockedByUsername);
        }

        /// <summary>
        /// Stores the bootstrap's permissions, limits and capabilities as compact JSON in settings,
        /// using '{}' for any part that is missing.
        /// </summary>
        private void SaveBootstrap(CadBootstrapResponse bootstrap)
        {
            if (_service == null || bootstrap == null)
            {
                return;
            }

            PluginSettings settings = _service.LoadSettings();
            settings.CadPermissionsJson = bootstrap.Permissions?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
            settings.CadLimitsJson = bootstrap.Limits?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
            settings.CadCapabilitiesJson = bootstrap.Capabilities?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
            _service.SaveSettings(settings);
        }

        /// <summary>
        /// Returns at once when the client already has a session. Otherwise it prompts with the
        /// last user name, logs in, stores the returned name, saves the bootstrap, clears the
        /// access problem and the session's project choice, and forces a catalog refresh. A
        /// cancelled prompt returns false. Any failure, including the bootstrap call, is shown and
        /// returns false.
        /// </summary>
        private bool EnsureAuthorized()
        {
            if (_service == null || _apiClient == null)
            {
                return false;
            }

            if (_apiClient.IsAuthorized)
            {
                return true;
            }

            PluginSettings settings = _service.LoadSettings();
            string username;
            string password;
            if (!Evdatra.CadPlugin.Host.SolidWorks.UI.EvdatraLoginDialog.TryPrompt(settings.LastUsername, out username, out password))
            {
                return false;
            }

            try
            {
                _apiClient.SetBaseUrl(settings.ApiBaseUrl);
                var login = _apiClient.LoginAsync(username, password).GetAwaiter().GetResult();
                settings.LastUsername = login?.User?.Username ?? username;
                _service.SaveSettings(settings);
                SaveBootstrap(_cadClient.EnsureBootstrapAsync().GetAwaiter().GetResult());
                _serverAccessProblemStatus = string.Empty;
                // A new login starts without a chosen project, so SelectActiveProject activates
                // nothing until the user picks a project or auto-resolve finds one.
                _projectSelectedThisSession = false;
                BeginCatalogRefresh("login", force: true);
                RefreshTaskPaneContext();
                return true;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("Login failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка входа в EVDATRA: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Server logout is best-effort: a failure is logged, and the local catalog, project choice
        /// and status are cleared anyway.
        /// </summary>
        private void Logout()
        {
            if (_apiClient == null)
            {
                return;
            }

            try
            {
                _apiClient.LogoutAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                AddinLogger.Log("Logout failed: " + ex.Message);
            }

            lock (_catalogLock)
            {
                _catalogItems = new List<PluginCatalogItem>();
                _projectItems = new List<PluginCatalogItem>();
                _activeProjectItem = null;
            }
            _projectSelectedThisSession = false;
            _projectSelectionDialogOpen = false;
            _serverAccessProblemStatus = string.Empty;
            _cachedServerInfo = "Требуется вход";
            RefreshTaskPaneContext();
        }

        /// <summary>
        /// Builds the pane's view model from the current state. It counts workspace files, copies
        /// the catalog under the lock, and recomputes the status lines in this order: access
        /// problem, catalog open status, last sync, assembly count, prompt to choose a project,
        /// then ready or login needed. The active document's identity is read again on each call.
        /// Server actions are enabled only when authorized and with no access problem.
        /// </summary>
        private PluginHomeSnapshot GetHomeSnapshot()
        {
            PluginSettings settings = _service?.LoadSettings() ?? new PluginSettings();
            bool authorized = _apiClient?.IsAuthorized == true;
            string username = _apiClient?.CurrentUser?.Username ?? settings.LastUsername ?? string.Empty;
            ModelDoc2 active = _swApp?.ActiveDoc as ModelDoc2;
            string cachePath = settings.WorkspaceRoot;
            int cacheFiles = 0;
            long cacheBytes = 0;

            try
            {
                if (Directory.Exists(cachePath))
                {
                    var dir = new DirectoryInfo(cachePath);
                    // At most 5000 files are counted and their sizes summed; an I/O error leaves
                    // whatever partial counts were reached.
                    foreach (FileInfo file in dir.GetFiles("*", SearchOption.AllDirectories).Take(5000))
                    {
                        cacheFiles++;
                        cacheBytes += file.Length;
                    }
                }
            }
            catch
            {
            }

            PluginCatalogItem[] items;
            PluginCatalogItem[] projectItems;
            PluginCatalogItem activeProject;
            string accessStatus;
            lock (_catalogLock)
            {
                items = _catalogItems.ToArray();
                projectItems = _projectItems.ToArray();
                activeProject = _activeProjectItem;
                accessStatus = _serverAccessProblemStatus;
            }

            if (!string.IsNullOrWhiteSpace(accessStatus))
            {
                _cachedServerInfo = accessStatus;
                _cachedServerAssemblies = new string[0];
            }
            else if (authorized && !string.IsNullOrWhiteSpace(_catalogOpenStatus))
            {
                _cachedServerInfo = _catalogOpenStatus;
                _cachedServerAssemblies = new string[0];
            }
            else if (authorized && _lastFileSyncResult != null)
            {
                _cachedServerInfo = "Workspace sync OK";
                _cachedServerAssemblies = BuildSyncStatusItems(_lastFileSyncResult);
            }
            else if (authorized && items.Length > 0)
            {
                _cachedServerInfo = activeProject == null
                    ? "Доступно сборок: " + items.Length
                    : "Проект " + activeProject.ProjectCode + ": сборок " + items.Length;
                _cachedServerAssemblies = new string[0];
            }
            else if (authorized && projectItems.Length > 0 && activeProject == null)
            {
                _cachedServerInfo = "Выберите проект EVDATRA";
                _cachedServerAssemblies = new string[0];
            }
            else
            {
                _cachedServerAssemblies = new string[0];
                _cachedServerInfo = authorized ? "Готов к синхронизации" : "Требуется вход";
            }

            SolidWorksIdentity identity = active == null || _identityService == null ? null : _identityService.Read(active);
            return new PluginHomeSnapshot
            {
                IsAuthorized = authorized,
                AuthLabel = authorized ? "Авторизован: " + username : "Не авторизован",
                ActiveProductId = identity?.ProductId,
                ActiveVariantId = identity?.VariantId,
                LocalCachePath = cachePath,
                LocalCacheFiles = cacheFiles,
                LocalCacheBytes = cacheBytes,
                ServerActionsEnabled = authorized && string.IsNullOrWhiteSpace(accessStatus),
                ServerInfo = _cachedServerInfo,
                ServerAssemblies = _cachedServerAssemblies,
                CatalogItems = items,
                ProjectItems = projectItems,
                ActiveProject = activeProject,
                ActiveWorkspaceContext = BuildActiveWorkspaceContext(active, identity),
                ProductIdentity = FormatIdentity(identity),
                LastSyncSummary = FormatLastSync(_lastFileSyncResult),
                LastLockStatus = _lastLockStatus,
                LastMigrationSummary = FormatLastMigration(_lastMigrationResult),
                UpdateStatus = _updateStatus,
                UpdateReadyToInstall = _updateReadyToInstall
            };
        }

        /// <summary>
        /// Label priority: a workspace warning, then the stored context, then the no-document text,
        /// then the document title or product id when the document has a positive product id, and
        /// otherwise the not-selected text.
        /// </summary>
        private string BuildActiveWorkspaceContext(ModelDoc2 active, SolidWorksIdentity identity)
        {
            if (!string.IsNullOrWhiteSpace(_workspaceWarningStatus))
            {
                return _workspaceWarningStatus;
            }

            if (!string.IsNullOrWhiteSpace(_activeWorkspaceContext))
            {
                return _activeWorkspaceContext;
            }

            if (active == null)
            {
                return "Рабочая сборка: не выбрана";
            }

            if (identity != null && identity.ProductId > 0)
            {
                string title = active.GetTitle();
                return "Рабочий контекст EVDATRA: " + (string.IsNullOrWhiteSpace(title) ? "productId=" + identity.ProductId : title);
            }

            return "Рабочая сборка EVDATRA не выбрана";
        }

        /// <summary>
        /// The title falls back to the assembly's file name, and the label names the project when
        /// the item has one.
        /// </summary>
        private static string BuildWorkspaceContextLabel(PluginCatalogItem item, string assemblyPath)
        {
            string title = item == null || string.IsNullOrWhiteSpace(item.DisplayTitle)
                ? Path.GetFileNameWithoutExtension(assemblyPath)
                : item.DisplayTitle;
            string project = item == null || string.IsNullOrWhiteSpace(item.ProjectCode)
                ? "проект не указан"
                : "проект " + item.ProjectCode;
            return "Работаем в сборке: " + title + " (" + project + ")";
        }

        private static string BuildCatalogProjectContextLabel(PluginCatalogItem item)
        {
            string title = item == null || string.IsNullOrWhiteSpace(item.DisplayTitle)
                ? "сборка не выбрана"
                : item.DisplayTitle;
            string project = item == null || string.IsNullOrWhiteSpace(item.ProjectCode)
                ? "проект не указан"
                : "проект " + item.ProjectCode;
            return "Активный EVDATRA-проект: " + title + " (" + project + ")";
        }

        /// <summary>
        /// Status lines for the last sync; the assembly path is added only when the sync chose one.
        /// </summary>
        private static string[] BuildSyncStatusItems(CadFileSyncResult result)
        {
            if (result == null)
            {
                return new string[0];
            }

            var items = new List<string>
            {
                "Product folder: " + result.ProductRoot,
                "Manifest: " + result.ManifestPath,
                "Downloaded: " + result.Downloaded + ", skipped: " + result.Skipped + ", failed: " + result.Failed,
                "Active locks: " + result.ActiveLocks
            };
            if (!string.IsNullOrWhiteSpace(result.BestAssemblyPath))
            {
                items.Add("Assembly: " + result.BestAssemblyPath);
            }

            return items.ToArray();
        }

        /// <summary>
        /// Shows '-' for each missing id or uid; a null identity means there is no active document.
        /// </summary>
        private static string FormatIdentity(SolidWorksIdentity identity)
        {
            if (identity == null)
            {
                return "EVDATRA identity: нет активного документа";
            }

            return "EVDATRA identity: productId=" + (identity.ProductId?.ToString() ?? "-") +
                   ", variantId=" + (identity.VariantId?.ToString() ?? "-") +
                   ", localUid=" + (string.IsNullOrWhiteSpace(identity.LocalUid) ? "-" : identity.LocalUid);
        }

        /// <summary>
        /// One-line summary for the pane; empty when there is no sync result yet.
        /// </summary>
        private static string FormatLastSync(CadFileSyncResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            return "Last sync: productId=" + result.ProductId +
                   ", downloaded=" + result.Downloaded +
                   ", skipped=" + result.Skipped +
                   ", locks=" + result.ActiveLocks;
        }

        /// <summary>
        /// One-line import summary for the pane; empty before the first import.
        /// </summary>
        private static string FormatLastMigration(SolidWorksMigrationResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            return "Last import: productId=" + result.RootProductId +
                   ", files=" + result.ScannedFiles +
                   ", uploaded=" + result.Uploaded +
                   ", failed=" + result.UploadFailed +
                   ", previews checked=" + result.PreviewProcessed +
                   ", preview uploaded=" + result.PreviewUploaded +
                   ", preview skipped=" + result.PreviewSkipped +
                   ", preview failed=" + result.PreviewFailed +
                   ", bom synced=" + result.DirectBomSynced +
                   ", bom skipped=" + result.DirectBomSkipped +
                   ", bom failed=" + result.DirectBomFailed +
                   ", relinked=" + result.RelinkedReferences +
                   ", folder=" + result.ProductRoot;
        }

        /// <summary>
        /// Appends up to the first five non-blank errors and counts the rest, blank ones included.
        /// Eight errors with one blank show 5 and report 3 more.
        /// </summary>
        private static string FormatMigrationErrors(SolidWorksMigrationResult result)
        {
            if (result == null || result.Errors.Count == 0)
            {
                return string.Empty;
            }

            string[] first = result.Errors
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Take(5)
                .ToArray();
            if (first.Length == 0)
            {
                return string.Empty;
            }

            string more = result.Errors.Count > first.Length
                ? Environment.NewLine + "... еще ошибок: " + (result.Errors.Count - first.Length)
                : string.Empty;
            return Environment.NewLine + Environment.NewLine + "Первые ошибки:" + Environment.NewLine + string.Join(Environment.NewLine, first) + more;
        }

        /// <summary>
        /// Same shaping as FormatMigrationErrors, under a package-specific header.
        /// </summary>
        private static string FormatPackageErrors(SolidWorksPackageResult result)
        {
            if (result == null || result.Errors.Count == 0)
            {
                return string.Empty;
            }

            string[] first = result.Errors
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Take(5)
                .ToArray();
            if (first.Length == 0)
            {
                return string.Empty;
            }

            string more = result.Errors.Count > first.Length
                ? Environment.NewLine + "... еще ошибок: " + (result.Errors.Count - first.Length)
                : string.Empty;
            return Environment.NewLine + Environment.NewLine + "Первые ошибки Pack and Go:" + Environment.NewLine + string.Join(Environment.NewLine, first) + more;
        }

        /// <summary>
        /// Retries whatever task-pane work is still pending: creation, layout fit and activation.
        /// Each step is gated by its own flag, so idle calls cost little once the pane has settled.
        /// Always returns 0.
        /// </summary>
        private int OnIdleNotify()
        {
            if (_taskPaneInitPending || _taskPaneView == null)
            {
                SetupTaskPane();
            }

            if (_taskPaneLayoutPending)
            {
                FitTaskPaneFormToSolidWorksView("idle");
            }

            if (_taskPaneActivationPending)
            {
                AttemptTaskPaneActivation("idle");
            }

            return 0;
        }

        /// <summary>
        /// On a document switch, makes sure the pane exists, re-subscribes save events for the new
        /// active document, and updates the context label without logging.
        /// </summary>
        private int OnActiveDocChangeNotify()
        {
            SetupTaskPane();
            SubscribeActiveDocumentSaveEvents();
            UpdateActiveWorkspaceContext(notifyUser: false);
            return 0;
        }

        /// <summary>
        /// Same as the document-change handler, except that an opened file outside the workspace is
        /// logged.
        /// </summary>
        private int OnFileOpenPostNotify(string fileName)
        {
            SetupTaskPane();
            SubscribeActiveDocumentSaveEvents();
            UpdateActiveWorkspaceContext(notifyUser: true);
            return 0;
        }

        /// <summary>
        /// A new document has no file or identity yet, so the pane shows a not-linked warning.
        /// </summary>
        private int OnFileNewNotify2(object newDoc, int docType, string templateName)
        {
            SetupTaskPane();
            SubscribeActiveDocumentSaveEvents();
            _workspaceWarningStatus = "Новый документ еще не привязан к EVDATRA";
            RefreshTaskPaneContext();
            return 0;
        }

        /// <summary>
        /// The per-type SaveAs and SavePost handlers forward to shared handlers that work on the
        /// active document.
        /// </summary>
        private int OnAssemblyFileSaveAsNotify2(string fileName)
        {
            return OnDocumentFileSaveAsNotify2(fileName);
        }

        private int OnPartFileSaveAsNotify2(string fileName)
        {
            return OnDocumentFileSaveAsNotify2(fileName);
        }

        private int OnDrawingFileSaveAsNotify2(string fileName)
        {
            return OnDocumentFileSaveAsNotify2(fileName);
        }

        private int OnAssemblyFileSavePostNotify(int saveType, string fileName)
        {
            return OnDocumentFileSavePostNotify(saveType, fileName);
        }

        private int OnPartFileSavePostNotify(int saveType, string fileName)
        {
            return OnDocumentFileSavePostNotify(saveType, fileName);
        }

        private int OnDrawingFileSavePostNotify(int saveType, string fileName)
        {
            return OnDocumentFileSavePostNotify(saveType, fileName);
        }

        /// <summary>
        /// First-save flow. Registered documents, and saves made during the add-in's own work, pass
        /// through untouched. For other documents it requires an active project and offers a dialog
        /// to register with a server designation, use a standard save, or cancel; on registration
        /// it redirects the SaveAs target into the workspace. Returns 1 when cancelled, when
        /// project choice or login fails, or on error, and 0 otherwise.
        /// </summary>
        private int OnDocumentFileSaveAsNotify2(string fileName)
        {
            if (_migrationRunning || _saveFlowRunning || _saveFlowService == null || _service == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp?.ActiveDoc as ModelDoc2;
            if (model == null)
            {
                return 0;
            }

            try
            {
                SolidWorksIdentity identity = _identityService?.Read(model);
                // A document that already has a server product id keeps the normal SaveAs.
                if (identity?.ProductId.HasValue == true && identity.ProductId.Value > 0)
                {
                    return 0;
                }

                if (!EnsureProjectSelected())
                {
                    return 1;
                }

                PluginSettings settings = _service.LoadSettings();
                string documentType = ResolveDocumentType(model);
                string defaultName = FirstSaveDialog.BuildDefaultName(fileName, model.GetTitle());
                // An open assembly that contains this document and has its own identity and code
                // supplies the parent for the designation.
                FirstSaveRegistrationContext parentContext = ResolveFirstSaveParentContext(model);

                using (var dialog = new FirstSaveDialog(settings.ProjectCode, documentType, defaultName, parentContext?.ParentCode))
                {
                    PluginHomeForm owner = _taskPaneForm == null || _taskPaneForm.IsDisposed ? null : _taskPaneForm;
                    if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK || dialog.Choice == FirstSaveChoice.Cancel)
                    {
                        AddinLogger.Log("First SaveAs canceled by user.");
                        return 1;
                    }

                    // Standard save: leave the target as the user chose it and only show that the
                    // file is outside the workspace.
                    if (dialog.Choice == FirstSaveChoice.StandardSolidWorksSave)
                    {
                        _workspaceWarningStatus = "Файл сохраняется вне EVDATRA workspace через стандартное окно SolidWorks";
                        AddinLogger.Log("First SaveAs delegated to standard SolidWorks save. fileName=" + (fileName ?? string.Empty));
                        RefreshTaskPaneContext();
                        return 0;
                    }

                    if (!EnsureAuthorized())
                    {
                        return 1;
                    }

                    // Raised before preparation so any save triggered during it does not re-enter
                    // the flow; cleared in finally.
                    _saveFlowRunning = true;
                    // An open parent assembly takes priority over the group segment typed into the
                    // dialog.
                    FirstSaveRegistrationContext registrationContext = parentContext ?? new FirstSaveRegistrationContext
                    {
                        DesignationGroupSegment = dialog.DesignationGroupSegment
                    };
                    PrepareFirstSaveResult result = _saveFlowService.PrepareFirstSaveAsync(
                            settings,
                            model,
                            fileName,
                            dialog.CadProductName,
                            registrationContext)
                        .GetAwaiter().GetResult();
                    // Only a newly registered document with a target path is redirected; an
                    // already registered result keeps the name the user chose.
                    if (!result.AlreadyRegistered && !string.IsNullOrWhiteSpace(result.TargetPath))
                    {
                        model.SetSaveAsFileName(result.TargetPath);
                        _workspaceWarningStatus = "Новый документ зарегистрирован в EVDATRA: " + Path.GetFileName(result.TargetPath);
                        AddinLogger.Log("First SaveAs redirected to workspace: " + result.TargetPath);
                    }
                }

                RefreshTaskPaneContext();
                return 0;
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnDocumentFileSaveAsNotify2 failed: " + ex);
                System.Windows.Forms.MessageBox.Show(
                    "Не удалось подготовить первое сохранение в EVDATRA: " + FormatFirstSaveError(ex),
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                _saveFlowRunning = false;
            }
        }

        /// <summary>
        /// Walks the open documents and returns the first other assembly that contains the target
        /// among its components and has both a positive product id and a code. The code comes from
        /// the stored designation, otherwise the file name, otherwise the title; a name must start
        /// with a three-dot code to count. Errors are logged and give null.
        /// </summary>
        private FirstSaveRegistrationContext ResolveFirstSaveParentContext(ModelDoc2 targetModel)
        {
            if (_swApp == null || _identityService == null || targetModel == null)
            {
                return null;
            }

            try
            {
                for (ModelDoc2 document = _swApp.IGetFirstDocument2(); document != null; document = document.IGetNext())
                {
                    if (!SameSolidWorksDocument(document, targetModel) &&
                        document.GetType() == (int)SWCONST.swDocumentTypes_e.swDocASSEMBLY &&
                        AssemblyContainsDocument(document, targetModel))
                    {
                        SolidWorksIdentity identity = _identityService.Read(document);
                        string parentCode = FirstNonEmpty(
                            _identityService.ReadCadDesignation(document),
                            ExtractCadCodeFromName(Path.GetFileNameWithoutExtension(document.GetPathName())),
                            ExtractCadCodeFromName(document.GetTitle()));
                        if (identity.ProductId.HasValue && identity.ProductId.Value > 0 && !string.IsNullOrWhiteSpace(parentCode))
                        {
                            return new FirstSaveRegistrationContext
                            {
                                ParentProductId = identity.ProductId,
                                ParentVariantId = identity.VariantId,
                                ParentCode = parentCode
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddinLogger.Log("ResolveFirstSaveParentContext failed: " + ex);
            }

            return null;
        }

        /// <summary>
        /// GetComponents(false) lists components at every level, not only the top-level ones.
        /// Components that return no model document are skipped.
        /// </summary>
        private static bool AssemblyContainsDocument(ModelDoc2 assemblyModel, ModelDoc2 targetModel)
        {
            object[] components = (assemblyModel as AssemblyDoc)?.GetComponents(false) as object[];
            foreach (object componentObject in components ?? new object[0])
            {
                Component2 component = componentObject as Component2;
                ModelDoc2 componentModel = component?.GetModelDoc2() as ModelDoc2;
                if (componentModel != null && SameSolidWorksDocument(componentModel, targetModel))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two saved documents match by path, ignoring case. If either is unsaved, COM identity
        /// decides: the IUnknown pointers of both objects are compared and then released in
        /// finally. Any marshalling failure counts as a mismatch.
        /// </summary>
        private static bool SameSolidWorksDocument(ModelDoc2 left, ModelDoc2 right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            string leftPath = left.GetPathName();
            string rightPath = right.GetPathName();
            if (!string.IsNullOrWhiteSpace(leftPath) && !string.IsNullOrWhiteSpace(rightPath))
            {
                return string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
            }

            IntPtr leftPtr = IntPtr.Zero;
            IntPtr rightPtr = IntPtr.Zero;
            try
            {
                leftPtr = Marshal.GetIUnknownForObject(left);
                rightPtr = Marshal.GetIUnknownForObject(right);
                return leftPtr == rightPtr;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (leftPtr != IntPtr.Zero)
                {
                    Marshal.Release(leftPtr);
                }

                if (rightPtr != IntPtr.Zero)
                {
                    Marshal.Release(rightPtr);
                }
            }
        }

        /// <summary>
        /// Takes the first space-separated word and accepts it only if it has at least three dots.
        /// 'AB.01.02.003 Frame' gives 'AB.01.02.003', while 'AB.01.002 Frame' gives empty.
        /// </summary>
        private static string ExtractCadCodeFromName(string name)
        {
            string safe = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(safe))
            {
                return string.Empty;
            }

            string first = safe.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            return first.Count(c => c == '.') >= 3 ? first : string.Empty;
        }

        /// <summary>
        /// Turns known server error codes from the response body into specific texts about the
        /// numbering policy, designation group, parent code, an exhausted group, or an unsupported
        /// document type. Other API errors and all non-API exceptions show their own message.
        /// </summary>
        private static string FormatFirstSaveError(Exception ex)
        {
            EvdatraApiException apiEx = ex as EvdatraApiException;
            if (apiEx == null)
            {
                return ex.Message;
            }

            string code = ExtractJsonString(apiEx.ResponseBody, "code");
            if (code == "cad_numbering_policy_required")
            {
                return "для активного проекта не настроена политика нумерации CAD.";
            }

            if (code == "cad_designation_group_required")
            {
                return "серверу нужна группа обозначений. Если документ создан вне сборки, укажите группу вручную.";
            }

            if (code == "cad_parent_code_invalid")
            {
                return "обозначение родительской сборки не соответствует политике проекта.";
            }

            if (code == "cad_designation_group_exhausted")
            {
                return "в выбранной группе закончились свободные обозначения.";
            }

            if (code == "cad_first_save_document_type_unsupported")
            {
                return "первое сохранение с выдачей обозначения поддержано только для деталей и сборок.";
            }

            return apiEx.Message;
        }

        /// <summary>
        /// Returns the named property only when it is a JSON string. A null body is treated as
        /// '{}', and invalid JSON or any other token type gives empty.
        /// </summary>
        private static string ExtractJsonString(string json, string propertyName)
        {
            try
            {
                Newtonsoft.Json.Linq.JToken token = Newtonsoft.Json.Linq.JObject.Parse(json ?? "{}").SelectToken(propertyName);
                return token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? token.Value<string>()
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// After a document with a server product id is saved, logs in if needed and uploads the
        /// file through the save-flow service. It updates the status lines and, when something was
        /// uploaded, the lock status with the file id and revision. A failure keeps the local save
        /// and shows a warning. Always returns 0.
        /// </summary>
        private int OnDocumentFileSavePostNotify(int saveType, string fileName)
        {
            if (_migrationRunning || _saveFlowRunning || _saveFlowService == null || _service == null)
            {
                return 0;
            }

            ModelDoc2 model = _swApp?.ActiveDoc as ModelDoc2;
            if (model == null)
            {
                return 0;
            }

            try
            {
                SolidWorksIdentity identity = _identityService?.Read(model);
                if (identity == null || identity.ProductId == null || identity.ProductId.Value <= 0)
                {
                    return 0;
                }

                if (!EnsureAuthorized())
                {
                    return 0;
                }

                PluginSettings settings = _service.LoadSettings();
                _saveFlowRunning = true;
                _cachedServerInfo = "Синхронизация сохранения EVDATRA...";
                RefreshTaskPaneContext();
                SolidWorksSaveFlowResult result = _saveFlowService.AfterSaveAsync(settings, model, fileName).GetAwaiter().GetResult();
                _cachedServerInfo = "Сохранение EVDATRA: " + result.Message;
                // The lock status line changes only when a file was actually uploaded.
                _lastLockStatus = result.Uploaded
                    ? "Save upload: fileId=" + result.FileId + ", revision=" + result.Revision
                    : _lastLockStatus;
                _workspaceWarningStatus = string.Empty;
                UpdateActiveWorkspaceContext(notifyUser: false);
                RefreshTaskPaneContext();
            }
            catch (Exception ex)
            {
                AddinLogger.Log("OnDocumentFileSavePostNotify failed: " + ex);
                _cachedServerInfo = "Ошибка сохранения EVDATRA: " + ex.Message;
                System.Windows.Forms.MessageBox.Show(
                    "Файл сохранен локально, но EVDATRA-синхронизация не завершилась: " + ex.Message,
                    PluginName,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                RefreshTaskPaneContext();
            }
            finally
            {
                _saveFlowRunning = false;
            }

            return 0;
        }

        /// <summary>
        /// Updates the context label for the active document. With an identity, it uses the
        /// matching catalog assembly, or a generic label plus a background project lookup. An
        /// unsaved document and a saved but unregistered one each get a warning. Errors are only
        /// logged.
        /// </summary>
        private void UpdateActiveWorkspaceContext(bool notifyUser)
        {
            try
            {
                ModelDoc2 active = _swApp?.ActiveDoc as ModelDoc2;
                if (active == null || _identityService == null)
                {
                    RefreshTaskPaneContext();
                    return;
                }

                string path = active?.GetPathName() ?? string.Empty;
                SolidWorksIdentity identity = _identityService.Read(active);
                if (identity?.ProductId.HasValue == true && identity.ProductId.Value > 0)
                {
                    _workspaceWarningStatus = string.Empty;
                    PluginCatalogItem item = FindCatalogItem(identity.ProductId.Value, identity.VariantId);
                    if (item != null)
                    {
                        _activeWorkspaceContext = BuildWorkspaceContextLabel(item, path);
                    }
                    else
                    {
                        _activeWorkspaceContext = "Рабочий контекст EVDATRA: " + Path.GetFileName(path);
                        BeginResolveProjectFromActiveIdentity(identity, path);
                    }
                }
                else if (string.IsNullOrWhiteSpace(path))
                {
                    _workspaceWarningStatus = "Новый документ еще не привязан к EVDATRA";
                }
                else
                {
                    _workspaceWarningStatus = "Модель вне EVDATRA workspace: " + Path.GetFileName(path) + ". Для добавления используйте кнопку \"Импорт\".";
                    if (notifyUser)
                    {
                        AddinLogger.Log("Unmanaged EVDATRA document opened: " + path);
                    }
                }

                RefreshTaskPaneContext();
            }
            catch (Exception ex)
            {
                AddinLogger.Log("UpdateActiveWorkspaceContext failed: " + ex);
            }
        }

        /// <summary>
        /// Finds the project of a registered document in the background when no project is active.
        /// It skips the lookup when unauthorized, when a lookup is already running, or when this
        /// product, variant and path were already tried. One matching project is stored, chosen and
        /// loaded; several give a shared-node label; none gives only a status line.
        /// </summary>
        private void BeginResolveProjectFromActiveIdentity(SolidWorksIdentity identity, string activePath)
        {
            if (_apiClient?.IsAuthorized != true || _cadClient == null || _service == null || identity == null || identity.ProductId == null || identity.ProductId <= 0)
            {
                return;
            }

            lock (_catalogLock)
            {
                if (_activeProjectItem != null && !string.IsNullOrWhiteSpace(_activeProjectItem.ProjectCode))
                {
                    return;
                }
            }

            // Example: product 42, no variant and an empty path give '42||'.
            string key = identity.ProductId.Value + "|" + (identity.VariantId?.ToString() ?? string.Empty) + "|" + (activePath ?? string.Empty);
            lock (_catalogLock)
            {
                if (_projectAutoResolveRunning || string.Equals(_lastProjectAutoResolveKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _projectAutoResolveRunning = true;
                _lastProjectAutoResolveKey = key;
                _cachedServerInfo = "Определение EVDATRA-проекта по активной модели...";
            }

            RefreshTaskPaneContext();
            Task.Run(() =>
            {
                try
                {
                    List<PluginCatalogItem> resolved = ResolveProjectsByIdentity(identity.ProductId.Value, identity.VariantId);
                    if (resolved.Count == 0)
                    {
                        lock (_catalogLock)
                        {
                            _cachedServerInfo = "EVDATRA identity найден, но проект не определен автоматически";
                        }
                        AddinLogger.Log("Project auto-resolve found no unique project. productId=" + identity.ProductId + " variantId=" + (identity.VariantId?.ToString() ?? "-") + " path=" + activePath);
                        return;
                    }

                    if (resolved.Count > 1)
                    {
                        string projects = string.Join(", ", resolved.Select(m => m.ProjectCode));
                        lock (_catalogLock)
                        {
                            _activeWorkspaceContext = "Общий EVDATRA-узел: " + Path.GetFileName(activePath) + ". Используется в проектах: " + projects;
                            _cachedServerInfo = "Общий узел в нескольких проектах: " + projects + ". Для BOM/импорта выберите рабочий проект.";
                        }
                        AddinLogger.Log("Project auto-resolve found shared document. projects=" + projects + " productId=" + identity.ProductId + " variantId=" + (identity.VariantId?.ToString() ?? "-") + " path=" + activePath);
                        return;
                    }

                    PluginCatalogItem match = resolved[0];
                    PluginSettings settings = _service.LoadSettings();
                    settings.ProjectCode = match.ProjectCode;
                    _service.SaveSettings(settings);
                    // Same state as a manual choice, so SelectActiveProject picks this project in
                    // the refresh below.
                    _projectSelectedThisSession = true;
                    _workspaceWarningStatus = string.Empty;
                    _activeWorkspaceContext = "Рабочий контекст EVDATRA: " + Path.GetFileName(activePath) + " (проект " + match.ProjectCode + ")";
                    _cachedServerInfo = "Автоматически выбран проект " + match.ProjectCode;
                    AddinLogger.Log("Project auto-resolved by active document. projectCode=" + match.ProjectCode + " productId=" + identity.ProductId + " variantId=" + (identity.VariantId?.ToString() ?? "-") + " path=" + activePath);
                    RefreshCatalogCore();
                }
                catch (Exception ex)
                {
                    lock (_catalogLock)
                    {
                        _cachedServerInfo = "Не удалось определить проект: " + ex.Message;
                    }
                    AddinLogger.Log("Project auto-resolve failed: " + ex);
                }
                finally
                {
                    lock (_catalogLock)
                    {
                        _projectAutoResolveRunning = false;
                    }
                    RefreshTaskPaneContext();
                }
            });
        }

        /// <summary>
        /// Maps each usage entry to a project item and keeps the first item per project code,
        /// ignoring case.
        /// </summary>
        private List<PluginCatalogItem> ResolveProjectsByIdentity(int productId, int? variantId)
        {
            PluginSettings settings = _service.LoadSettings();
            CadNodeUsageResponse usage = _cadClient.GetNodeUsageAsync(productId, variantId).GetAwaiter().GetResult();
            List<CadNodeUsageItem> items = usage?.Items ?? new List<CadNodeUsageItem>();
            return items
                .Select(item => MapNodeUsageProjectItem(settings, productId, variantId, item))
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.ProjectCode))
                .GroupBy(m => m.ProjectCode, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Project item for a node usage. The root product and variant fall back to the looked-up
        /// node. Files is 0 only when HasModelFile is false and 1 otherwise, and IsLocal comes from
        /// the manifest lookup.
        /// </summary>
        private PluginCatalogItem MapNodeUsageProjectItem(PluginSettings settings, int productId, int? variantId, CadNodeUsageItem usage)
        {
            if (usage == null || string.IsNullOrWhiteSpace(usage.ProjectCode))
            {
                return null;
            }

            string projectCode = usage.ProjectCode.Trim();
            string title = FirstNonEmpty(usage.ProjectTitle, usage.RootTitle, projectCode);
            return new PluginCatalogItem
            {
                Key = BuildProjectKey(projectCode),
                ItemType = "project",
                ProjectCode = projectCode,
                ProjectTitle = usage.ProjectTitle,
                ProductId = usage.RootProductId ?? productId,
                VariantId = usage.RootVariantId ?? variantId,
                ProductName = title,
                Files = usage.HasModelFile == false ? 0 : 1,
                IsProjectRoot = true,
                DisplayInCatalog = usage.DisplayInCatalog,
                RootProductId = usage.RootProductId,
                RootVariantId = usage.RootVariantId,
                ParentProductId = usage.ParentProductId,
                ParentVariantId = usage.ParentVariantId,
                Depth = usage.Depth,
                HasModelFile = usage.HasModelFile,
                IsLocal = !string.IsNullOrWhiteSpace(FindLocalRootAssembly(
                    settings,
                    projectCode,
                    usage.RootProductId ?? productId,
                    usage.RootVariantId ?? variantId))
            };
        }

        /// <summary>
        /// Searches only the active project's assemblies, under the lock.
        /// </summary>
        private PluginCatalogItem FindCatalogItem(int productId, int? variantId)
        {
            lock (_catalogLock)
            {
                return _catalogItems.FirstOrDefault(i => CatalogIdentityMatches(i.ProductId, i.VariantId, productId, variantId));
            }
        }

        /// <summary>
        /// A null variant matches any item variant; otherwise SameVariant decides.
        /// </summary>
        private static bool CatalogIdentityMatches(int itemProductId, int? itemVariantId, int productId, int? variantId)
        {
            return itemProductId == productId &&
                   (!variantId.HasValue || SameVariant(itemVariantId, variantId));
        }
    }
}
