/*
 * Provides the application's tray icon, its context menu and its balloon notifications. Initialize
 * starts a background STA thread. That thread installs a Windows Forms synchronization context,
 * builds the icon and menu, and runs a message loop. The context is kept in _context, and calls
 * from other threads post their work through it. SetStatus, ShowNotification and Dispose do
 * nothing until the icon exists. ShowError and ShowWarning change the icon, show a balloon and can
 * bring up the console. At start-up it may also set the IsPromoted registry value for the
 * application's tray entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace ZenvoZa
{
    public static class TrayNotifier
    {
        /// <summary>
        /// Null before Initialize has built it and again after Dispose. Other methods use it as
        /// their readiness check.
        /// </summary>
        private static NotifyIcon _notifyIcon;
        private static Thread _uiThread;
        /// <summary>
        /// Captured on the tray thread before _notifyIcon is assigned, so a non-null icon means the
        /// context is already available.
        /// </summary>
        private static SynchronizationContext _context;

        /// <summary>
        /// Sets the icon on the tray thread through _context, like ShowNotification. It does
        /// nothing before Initialize has created the icon or after Dispose.
        /// </summary>
        public static void SetStatus(TrayStatus status)
        {
            if (_notifyIcon == null) return;

            _context.Post(_ =>
            {
                switch (status)
                {
                    case TrayStatus.Normal:
                        _notifyIcon.Icon = Properties.Resources.ZalvoLixTrayApp;
                        break;
                    case TrayStatus.Warning:
                        _notifyIcon.Icon = Properties.Resources.ZalvoLixTrayAppWarning;
                        break;
                    case TrayStatus.Error:
                        _notifyIcon.Icon = Properties.Resources.ZalvoLixTrayAppError;
                        break;
                }
            }, null);
        }

        /// <summary>
        /// Returns after a fixed 500 ms sleep and does not wait for a signal from the thread. Calls
        /// made before the thread has built the icon are ignored.
        /// </summary>
        public static void Initialize()
        {
            _uiThread = new Thread(() =>
            {
                // The context has to be installed on this thread before Application.Run, so posted
                // callbacks run inside this thread's message loop.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                _context = SynchronizationContext.Current;

                _notifyIcon = new NotifyIcon
                {
                    Icon = Properties.Resources.ZalvoLixTrayApp,
                    Visible = true,
                    Text = "ZalvoLix L-PFR"
                };
                _notifyIcon.DoubleClick += (s, e) => Program.ShowConsole();

                var contextMenu = new ContextMenuStrip();
                contextMenu.Items.Add("Konzola", null, (s, e) => Program.ToggleConsole());
                // The checkbox starts from the saved setting and writes each toggle back to
                // AppConfiguration.ShowNotifications. ShowNotification reads that setting on every
                // call.
                var notifyItem = new ToolStripMenuItem("Obaveštenja")
                {
                    Checked = AppConfiguration.ShowNotifications,
                    CheckOnClick = true
                };
                notifyItem.CheckedChanged += (s, e) => AppConfiguration.ShowNotifications = notifyItem.Checked;
                contextMenu.Items.Add(notifyItem);

                // Closing asks for confirmation. Only Yes removes the icon and ends the whole
                // process with exit code 0.
                contextMenu.Items.Add("Zatvaranje", null, (s, e) =>
                {
                    var result = MessageBox.Show("Da li ste sigurni da želite da zatvorite aplikaciju?", "Potvrda zatvaranja", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result != DialogResult.Yes)
                        return;
                    Dispose();
                    Environment.Exit(0);
                });

                _notifyIcon.ContextMenuStrip = contextMenu;

                Application.Run(); // Ovo pokreće message loop za ovaj thread
            });

            // Windows Forms controls and MessageBox need an STA thread. IsBackground means this
            // loop does not keep the process alive.
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.IsBackground = true;
            _uiThread.Start();
            Thread.Sleep(500);
            // Promotion is attempted only when notifications are enabled.
            if (AppConfiguration.ShowNotifications) PromoteCurrentTrayIcon();
        }


        /// <summary>
        /// Returns at once when notifications are off or the tray thread is not ready. Otherwise
        /// the balloon is set up and shown asynchronously on the tray thread; timeout is in
        /// milliseconds.
        /// </summary>
        public static void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 3000)
        {
            if (!AppConfiguration.ShowNotifications || _notifyIcon == null || _context == null)
                return;

            _context.Post(_ =>
            {
                _notifyIcon.BalloonTipTitle = title;
                _notifyIcon.BalloonTipText = message;
                _notifyIcon.BalloonTipIcon = icon;
                _notifyIcon.ShowBalloonTip(timeout);
            }, null);
        }

        /// <summary>
        /// Always shows the console and switches to the Error icon, even when balloons are turned
        /// off. The icon stays until SetStatus is called again.
        /// </summary>
        public static void ShowError(string title, string message, int timeout = 10000)
        {
            Program.ShowConsole();
            SetStatus(TrayStatus.Error);
            ShowNotification(title, message, ToolTipIcon.Error, timeout);
        }

        /// <summary>
        /// Like ShowError, but uses the Warning icon and an 8-second default, and can leave the
        /// console hidden.
        /// </summary>
        public static void ShowWarning(string title, string message, bool showConsole = true, int timeout = 8000)
        {
            if (showConsole)
                Program.ShowConsole();
            SetStatus(TrayStatus.Warning);
            ShowNotification(title, message, ToolTipIcon.Warning, timeout);
        }

        /// <summary>
        /// Scans the subkeys of HKCU\Control Panel\NotifyIconSettings for an ExecutablePath ending
        /// with this process's friendly name, compared case-insensitively. If a match already has
        /// IsPromoted set to 1, it stops there. Otherwise it starts a hidden PowerShell process
        /// that sets IsPromoted to 1 on every entry whose path ends with that name.
        /// </summary>
        private static void PromoteCurrentTrayIcon()
        {
            try
            {
                var exeName = AppDomain.CurrentDomain.FriendlyName;
                var regBasePath = @"Control Panel\NotifyIconSettings";

                // Prvo pokušaj pristupiti samo ključevima koji stvarno postoje
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regBasePath))
                {
                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (var subKey = key.OpenSubKey(subKeyName))
                            {
                                var pathObj = subKey?.GetValue("ExecutablePath");
                                var path = pathObj?.ToString();

                                if (path != null && path.EndsWith(exeName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A missing IsPromoted value counts as 0, so that entry does
                                    // not stop the search.
                                    var isPromotedObj = subKey.GetValue("IsPromoted") ?? 0;
                                    int isPromoted = Convert.ToInt32(isPromotedObj);

                                    if (isPromoted == 1)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }

             
                string psCommand = $@"$path = 'HKCU:\Control Panel\NotifyIconSettings'; if (Test-Path $path) {{ Get-ChildItem $path | ForEach-Object {{ $exec = (Get-ItemProperty -Path $_.PSPath -Name ExecutablePath -ErrorAction SilentlyContinue).ExecutablePath; if ($exec -like '*{exeName}') {{ Set-ItemProperty -Path $_.PSPath -Name 'IsPromoted' -Value 1 }} }} }}";

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psCommand}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                // The process handle is released at once. Its outcome is not awaited or checked.
                System.Diagnostics.Process.Start(psi)?.Dispose();
            }
            catch (Exception ex)
            {
                // Registry or process-start failures are only written to the console, and start-up
                // continues.
                Console.WriteLine("Nije moguće automatski promovisati ikonu u sistemskoj paleti: \n" + ex.Message);
            }
        }


        /// <summary>
        /// After the first call the field is null, so later calls do nothing. The icon is removed
        /// on the tray thread through _context and the caller waits for it (the console's exit
        /// calls this from the main thread).
        /// </summary>
        public static void Dispose()
        {
            if (_notifyIcon != null)
            {
                _context.Send(_ =>
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }, null);
                _notifyIcon = null;
            }
        }
    }
}
