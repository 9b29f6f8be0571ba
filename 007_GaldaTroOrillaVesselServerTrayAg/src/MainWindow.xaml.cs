/*
 * Runs a tray-resident WPF window for the vessel mail server. The constructor first enforces a
 * single instance, then creates a notify icon and three dispatcher timers. While the window is
 * hidden, a 2-second timer polls background status and raises balloon tips. Showing the window
 * swaps that timer for a 1-second one, which refreshes buttons, progress, the message list and the
 * status bar from TrayAgentServiceClient. Every service call opens its own client in a using
 * block, and _syncRoot serializes the two status paths. A normal close only hides the window; a
 * real close happens when the app is stopping or left Ctrl is held.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.ServiceModel;
using FrameworkClasses.Helpers;
using Microsoft.Win32;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Vessel.Server.Handlers;

using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Timer = System.Windows.Threading.DispatcherTimer;
using Point = System.Windows.Point;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;




namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
  using Settings = GaldaTro.Orilla.Vessel.Server.Handlers.Settings;
  public partial class MainWindow : IDisposable
  {
    /// <summary>
    /// Set in Window_Closing. Once true, OpenMainWindow no longer reopens the window. The closing
    /// path then stops the news timer and hides the tray icon instead of cancelling the close.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// False only until the first CenterAndAutosizeForm call, which the constructor makes to hide
    /// the window. Every later call sees it as true.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Stays null when the single-instance check fails, because the constructor returns before
    /// creating it; Dispose tests for that.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    private readonly Timer _newsItemTimer;

    /// <summary>
    /// Foreground refresh. CenterAndAutosizeForm starts it when the window is shown, and
    /// Window_Closing stops it.
    /// </summary>
    private readonly Timer _serverStatusTimer;
    /// <summary>
    /// Runs while the window is hidden and only raises balloon tips. It is stopped whenever the
    /// window is shown and restarted when the window is hidden, so the two status timers never run
    /// together.
    /// </summary>
    private readonly Timer _backgroundServerStatusTimer;
    /// <summary>
    /// All three intervals are in seconds; the constructor passes each to TimeSpan.FromSeconds.
    /// </summary>
    private const int BackgroundStatusUpdateInterval = 2;
    private const int StatusUpdateInterval = 1;
    private const int NewsItemInterval = 60;

    private GenericTextWindow _fileTransferStatisticsWindow;
    private GenericTextWindow _mailboxStatisticsWindow;
    private GenericTextWindow _queueStatisticsWindow;

    /// <summary>
    /// Categories allowed in the message list. Null means no category filtering, since every filter
    /// check tests for null first. Loaded from settings in OpenAboutWindow and replaced by the
    /// filter dialog.
    /// </summary>
    private string[] _categoryFilter;
    /// <summary>
    /// Lowest level shown in the list; lower levels are skipped or removed. Debug when debug
    /// messages are enabled, otherwise Information.
    /// </summary>
    private MessageLevel _messageLevel;
    private bool _autoScroll = true;

    /// <summary>
    /// Kept for the life of the window. Dispose unlocks it only when _hasLock says this instance
    /// acquired it.
    /// </summary>
    private MultiEntranceMutex _mutex;
    private bool _hasLock;
    /// <summary>
    /// Number of consecutive failed GetServerStatus calls; any success resets it to zero.
    /// </summary>
    private int _failedServerStatusRequests;
    /// <summary>
    /// Set by OpenMainWindow so that the Activated event raised by showing the window is ignored
    /// exactly once.
    /// </summary>
    private bool _skipActivation;
    /// <summary>
    /// Serializes UpdateServerStatus and the background tick, which both call the service and share
    /// the status fields.
    /// </summary>
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Last status received, or null after five failed requests in a row. UpdateServerMessages and
    /// the status indicator button read it.
    /// </summary>
    private VesselServerStatus _lastVesselServerStatus;
    /// <summary>
    /// True only while the most recently pressed key was left Ctrl. A close with it set becomes a
    /// full exit.
    /// </summary>
    private bool _leftCtrlDown;

    /// <summary>
    /// Settings loaded by OpenAboutWindow and handed to the About window.
    /// </summary>
    private Settings _settings;

    // main menu
    public const int WM_SYSCOMMAND = 0x112;
    /// <summary>
    /// InsertMenu flags: BYPOSITION makes the position argument an index, and SEPARATOR adds a line
    /// without text.
    /// </summary>
    public const int MF_SEPARATOR = 0x800;
    public const int MF_BYPOSITION = 0x400;
    /// <summary>
    /// Command id given to the added About item; WndProc matches WM_SYSCOMMAND against it.
    /// </summary>
    public const int _AboutSysMenuID = 1001;

    [DllImport("user32.dll")]
    extern static IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("user32.dll")]
    static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIDNewItem, string lpNewItem);
    static readonly int SW_SHOW = 1;

    /// <summary>
    /// Brings the main window of every other process with the same name to the front and shows it.
    /// The current process is skipped by comparing process ids.
    /// </summary>
    private static void ActivateApp(string processName)
    {            
      foreach (var p in Process.GetProcessesByName(processName))
      {
        if (p.Id != Process.GetCurrentProcess().Id)
        {
          NativeMethods.SetForegroundWindow(p.MainWindowHandle);
          NativeMethods.ShowWindow(p.MainWindowHandle.ToInt32(), SW_SHOW);
        }
      }
    }

    /// <summary>
    /// The order of steps matters. The mutex check comes first, so a second instance shuts down
    /// before creating a tray icon or timers. The final CenterAndAutosizeForm(false) only hides the
    /// window, because it is the first call.
    /// </summary>
    public MainWindow()
    {            
      // Make sure only one tray agent is running
      _mutex = new MultiEntranceMutex();
      // Waits up to one second for the lock. On failure, the running instance is raised and this
      // one shuts down. The early return leaves the readonly tray icon and timer fields null.
      if (!_mutex.Lock(TimeSpan.FromSeconds(1)))
      {
        // Activate the other app instance
        ActivateApp(Process.GetCurrentProcess().ProcessName);

        Application.Current.Shutdown();
        return;
      }
      _hasLock = true;

      try
      {
        InitializeComponent();
      }
      catch (Exception)
      {
        // The InitializeComponent will throw an error if launched while the service is or will be stopping...
      }

      // Hide progress message
      LabelProgress.Visibility = System.Windows.Visibility.Hidden;

      // Update positioning
      SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
      // The system-menu About entry is added in Loaded, because GetSystemMenu and the message hook
      // need the window handle.
      Loaded += MainWindow_Loaded;

      // Show traybar icon
      var openMainWindowMenuItem = new System.Windows.Forms.MenuItem
      {
        Text = "Open...",
        DefaultItem = true
      };
      // The Open entry, the icon double-click and a balloon-tip click all lead to OpenMainWindow.
      openMainWindowMenuItem.Click += delegate { OpenMainWindow(); };

      var aboutMenuItem = new System.Windows.Forms.MenuItem
      {
        Text = "About..."
      };
      aboutMenuItem.Click += delegate { OpenAboutWindow(); };


      Icon notifyIcon;
      // The name must match the embedded icon's full manifest resource name. The stream is needed
      // only while the Icon is being constructed, so it is disposed right after.
      using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(
        "GaldaTro.Orilla.Vessel.Server.TrayAgent.OrillaMail.ico"))
      {
        notifyIcon = new Icon(s);
      }


      _trayIcon = new System.Windows.Forms.NotifyIcon
      {
        Text = "Open Orilla Mail",
        Icon = notifyIcon,
        ContextMenu = new System.Windows.Forms.ContextMenu
        {
          MenuItems =
          {
            openMainWindowMenuItem,
            aboutMenuItem          
          }
        }
      };

      _trayIcon.DoubleClick += trayIcon_DoubleClick;
      // Clicking any balloon, including the error and warning tips from the background timer,
      // opens the main window.
      _trayIcon.BalloonTipClicked += trayIcon_DoubleClick;
      _trayIcon.Visible = true;             

      _trayIcon.ShowBalloonTip(10000, "Orilla Mail",
          "Tray Agent has started. You may access Orilla Mail by double-clicking on the icon in the notification bar.",
          System.Windows.Forms.ToolTipIcon.Info);

     

      // News items
      _newsItemTimer = new Timer { Interval = TimeSpan.FromSeconds(NewsItemInterval) };
      // Every 60 seconds the settings are fetched again, and each news item is offered to
      // NewsItemInfos.ShouldShow.
      _newsItemTimer.Tick += delegate { ShowNewNewsItems(); };
      _newsItemTimer.Start();

      // Server info update
      _serverStatusTimer = new Timer { Interval = TimeSpan.FromSeconds(StatusUpdateInterval) };
      // Not started here; it starts only when CenterAndAutosizeForm shows the window.
      _serverStatusTimer.Tick += delegate { UpdateServerStatus(); };


      // Background Server info update
      _backgroundServerStatusTimer = new Timer { Interval = TimeSpan.FromSeconds(BackgroundStatusUpdateInterval) };
      _backgroundServerStatusTimer.Tick += BackgroundServerStatusTimerOnTick;
      _backgroundServerStatusTimer.Start();

      // Show news item (at a later time)
      Task.Factory.StartNew(() =>
      {
        // Wait a few seconds before showing the first news items
        Thread.Sleep(4000);
        // This first call runs on a background task, four seconds after startup, not on the
        // dispatcher.
        ShowNewNewsItems();
      });

      // As the first call, this only sets _initialized and hides the window.
      CenterAndAutosizeForm(false);
    }

    /// <summary>
    /// Background notification rule, traced by setting. With the setting Warning, both Error and
    /// Warning server levels raise a balloon. With Error, only an Error level does. Disabled
    /// returns before contacting the service, and any other setting raises nothing. Any exception,
    /// including a service failure, is written to the console and ends this tick; the timer keeps
    /// running.
    /// </summary>
    private void BackgroundServerStatusTimerOnTick(object sender, System.EventArgs e)
    {
      lock (_syncRoot)
      {
        try
        {
          if (TrayAgentSettings.Instance.NotificationLevel == TrayAgentSettings.TrayNotificationLevel.Disabled)
            return;

          TrayAgentSettings.TrayNotificationLevel notificationLevel =
            TrayAgentSettings.Instance.NotificationLevel;

          using (TrayAgentServiceClient client = new TrayAgentServiceClient())
          {
            //retrieve Server status 
            VesselServerBackgroundStatus serverBackgroundStatus = client.GetServerBackgroundStatus();

            if (serverBackgroundStatus.HighestNewTrayMessageLevel ==
                MessageLevel.Error)
            {
              //notify agent at all times when NotificationLevel is somewhere between Warning and Error
              if (notificationLevel == TrayAgentSettings.TrayNotificationLevel.Warning ||
                  notificationLevel == TrayAgentSettings.TrayNotificationLevel.Error)
              {
                string text = "Vessel Server has ran into an error";

                _trayIcon.ShowBalloonTip(10000, "Orilla Mail", text, System.Windows.Forms.ToolTipIcon.Error);
              }
            }

            // A Warning level is reported only when the setting is exactly Warning; with the
            // setting Error it is ignored.
            if ((serverBackgroundStatus.HighestNewTrayMessageLevel == MessageLevel.Warning) &&
                (notificationLevel == TrayAgentSettings.TrayNotificationLevel.Warning) )
            {
              string text = "Vessel Server has ran into a warning";

              _trayIcon.ShowBalloonTip(10000, "Orilla Mail", text, System.Windows.Forms.ToolTipIcon.Warning);
            }
          }
        }
        catch (Exception exception)
        {
          Console.WriteLine($"BackgroundServerStatusTimerOnTick exception[{exception}]");
        }
      }
     }

    /// <summary>
    /// Runs on a background task because it keeps retrying, every 100 ms, until the service
    /// answers. Besides the About info, it loads the category filter, message level and auto-scroll
    /// flag into the fields and the context menu checks. So opening About also refreshes those
    /// local settings.
    /// </summary>
    private void OpenAboutWindow()
    {
      Task.Factory.StartNew(() =>
      {
        bool serverIsRunning = false;
        // This loop retries every 100 ms until the settings can be read. It posts an About window
        // only on the pass where the settings were read.
        while (!serverIsRunning)
        {
          try
          {
            // Try to get the settings, because the configuration is needed to show the About window
            using (TrayAgentServiceClient client = new TrayAgentServiceClient())
            {
              _settings = client.GetSettings();
              _categoryFilter = _settings.CategoryFilter;
              _messageLevel = _settings.ShowDebugMessages ? MessageLevel.Debug : MessageLevel.Information;

              // The menu items belong to the UI thread, so their IsChecked is set through their
              // dispatcher with a blocking Invoke.
              ListBoxContextMenuShowDebugMessages.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(() =>
              {
                ListBoxContextMenuShowDebugMessages.IsChecked = _settings.ShowDebugMessages;
              }));

              _autoScroll = _settings.AutoScroll;
              ListBoxContextMenuAutoScroll.Dispatcher?.Invoke(DispatcherPriority.Normal, new Action(() =>
              {
                ListBoxContextMenuAutoScroll.IsChecked = _settings.AutoScroll;
              }));


              // If this throws, serverIsRunning stays false and the catch below waits before the
              // next attempt.
              AboutInfoHelper.SaveAboutInfo(_settings.Configuration.AboutInfo);
              serverIsRunning = true;
            }
          }
          catch
          {
            Thread.Sleep(100);
          }

          if (!serverIsRunning)
            continue;

          // Show the About window (on the main thread)
          Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
          {
            // The About window gets this window as owner only when this window is loaded;
            // otherwise it gets null.
            AboutInfoHelper.ShowAboutWindow(_settings, IsLoaded ? this : null);
          }));
        }
      });
    }

    /// <summary>
    /// Called by the 1-second timer and once each time the window is shown. It fetches the status,
    /// tolerates short outages, and then sets the connection button, status indicator, progress
    /// bar, message list and status bar from one status object.
    /// </summary>
    private void UpdateServerStatus()
    {
      lock (_syncRoot)
      {
        using (var client = new TrayAgentServiceClient())
        {
          try
          {
            _lastVesselServerStatus = client.GetServerStatus();
            _failedServerStatusRequests = 0;
          }
          catch (Exception)
          {
            // Allow some failures in a row (to prevent flickering of the status bar)
            _failedServerStatusRequests++;
            // Example: if calls 1 to 4 in a row fail, the previous status and the UI stay as they
            // were. The fifth failure sets the status to null, and the block below shows the
            // Unknown state. One success resets the count.
            if (_failedServerStatusRequests < 5) return;

            // Unable to communicate with server; show error state
            _lastVesselServerStatus = null;
          }
        }

        // Unknown state: the connect button is disabled, progress is cleared, and every count item
        // in the status bar is hidden, but Last updated keeps its old text.
        if (_lastVesselServerStatus == null)
        {
          ButtonConnectDisconnect.IsEnabled = false;
          ButtonConnectionStatus.Content = "Status: Unknown";
          ButtonConnectionStatus.Tag = "NotConnected";
          ButtonStatusIndicator.Content = "Unknown";
          ButtonStatusIndicator.Tag = "Unknown";
          Progressbar.Value = 0;
          LabelProgress.Content = null;
          LabelProgress.Visibility = System.Windows.Visibility.Hidden;

          // Status bar
          StatusBarItemInQueue.Visibility = System.Windows.Visibility.Hidden;
          StatusBarItemOutQueue.Visibility = System.Windows.Visibility.Hidden;
          StatusBarItemHoldQueue.Visibility = System.Windows.Visibility.Hidden;
          StatusBarItemMailboxes.Visibility = System.Windows.Visibility.Hidden;
          StatusBarItemInboxes.Visibility = System.Windows.Visibility.Hidden;
          StatusBarItemMessages.Visibility = System.Windows.Visibility.Hidden;

          return;
        }


   

        // Backup mode takes priority over the connection state. The button is disabled and shows
        // Connect, and the status indicator keeps its previous content because this branch does
        // not set it.
        if (_lastVesselServerStatus.BackupModeActive)
        {
          ButtonConnectDisconnect.IsEnabled = false;
          ButtonConnectDisconnect.Content = "Connect";
          ButtonConnectDisconnect.Tag = "Connect";
          ButtonConnectionStatus.Content = "Status: Backup Mode";
          ButtonConnectionStatus.Tag = "NotConnected";
        }
        else
        {
          // Connect/disconnect button
          if (_lastVesselServerStatus.ConnectedToShoreServer)
          {
            ButtonConnectDisconnect.Content = "Disconnect";
            ButtonConnectDisconnect.Tag = "Disconnect";
            ButtonConnectionStatus.Tag = "Connected";
            if (_lastVesselServerStatus.PendingDisconnectRequest)
            {
              ButtonConnectDisconnect.IsEnabled = false;
              ButtonConnectionStatus.Content = "Status: Disconnecting";
            }
            else
            {
              ButtonConnectDisconnect.IsEnabled = true;
              ButtonConnectionStatus.Content = "Status: Connected";
            }
          }
          else
          {
            ButtonConnectDisconnect.Content = "Connect";
            ButtonConnectDisconnect.Tag = "Connect";
            ButtonConnectionStatus.Tag = "NotConnected";
            if (_lastVesselServerStatus.PendingConnectRequest)
            {
              ButtonConnectDisconnect.IsEnabled = false;
              ButtonConnectionStatus.Content = "Status: Connecting";
            }
            else
            {
              ButtonConnectDisconnect.IsEnabled = true;
              ButtonConnectionStatus.Content = "Status: Disconnected";
            }
          }

          // Status indicator
          if ((_lastVesselServerStatus.WasLastShoreServerConnectionSuccessful == null) ||
              (_lastVesselServerStatus.WasLastApiConnectionSuccessful == null))
          {
            ButtonStatusIndicator.Content = "Unknown";
            ButtonStatusIndicator.Tag = "Unknown";
          }
          else
          {
            if (_lastVesselServerStatus.WasLastShoreServerConnectionSuccessful.Value)
            {
              if (_lastVesselServerStatus.WasLastApiConnectionSuccessful.Value)
              {
                ButtonStatusIndicator.Content = "Success";
                ButtonStatusIndicator.Tag = "Success";
              }
              else
              {
                ButtonStatusIndicator.Content = "Warning";
                ButtonStatusIndicator.Tag = "Warning";
              }
            }
            else
            {
              ButtonStatusIndicator.Content = "Error";
              ButtonStatusIndicator.Tag = "Error";
            }
          }
        }
        // Progress bar
        Progressbar.Maximum = _lastVesselServerStatus.ProgressMaximum ?? double.MaxValue;
        Progressbar.Value = _lastVesselServerStatus.ProgressValue ?? 0;
        LabelProgress.Content = _lastVesselServerStatus.ProgressMessage;
        LabelProgress.Visibility = (_lastVesselServerStatus.ProgressMessage != null) ? Visibility.Visible : Visibility.Hidden;

        // Server status messages
        UpdateServerMessages();

        // Status bar
        StatusBarItemLastUpdated.Content = string.Format("Last updated: {0}", _lastVesselServerStatus.ServerTimeUtc.ToLocalTime());
        // Pluralization example: 1 gives "In queue: 1 message", while 0 or 3 give "In queue: 0
        // messages" or "3 messages".
        StatusBarItemInQueue.Content = (_lastVesselServerStatus.ItemsInInQueue == null)
          ? "In queue: unknown"
          : string.Format("In queue: {0} message{1}", _lastVesselServerStatus.ItemsInInQueue, (_lastVesselServerStatus.ItemsInInQueue == 1) ? "" : "s");
        if ((_lastVesselServerStatus.ItemsInNormalOutQueue == null) || (_lastVesselServerStatus.ItemsInPriorityOutQueue == null))
        {
          StatusBarItemOutQueue.Content = "Out queue: unknown";
        }
        else
        {
          // The out queue shows normal plus priority, so 2 and 1 give "Out queue: 3 messages". It
          // shows unknown if either count is null.
          int? itemsInOutQueue = _lastVesselServerStatus.ItemsInNormalOutQueue + _lastVesselServerStatus.ItemsInPriorityOutQueue;
          StatusBarItemOutQueue.Content = string.Format("Out queue: {0} message{1}", itemsInOutQueue, (itemsInOutQueue == 1) ? "" : "s");
        }
        StatusBarItemHoldQueue.Content = (_lastVesselServerStatus.ItemsInHoldQueue == null)
          ? "Hold queue: unknown"
          : string.Format("Hold queue: {0} message{1}", _lastVesselServerStatus.ItemsInHoldQueue, (_lastVesselServerStatus.ItemsInHoldQueue == 1) ? "" : "s");
        StatusBarItemMailboxes.Content = (_lastVesselServerStatus.MailboxCount == null) ? "Mailboxes: unknown" : string.Format("Mailboxes: {0}", _lastVesselServerStatus.MailboxCount.Value);
        StatusBarItemInboxes.Content = (_lastVesselServerStatus.InboxCount == null) ? "Inboxes: unknown" : string.Format("Inboxes: {0}", _lastVesselServerStatus.InboxCount.Value);
        StatusBarItemMessages.Content = (_lastVesselServerStatus.TotalMessageCount == null) ? "Messages: unknown" : string.Format("Messages: {0}", _lastVesselServerStatus.TotalMessageCount.Value);
        StatusBarItemInQueue.Visibility = System.Windows.Visibility.Visible;
        StatusBarItemOutQueue.Visibility = System.Windows.Visibility.Visible;
        StatusBarItemHoldQueue.Visibility = System.Windows.Visibility.Visible;
        StatusBarItemMailboxes.Visibility = System.Windows.Visibility.Visible;
        StatusBarItemInboxes.Visibility = System.Windows.Visibility.Visible;
        StatusBarItemMessages.Visibility = System.Windows.Visibility.Visible;
      }
    }

    /// <summary>
    /// Reconciles the list with the latest status instead of rebuilding it. Items no longer wanted
    /// are removed, new ones are inserted in time order, and the view auto-scrolls if enabled. The
    /// filter and level handlers also call it, so their changes apply at once without waiting for a
    /// poll; with no status yet, it does nothing.
    /// </summary>
    private void UpdateServerMessages()
    {
      var status = _lastVesselServerStatus;
      if (status == null) return;

      // Remove messages
      var oldMessages = ListBoxMessages.Items.Cast<ServerMessage>().ToDictionary(sm => sm.Id, sm => sm);
      foreach (var item in oldMessages)
      {
        // Guid.Empty marks the locally added older-messages note, which this loop never removes.
        if (item.Key == Guid.Empty) continue;
        bool remove = false;
        // Removal reasons accumulate: the server no longer lists the message, its category is
        // filtered out, or its level is below the threshold.
        remove |= status.Messages.All(m => m.Id != item.Key);
        remove |= _categoryFilter != null && !_categoryFilter.Contains(item.Value.Category);
        remove |= item.Value.Level < _messageLevel;
        if (remove) ListBoxMessages.Items.Remove(item.Value);
      }

      // Add new messages
      foreach (var serverMessage in status.Messages)
      {
        if (_categoryFilter != null && !_categoryFilter.Contains(serverMessage.Category)) continue;
        if (serverMessage.Level < _messageLevel) continue;
        if (oldMessages.Keys.Any(id => id == serverMessage.Id)) continue;

        // Find place to insert
        int i;
        // Finds the first item whose time stamp is not earlier than the new one and inserts before
        // it, keeping ascending order. Example: with items at 10:00 and 10:05, a message at 10:03
        // stops at i = 1 and lands between them. A message at exactly 10:05 also stops at i = 1,
        // before the existing one.
        for (i = 0; i < ListBoxMessages.Items.Count; i++)
        {
          if (serverMessage.TimeStamp > ((ServerMessage)ListBoxMessages.Items[i]).TimeStamp)
          {
            continue;
          }
          break;
        }

        // Insert server message item
        ListBoxMessages.Items.Insert(i, serverMessage);
      }

      // Add deleted message info
      if (status.OlderMessagesDeleted)
      {
        // The note is added at most once, only when no Guid.Empty item was already shown. It
        // always goes to index 0, whatever its time stamp.
        if (oldMessages.Keys.All(id => id != Guid.Empty))
        {
          ListBoxMessages.Items.Insert(0, new ServerMessage
          {
            Id = Guid.Empty,
            TimeStamp = DateTime.UtcNow,
            Level = MessageLevel.Information,
            Category = "General",
            Text = "Note: Older messages have been automatically deleted."
          });
        }
      }


      // Scroll to bottom
      if ((ListBoxMessages.Items.Count > 0) &&
          _autoScroll)
      {
        object lastItem = ListBoxMessages.Items[ListBoxMessages.Items.Count - 1];
        ListBoxMessages.ScrollIntoView(lastItem);
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      // The finalizer has nothing of its own to release, so it is suppressed after explicit
      // disposal.
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // Only the explicit Dispose path releases the mutex and the tray icon; the finalizer passes
      // false, which does nothing.
      if (disposing)
      {
        // Dispose unmanaged resources
        if (_mutex != null)
        {
          if (_hasLock) _mutex.Unlock();
          _hasLock = false;

          _mutex.Dispose();
          // Clearing the field makes a second Dispose skip the mutex block.
          _mutex = null;
        }

        if (_trayIcon != null)
        {
          _trayIcon.Dispose();
        }
      }
    }

    ~MainWindow()
    {
      Dispose(false);
    }

    #endregion

    private void trayIcon_DoubleClick(object sender, System.EventArgs e)
    {
      OpenMainWindow();
    }

    private void OpenMainWindow()
    {
      if (!_closing)
      {
        // The window is shown here, so its Activated event is marked to be skipped.
        _skipActivation = true;
        CenterAndAutosizeForm(true);
      }
    }

    private void SystemEvents_DisplaySettingsChanged(object sender, System.EventArgs e)
    {
      CenterAndAutosizeForm(false);
    }

    private void Window_Activated(object sender, System.EventArgs e)
    {
      if (_skipActivation)
      {
        _skipActivation = false;
        return;
      }

      CenterAndAutosizeForm(false);
    }

    /// <summary>
    /// Only a true argument changes anything after initialization; a false call returns once the
    /// initialization flag is set. On the first call it just hides the window.
    /// </summary>
    private void CenterAndAutosizeForm(bool showWindow)
    {
      if (!_initialized)
      {
        _initialized = true;
        Hide();
        return;
      }


      if (showWindow)
      {
        //close the splash screen if present
        ((App)Application.Current).CloseSplashScreen();

        //close the about window if present
        if (AboutWindow.Instance != null && AboutWindow.Instance.IsVisible)
          AboutWindow.Instance.Close();

        // Refreshes once before showing, so the window opens with current data instead of waiting
        // a second for the timer. The timers are swapped so only the foreground poll runs while
        // the window is visible.
        UpdateServerStatus();
        _serverStatusTimer.Start();
        _backgroundServerStatusTimer.Stop();

        Show();

        //this show window might be called upon a request of a new instance to show the window, when the window is minimized then no 'Activated' event will be fired
        if (WindowState == WindowState.Minimized)
        {
          //to prevent the use to keep clicking the tray icon (multiple instances), set the window state to normal
          WindowState = WindowState.Normal;
        } 
        else
        {
          Activate();
          Focus();
        }
      }
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      CenterAndAutosizeForm(false);
    }

    /// <summary>
    /// Decides between a real exit and hiding to the tray. The foreground timer stops in both
    /// cases.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // Stop everything if the close event was initiated by the tray icons 'Exit' menu item
      _closing = ((App)Application.Current).Stopping || _leftCtrlDown;

      // Stop the status timer when the window is closed
      _serverStatusTimer?.Stop();

      // Full exit: the close is not cancelled, the news timer stops and the tray icon disappears.
      if (_closing)
      {
        // Stop the news timer
        _newsItemTimer?.Stop();

        // Remove tray icon 
        _trayIcon.Visible = false;
      }
      else
      {
        // Retrieve new background Vessel Server status
        //otherwise the status might have been outdated if a new Tray Agent window is opened
        try
        {
          using (TrayAgentServiceClient client = new TrayAgentServiceClient())
          {
            // The returned status is discarded; only the call itself is made here. Failures are
            // ignored.
            client.GetServerBackgroundStatus();
          }
        }
        catch (Exception)
        {
          // Ignore errors
        }

        // Start the background Vessel Server status timer when the window is closed
        _backgroundServerStatusTimer?.Start();

        // Cancelling turns the close into a hide, keeping this window object for the next
        // OpenMainWindow. Any open statistics windows are closed with it.
        e.Cancel = true;
        Hide();

        // Close statistics windows, if needed
        _fileTransferStatisticsWindow?.Close();
        _mailboxStatisticsWindow?.Close();
        _queueStatisticsWindow?.Close();
      }
    }

    // Updates the server settings, as defined by the callback
    private void ChangeSettings(Action<Settings> updateCallback)
    {
      // Fetches fresh settings so that only the property changed by the callback differs from the
      // server copy. Any failure is swallowed, while the local field the caller already changed
      // keeps its new value.
      try
      {
        using (var client = new TrayAgentServiceClient())
        {
          Settings settings = client.GetSettings();
          updateCallback.Invoke(settings);
          client.UpdateSettings(settings);
        }
      }
      catch
      {
        // Ignore errors
      }
    }

    /// <summary>
    /// Returns null after showing an error box. A missing endpoint gets a specific message; any
    /// other error shows its text. Callers must check for null.
    /// </summary>
    private Settings GetSettings()
    {
      using (var client = new TrayAgentServiceClient())
      {
        try
        {
          return client.GetSettings();
        }
        catch (EndpointNotFoundException)
        {
          MessageBox.Show(this, "Unable to get the settings from Vessel Server. Please make sure the server is running and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
          MessageBox.Show(this, string.Format("An error occurred while trying to get the Vessel Server settings:\r\n{0}", ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return null;
      }
    }

    /// <summary>
    /// Failing to reach the service silently skips this round. Each news item that should show
    /// opens as a modal dialog, so later items wait until the earlier ones are closed.
    /// </summary>
    private void ShowNewNewsItems()
    {
      Settings settings;

      using (var client = new TrayAgentServiceClient())
      {
        try
        {
          settings = client.GetSettings();
        }
        catch (Exception)
        {
          return;
        }
      }

      // Go through all news items, to see if there is a new one to show
      var newsItems = settings.Configuration.NewsItems;
      if (newsItems != null)
      {
        foreach (var newsItem in newsItems)
        {

          if (NewsItemInfos.Instance.ShouldShow(newsItem))
            ShowNewsItem(newsItem);
        }
      }
    }

    #region UI events
    private void ButtonSettings_Click_1(object sender, RoutedEventArgs e)
    {
      var settings = GetSettings();
      if (settings != null)
      {
        // The JSON round trip copies the configuration, so the dialog edits a separate object
        // rather than the one just fetched. The other settings values are passed as they are.
        var settingsWindow = new SettingsWindow(new Settings(
            SerializationHelpers.FromJson<OrillaVesselServerConfiguration>(SerializationHelpers.ToJson(settings.Configuration, false)),
            settings.TerminalProfileId,
            settings.CategoryFilter, settings.ShowDebugMessages, settings.AutoScroll, settings.BackupModeActive));
        settingsWindow.Owner = this;
        settingsWindow.ShowDialog();
      }
    }

    private void ButtonConnectDisconnect_Click_1(object sender, RoutedEventArgs e)
    {
      // The Tag comes from UpdateServerStatus; any value other than "Connect" is treated as a
      // disconnect request.
      var connect = (string) ButtonConnectDisconnect.Tag == "Connect";

      using (var client = new TrayAgentServiceClient())
      {
        try
        {
          // Check if in backup mode
          var settings = client.GetSettings();
          // Backup mode is checked against freshly fetched settings; in that case the button is
          // only disabled and no request is sent.
          if (settings.BackupModeActive)
          {
            ButtonConnectDisconnect.IsEnabled = false;
            return;
          }

          // Perform action
          if (connect)
          {
            // The button is disabled before the request. A later status poll re-enables it once
            // the server reports no pending request.
            ButtonConnectDisconnect.IsEnabled = false;
            ButtonConnectionStatus.Content = "Status: Connecting";
            client.Connect();
          }
          else
          {
            ButtonConnectDisconnect.IsEnabled = false;
            ButtonConnectionStatus.Content = "Status: Disconnecting";
            client.Disconnect();
          }
        }
        catch (FaultException ex)
        {
          MessageBox.Show(this,
            ex.Message,
            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
          MessageBox.Show(this,
            string.Format("An error occurred while trying to request Vessel Server to {0} Shore Server:\r\n\r\n{1}", connect ? "connect to" : "disconnect from", ex.Message),
            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    /// <summary>
    /// Explains the indicator in more detail than its colour. No status means the service is
    /// unreachable. A null shore result means no attempt yet. Otherwise the message combines the
    /// shore and API results, where a null API result is simply not mentioned.
    /// </summary>
    private void ButtonStatusIndicator_Click(object sender, RoutedEventArgs e)
    {
      if (_lastVesselServerStatus == null)
      {
        MessageBox.Show(this, "Could not communicate with Vessel Server.\r\n\r\nPlease make sure the Windows service or console server is running.",
          "Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (_lastVesselServerStatus.WasLastShoreServerConnectionSuccessful == null)
      {
        MessageBox.Show(this, "Vessel Server has not tried to connect with Shore Server yet.",
          "Connection", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }

      if (_lastVesselServerStatus.WasLastShoreServerConnectionSuccessful.Value)
      {
        if (_lastVesselServerStatus.WasLastApiConnectionSuccessful == null)
        {
          MessageBox.Show(this, "Vessel Server could successfully connect to\r\nShore Server.",
            "Connection", MessageBoxButton.OK, MessageBoxImage.Information);
          return;
        }

        if (_lastVesselServerStatus.WasLastApiConnectionSuccessful.Value)
        {
          MessageBox.Show(this, "Vessel Server could successfully connect to\r\nShore Server and API Server.",
            "Connection", MessageBoxButton.OK, MessageBoxImage.Information);
          return;
        }

        MessageBox.Show(this, "Vessel Server could successfully connect to Shore Server, but not to API Server.",
          "Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // From here the shore connection failed, and the icon is Error whatever the API result.
      if (_lastVesselServerStatus.WasLastApiConnectionSuccessful == null)
      {
        MessageBox.Show(this, "Vessel Server could not connect to Shore Server.",
          "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      if (_lastVesselServerStatus.WasLastApiConnectionSuccessful.Value)
      {
        MessageBox.Show(this, "Vessel Server could not connect to Shore Server (but could connect to API).",
          "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      MessageBox.Show(this, "Vessel Server could not connect to Shore Server or API.",
        "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      // Any other key clears the flag. For example, pressing left Ctrl and then A sets it false
      // again.
      _leftCtrlDown = (e.Key == Key.LeftCtrl);
    }

    private void Window_KeyUp(object sender, KeyEventArgs e)
    {
      _leftCtrlDown = false;
    }
    #endregion

    #region Statistics windows and dialogs
    /// <summary>
    /// Static text builder handed to GenericTextWindow. Connection errors, a null result and empty
    /// collections each return a one-line message. Otherwise it returns a header followed by
    /// incoming and outgoing sections, with names padded to a common width.
    /// </summary>
    private static string GetFileTransferStatisticsText()
    {
      Tuple<ICollection<FileTransfer>, ICollection<FileTransfer>> fileTransfers = null;
      try
      {
        using (var client = new TrayAgentServiceClient())
        {
          fileTransfers = client.GetFileTransfers();
        }
      }
      catch (EndpointNotFoundException)
      {
        return "Unable to display file transfer statistics, because there is no connection with Vessel Server.";
      }
      catch (Exception)
      {
        return "An error occurred while retrieving the file transfer statistics.";
      }

      var sb = new StringBuilder();
      sb.AppendLine("File Transfer Statistics");
      sb.AppendLine("~~~~~~~~~~~~~~~~~~~~~~~~");
      sb.AppendLine();

      if (fileTransfers == null)
      {
        return "There are currently no active file transfers.";
      }

      var inTransfers = fileTransfers.Item1;
      var outTransfers = fileTransfers.Item2;
      if (!inTransfers.Any() && !outTransfers.Any())
      {
        return "There are currently no incoming or outgoing file transfers.";
      }

      // Get longest file name
      int longestFileName = inTransfers.Concat(outTransfers).Max(ft => ft.FileName.Length);

      sb.AppendLine("Incoming file transfers:");
      if (inTransfers.Any())
      {
        foreach (var fileTransfer in inTransfers)
        {
          sb.AppendLine(GetFileTransferText(fileTransfer, longestFileName));
        }
      }
      else
      {
        sb.AppendLine("(None)");
      }

      sb.AppendLine();
      sb.AppendLine("Outgoing file transfers:");
      if (outTransfers.Any())
      {
        foreach (var fileTransfer in outTransfers)
        {
          sb.AppendLine(GetFileTransferText(fileTransfer, longestFileName));
        }
      }
      else
      {
        sb.AppendLine("(None)");
      }


      return sb.ToString();
    }

    private static string GetFileTransferText(FileTransfer fileTransfer, int longestFileName)
    {
      // Line layout example: for a 10-character name, ProgressPercentage 0.5 and a started,
      // unfinished transfer, the name is padded to the longest name, then "Active" in 8 columns.
      // Next comes " 50%", then floor(0.5 × 20) = 10 '#' padded to 20 columns, then transferred
      // and total sizes.
      return string.Format("{0}  {1,-8} {2,4:0%}  {3, -20}  {4} / {5}",
        fileTransfer.FileName.PadRight(longestFileName),
        fileTransfer.Started ? (fileTransfer.Ended ? "Ready" : "Active") : "Waiting",
        fileTransfer.ProgressPercentage,
        new string('#', (int)Math.Floor(fileTransfer.ProgressPercentage * 20)),
        FileSizeHelper.GetFileSizeString(fileTransfer.BytesTransferred),
        FileSizeHelper.GetFileSizeString(fileTransfer.BytesTotal));
    }

    /// <summary>
    /// Static text builder for the queue window. Connection errors and a null result each return a
    /// single sentence. Otherwise it returns a fixed table with one row per queue.
    /// </summary>
    private static string GetQueueStatisticsText()
    {
      QueueStatistics info;

      try
      {
        using (var client = new TrayAgentServiceClient())
        {
          info = client.GetQueueStatistics();
        }
      }
      catch (EndpointNotFoundException)
      {
        return "Unable to display queue statistics, because there is no connection with Vessel Server.";
      }
      catch (Exception)
      {
        return "An error occurred while retrieving the queue statistics.";
      }

      if (info == null)
      {
        return "Queue Statistics are currently not available.";
      }

      var sb = new StringBuilder();
      sb.AppendLine("Queue Statistics");
      sb.AppendLine("~~~~~~~~~~~~~~~~~~");
      sb.AppendLine();

      // Columns: queue name left-aligned in 20, count right-aligned in 10, size right-aligned in
      // 13, then the description.
      const string format = "{0,-20} {1,10} {2,13}     {3}";
      sb.AppendLine(string.Format(format, "Queue", "Messages", "Size", "Description"));
      sb.AppendLine("-------------------------------------------------------------------------------------------------------------------------------------");
      sb.AppendLine(string.Format(format, "In queue", info.InQueueInfo.NumberOfMessages, FileSizeHelper.GetFileSizeString(info.InQueueInfo.Size), "Messages that are received from Shore Server and are waiting to be delivered to the recipient's inbox."));
      sb.AppendLine(string.Format(format, "Out (Priority) queue", info.OutQueuePriorityInfo.NumberOfMessages, FileSizeHelper.GetFileSizeString(info.OutQueuePriorityInfo.Size), "Messages of size smaller than 200KB that are waiting to be sent to Shore Server."));
      sb.AppendLine(string.Format(format, "Out (Normal) queue", info.OutQueueNormalInfo.NumberOfMessages, FileSizeHelper.GetFileSizeString(info.OutQueueNormalInfo.Size), "Messages of size 200KB or larger that are waiting to be sent to Shore Server."));
      sb.AppendLine(string.Format(format, "Out (Hold) queue", info.OutQueueHoldInfo.NumberOfMessages, FileSizeHelper.GetFileSizeString(info.OutQueueHoldInfo.Size), "Messages that could not be successfully delivered to Shore Server."));
      sb.AppendLine(string.Format(format, "Transactions queue", info.TransactionsInfo.NumberOfMessages, FileSizeHelper.GetFileSizeString(info.TransactionsInfo.Size), "Messages that are partially received from Shore Server and are currently being downloaded or waiting to be resumed."));
      sb.AppendLine(string.Format(format, "Temporary queue", info.TemporaryInfo.NumberOfMessages, FileSizeHelper.GetFileSizeString(info.TemporaryInfo.Size), "Messages that are temporary stored to disk."));
      return sb.ToString();
    }

    /// <summary>
    /// Static text builder for the mailbox window. It lists each mailbox sorted by name, with its
    /// addresses, flags, size, message count, sending and receiving rules, and maximum outgoing
    /// size.
    /// </summary>
    private static string GetMailboxStatisticsText()
    {
      MailboxStatistics info;
      try
      {
        using (var client = new TrayAgentServiceClient())
        {
          info = client.GetMailboxStatistics();
        }
      }
      catch (EndpointNotFoundException)
      {
        return "Unable to display mailbox statistics, because there is no connection with Vessel Server.";
      }
      catch (Exception)
      {
        return "An error occurred while retrieving the mailbox statistics.";
      }

      if (info == null)
      {
        return "Mailbox Statistics are currently not available.";
      }

      var sb = new StringBuilder();
      sb.AppendLine("Mailbox Statistics");
      sb.AppendLine("~~~~~~~~~~~~~~~~~~");
      sb.AppendLine();

      foreach (var mailboxInfo in info.MailboxInfos.OrderBy(mi => mi.Mailbox.Name))
      {
        sb.AppendLine(string.Format("Mailbox {0} ({1})", mailboxInfo.Mailbox.MailboxUid, mailboxInfo.Mailbox.Name));
        sb.AppendLine("------------------------------------------------------------------------");
        sb.AppendLine(string.Format("Address:   {0}", mailboxInfo.Mailbox.PrimaryAccount));
        // Shows None when the alias list is null or empty; otherwise it joins the aliases with
        // commas.
        sb.AppendLine(string.Format("Aliases:   {0}", (mailboxInfo.Mailbox.Aliases != null) && mailboxInfo.Mailbox.Aliases.Any() ? string.Join(", ", mailboxInfo.Mailbox.Aliases) : "None"));
        sb.AppendLine(string.Format("Enabled:   {0}", mailboxInfo.Mailbox.Enabled ? "Yes" : "No"));
        sb.AppendLine(string.Format("Crew Mail: {0}", mailboxInfo.Mailbox.CrewMailbox ? "Yes" : "No"));
        sb.AppendLine();
        sb.AppendLine(string.Format("Size:      {0}", FileSizeHelper.GetFileSizeString(mailboxInfo.MailboxSize)));
        string crewInfo = null;
        // Unread and flagged counts are appended only for crew mailboxes.
        if (mailboxInfo.Mailbox.CrewMailbox)
        {
          crewInfo = string.Format(" (Unread: {0}, Flagged: {1} )", mailboxInfo.NumberOfUnreadMessages, mailboxInfo.NumberOfFlaggedMessages);
        }
        sb.AppendLine(string.Format("Messages:  {0}{1}", mailboxInfo.NumberOfMessages, crewInfo));
        sb.AppendLine();
        // Three outcomes: internal only; internal and external with bypass allowed; or internal
        // and external with internal mail always going through the server.
        sb.AppendLine(string.Format("Sending:   {0}", mailboxInfo.Mailbox.InternalSendingOnly ? "Internal messages only" : ("Internal and external messages allowed " + (mailboxInfo.Mailbox.InternalByPassAllowed ? "(internal bypass allowed)" : "(internal always through server)"))));
        sb.AppendLine(string.Format("Receiving: {0}", mailboxInfo.Mailbox.ExternalReceivingDenied ? "Internal messages only" : "Internal and external messages allowed"));
        sb.AppendLine();
        sb.AppendLine(string.Format("The maximum outgoing message size is {0}.",
            FileSizeHelper.GetFileSizeString((long)mailboxInfo.Mailbox.MaxOutgoingSize)));
        sb.AppendLine();
        sb.AppendLine();
      }

      return sb.ToString();
    }

    /// <summary>
    /// The window is created on first request and kept in the field. Show followed by Activate
    /// brings it to the front if it is already open.
    /// </summary>
    private void ShowFileTransferStatistics()
    {
      if (_fileTransferStatisticsWindow == null)
      {
        _fileTransferStatisticsWindow = new GenericTextWindow("File Transfer Statistics", GetFileTransferStatisticsText);
      }

      _fileTransferStatisticsWindow.Show();
      _fileTransferStatisticsWindow.Activate();
    }


    private void ShowQueueStatistics()
    {
      if (_queueStatisticsWindow == null)
      {
        _queueStatisticsWindow = new GenericTextWindow("Queue Statistics", GetQueueStatisticsText);
      }

      _queueStatisticsWindow.Show();
      _queueStatisticsWindow.Activate();
    }

    private void ShowMailboxStatistics()
    {
      if (_mailboxStatisticsWindow == null)
      {
        _mailboxStatisticsWindow = new GenericTextWindow("Mailbox Statistics", GetMailboxStatisticsText);
      }
      _mailboxStatisticsWindow.Show();
      _mailboxStatisticsWindow.Activate();
    }
    #endregion

    #region News items
    private void ShowNewsItem(OrillaVesselServerConfigurationNewsItem newsItem)
    {
      var newsItemWindow = new NewsItemWindow(newsItem);
      // ShowDialog blocks until the item is closed, which is what makes ShowNewNewsItems show
      // items one at a time.
      newsItemWindow.ShowDialog();
    }
    #endregion

    #region Status bar events

    #region ProgressBar events
    /// <summary>
    /// Double-clicking the progress bar opens the file transfer statistics.
    /// </summary>
    private void Progressbar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowFileTransferStatistics();
    }
    #endregion

    #region StatusBar events
    /// <summary>
    /// The mailbox, inbox and message counters open the mailbox statistics; the three queue
    /// counters open the queue statistics.
    /// </summary>
    private void StatusBarItemMailboxes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowMailboxStatistics();
    }

    private void StatusBarItemInboxes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowMailboxStatistics();
    }

    private void StatusBarItemMessages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowMailboxStatistics();
    }

    private void StatusBarItemInQueue_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowQueueStatistics();
    }

    private void StatusBarItemOutQueue_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowQueueStatistics();
    }

    private void StatusBarItemHoldQueue_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowQueueStatistics();
    }
    #endregion

    #endregion

    #region Server messages events
    private void ListBoxMessages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ShowMessageDetails();
    }

    /// <summary>
    /// Does nothing when no item is selected. Otherwise it appends date/time, category and level to
    /// the text, adds additional details when present, and uses the level's icon.
    /// </summary>
    private void ShowMessageDetails()
    {
      var message = (ServerMessage)ListBoxMessages.SelectedItem;
      if (message == null) return;

      MessageBoxImage image = GetMessageBoxImage(message.Level);

      string messageText = message.Text;
      messageText += Environment.NewLine + Environment.NewLine + "Date/time: " + message.TimeStamp + Environment.NewLine + "Category: " + message.Category + Environment.NewLine + "Level: " + message.Level.ToString();
      if (message.AdditionalDetails != null)
      {
        messageText += Environment.NewLine + Environment.NewLine + "Additional details: " + Environment.NewLine + message.AdditionalDetails;
      }
      MessageBox.Show(this, messageText, "Message Details", MessageBoxButton.OK, image);
    }

    /// <summary>
    /// Debug shares the Information icon; any value not listed throws ArgumentException.
    /// </summary>
    private static MessageBoxImage GetMessageBoxImage(MessageLevel messageLevel)
    {
      switch (messageLevel)
      {
        case MessageLevel.Debug:
        case MessageLevel.Information:
          return MessageBoxImage.Information;

        case MessageLevel.Warning:
          return MessageBoxImage.Warning;

        case MessageLevel.Error:
          return MessageBoxImage.Error;

        default:
          throw new ArgumentException();
      }
    }


    #region ListBox context menu item events
    private void ListBoxContextMenu_ClearMessages_Click(object sender, RoutedEventArgs e)
    {
      // Only a Yes answer sends the request. The list itself is not changed here; it follows the
      // server on the next status refresh.
      if (MessageBox.Show(this, "Are you sure you want to clear all messages?\r\n\r\nWARNING: This action is permanent and cannot be undone.",
         "Clear messages", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
      {
        using (var client = new TrayAgentServiceClient())
        {
          try
          {
            client.ClearMessages();
          }
          catch (Exception ex)
          {
            MessageBox.Show(this, string.Format("An error occurred while trying to clear the messages.\r\n\r\n{0}", ex.Message),
              "Error", MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }

    private void ListBoxContextMenu_FilterMessages_Click(object sender, RoutedEventArgs e)
    {
      var filterWindow = new MessageFilterWindow(_categoryFilter);
      filterWindow.Owner = this;
      // A cancelled or closed dialog returns false or null, and then nothing changes. On OK the
      // filter is applied locally first and then saved to the server.
      if (filterWindow.ShowDialog().GetValueOrDefault())
      {
        _categoryFilter = filterWindow.SelectedCategories;
        UpdateServerMessages();
        ChangeSettings(settings => settings.CategoryFilter = _categoryFilter);
      }
    }

    private void ListBoxContextMenu_ShowMessageDetails_Click(object sender, RoutedEventArgs e)
    {
      ShowMessageDetails();
    }

    private void ListBoxContextMenu_CopyMessage_Click(object sender, RoutedEventArgs e)
    {
      ServerMessage message = ListBoxMessages.SelectedItem as ServerMessage;
      if (message != null)
      {
        // Copies the message's MessageText property to the clipboard and then confirms with a
        // message box.
        System.Windows.Clipboard.SetText(message.MessageText);
        MessageBox.Show(this, "The message was successfully copied to the clipboard.", "Clipboard", MessageBoxButton.OK, MessageBoxImage.Information);
      }
    }

    private void ListBoxContextMenuShowDebugMessages_Click(object sender, RoutedEventArgs e)
    {
      // The threshold follows the menu check, so the list is re-filtered at once and the choice is
      // saved to server settings.
      _messageLevel = ListBoxContextMenuShowDebugMessages.IsChecked ? MessageLevel.Debug : MessageLevel.Information;
      UpdateServerMessages();
      ChangeSettings(settings => settings.ShowDebugMessages = ListBoxContextMenuShowDebugMessages.IsChecked);
    }

    private void ListBoxContextMenuAutoScroll_Click(object sender, RoutedEventArgs e)
    {
      // The new flag applies immediately through UpdateServerMessages and is saved to server
      // settings.
      _autoScroll = ListBoxContextMenuAutoScroll.IsChecked;
      UpdateServerMessages();
      ChangeSettings(settings => settings.AutoScroll = ListBoxContextMenuAutoScroll.IsChecked);
    }
    #endregion

    #endregion

    /// <summary>
    /// Creates a new WindowInteropHelper on each access. The handle is zero until the window's
    /// native source exists, which is why it is first used in Loaded.
    /// </summary>
    public IntPtr Handle => new WindowInteropHelper(this).Handle;

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
      // Inserts a separator at position 7 and the About entry at position 8 of the window's system
      // menu. It then hooks WndProc so selecting that entry can be handled.
      IntPtr systemMenuHandle = GetSystemMenu(Handle, false);
      //Last Menu Item is without Text and has no function its just to create spacing in the menu
      InsertMenu(systemMenuHandle, 7, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);
      InsertMenu(systemMenuHandle, 8, MF_BYPOSITION, _AboutSysMenuID, "About...");

      var source = HwndSource.FromHwnd(Handle);
      if (source != null)
        source.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      // Handles only the About command id. Every other message is left unhandled, so WPF processes
      // it normally.
      if ((msg == WM_SYSCOMMAND) && ((int)wParam == _AboutSysMenuID))
      {
        OpenAboutWindow();
        handled = true;
      }

      return IntPtr.Zero;
    }
  }
}
