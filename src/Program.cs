using Microsoft.Owin.Hosting;
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZenvoZa
{
    /// <summary>
    /// Console host for the fiscal processor: it boots the card, starts the background workers,
    /// serves the local Web API and runs the command loop, repeating the whole cycle while
    /// GLOBALS.RESTART is set.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared across the main loop and every worker thread, so state kept inside these
        /// instances is seen by all of them.
        /// </summary>
        public static ProgramFunctions Prg = new ProgramFunctions();
        public static BootFunctions Boot = new BootFunctions();

        // Console vidljivost
        private static bool _consoleVisible = false;

        #region Start in Minimize
        /// <summary>
        /// Read from the StartMinimized app setting in Main; a missing or unparsable value leaves
        /// it false.
        /// </summary>
        private static bool startMinimized = false;
        #endregion

        // Win32 API za konzolu
        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;

        /// <summary>
        /// GetConsoleWindow is not checked, so without a console window the handle is zero and only
        /// the flag changes.
        /// </summary>
        public static void HideConsole()
        {
            IntPtr hWnd = GetConsoleWindow();
            ShowWindow(hWnd, SW_HIDE);
            _consoleVisible = false;
        }

        public static void ShowConsole()
        {
            IntPtr hWnd = GetConsoleWindow();
            ShowWindow(hWnd, SW_RESTORE);
            _consoleVisible = true;
        }

        /// <summary>
        /// Toggles by the tracked flag, not by the real window state, so hiding the window from
        /// outside makes the next toggle call Hide again.
        /// </summary>
        public static void ToggleConsole()
        {
            if (_consoleVisible)
                HideConsole();
            else
                ShowConsole();
        }

        /// <summary>
        /// Passing false only prints the message and sets the tray status; the 3 second pause and
        /// the hide happen only when autoHideConsole is true and StartMinimized was set.
        /// </summary>
        public static void FiscalizationPossible(bool autoHideConsole = true)
        {
            Console.WriteLine("Fiskalizacija moguća");
            TrayNotifier.SetStatus(TrayStatus.Normal);
            // The command loop passes false, so its status lines never block input or hide the
            // console.
            if (autoHideConsole == false) return;
            if (startMinimized)
            {
                // Sačekaj par sekundi da korisnik vidi poruku
                System.Threading.Thread.Sleep(3000);
                HideConsole();
            }
        }

        public static void RequestPinCode()
        {
            string msg = "Potreban Pin kod za fiskalizaciju.";
            Console.WriteLine(msg);
            TrayNotifier.ShowWarning("PIN potreban", msg, true, 8000);
        }

        private static Mutex mutex;

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // The Global\ prefix makes the mutex machine-wide, so a second copy started from
            // another user session also sees createdNew false and quits.
            mutex = new System.Threading.Mutex(true, @"Global\ZenvoZa", out createdNew);
            // The mutex is not owned on this path, so returning here before the try block keeps
            // ReleaseMutex from throwing.
            if (!createdNew)
            {
                Console.WriteLine("LPFR je vec pokrenut. Ovaj prozor se automatski zatvara u 5 sekundi.");
                // Čekaj 5 sekundi umesto da brzo izađeš
                System.Threading.Thread.Sleep(5000);
                return;
            }

            Application.EnableVisualStyles();

            try
            {
                if (bool.TryParse(ConfigurationManager.AppSettings["StartMinimized"], out bool sm)) startMinimized = sm; else startMinimized = false;

                // start the tray notifier and hook into exit to disable tray icon
                TrayNotifier.Initialize();
                // ProcessExit also runs on Environment.Exit, so the tray icon is removed even when
                // the exit command skips the finally block.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { TrayNotifier.Dispose(); };

                Console.OutputEncoding = System.Text.Encoding.UTF8;
                // The window is first shrunk to 1x1 because SetBufferSize throws if the buffer
                // would become smaller than the current window.
                Console.SetWindowSize(1, 1);
                // Mono's terminal console has no buffer to size (NotImplementedException).
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Console.SetBufferSize(77, Console.LargestWindowHeight);
                // Width 77 matches the buffer width set above; a window wider than the buffer
                // throws.
                Console.SetWindowSize(77, 15);
                Console.Title = "ZenvoZa";

                #region Auth
                BootFunctions.SetAuthentication();
                #endregion

                Console.SetWindowPosition(0, 0);


                #region BASE kreiranje baze iz arhive
                // Baza dokumenata i arhiva

                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                string dbPath = Path.Combine(appPath, "DatabaseProc.accdb");
                string zipPath = Path.Combine(appPath, "emptyDb.zip");

                // Only the D key (either case) extracts the bundled empty database; every other
                // key, and a missing zip, ends the program.
                if (!File.Exists(dbPath))
                {
                    // Ako baza ne postoji → traži zip i kreira je
                    if (!File.Exists(zipPath))
                    {

                        Console.WriteLine("Radna baza nije pronađena. Kontaktirajte proizvođača: www.lpfr-vendor.example");
                        Console.WriteLine("Aplikacija se zatvara. Pritisnite bilo koji taster za izlazak...");
                        Console.ReadKey();
                        return;
                    }
                    else
                    {
                        Console.Write("Nije pronađena radna baza. Da li želite da aplikacija kreira novu bazu (D/N)? ");
                        ConsoleKeyInfo key = Console.ReadKey();
                        Console.WriteLine();

                        if (key.Key == ConsoleKey.D)
                        {
                            // Ekstraktuj zip → kreira fajl .accdb
                            ZipFile.ExtractToDirectory(zipPath, appPath);
                            Console.WriteLine("Nova baza je kreirana.");
                        }
                        else
                        {
                            Console.WriteLine("Baza nije kreirana. Aplikacija se zatvara.");
                            Console.ReadKey();
                            return;
                        }
                        
                    }
                }
                #endregion BASE

                #region Niti i glavna petlja

                // The threads are made once, outside the restart loop, so a restart does not start
                // a second copy; a finished Thread cannot be started again.
                Thread NotifyThread = new Thread(NotifyOnline);
                NotifyThread.IsBackground = true;
                Thread CheckThread = new Thread(CheckInvoice);
                CheckThread.IsBackground = true;
                Thread AuditThread = new Thread(StartAudit);
                AuditThread.IsBackground = true;
                Thread HaveCardThread = new Thread(HaveCard);
                HaveCardThread.IsBackground = true;
                Thread HaveUsbThread = new Thread(HaveUsb);
                HaveUsbThread.IsBackground = true;

                // Demo mode is read only once, so it stays the same across restarts.
                GLOBALS.DEMO = Boot.CheckDemo();

                do
                {
                    Console.WriteLine("Inicijalizacija započeta...");
                    if (Boot.SelectCardReader())
                    {
                        TrayNotifier.ShowNotification("L-PFR START", "Aplikacija startovana.", ToolTipIcon.Info, 3000);
                        if (GLOBALS.DEMO) MessageBox.Show("Program radi u probnoj verziji. Do registracije programa fiskalizacija računa radi u demo verziji.", "Demo verzija", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        #region startTread

                        // These workers loop forever, so on a restart IsAlive is true and Start is
                        // skipped; calling Start a second time would throw.
                        if (NotifyThread.IsAlive == false)
                        {
                            NotifyThread.Start();
                        }
                        if (CheckThread.IsAlive == false)
                        {
                            CheckThread.Start();
                        }

                        if (AuditThread.IsAlive == false)
                        {
                            AuditThread.Start();
                        }

                        if (HaveCardThread.IsAlive == false)
                        {
                            HaveCardThread.Start();
                        }

                        if (HaveUsbThread.IsAlive == false)
                        {
                            HaveUsbThread.Start();
                        }
                        #endregion startTread

                        // WebApi omoguccen unos i iscitavanje dokumenata
                        // Base uri for the WebApi.
                        int myPort = 7555;

                        string Port = ConfigurationManager.AppSettings["localHostPort"];
                        if (!String.IsNullOrEmpty(Port) && Int32.TryParse(Port, out int _port))
                        {
                            myPort = _port;
                        }

                        string baseUri = String.Format("http://127.0.0.1:{0}", myPort);

                        using (WebApp.Start<Startup>(baseUri))
                        {
                            // Busy-waits with no sleep until the boot code clears ININIT, keeping
                            // one core busy the whole time.
                            do
                            {
                            } while (GLOBALS.ININIT == true);
                            // The boot clears ININIT before its NTP step; wait for its end so the
                            // first status line is the PIN or the ready one.
                            while (GLOBALS.BOOTED == false && GLOBALS.CARD_HAVE) Thread.Sleep(100);

                            // Cleared here so that only a later request, such as a lost card,
                            // starts the outer loop again.
                            GLOBALS.RESTART = false;

                            Prg.ShowCommands();
                            do
                            {
                                // Set on every pass so that Boot.Limit or a worker thread can
                                // clear it and skip the blocking ReadLine.
                                GLOBALS.POWER = true;

                                if (GLOBALS.PIN_OK)
                                {
                                    FiscalizationPossible(autoHideConsole: false);
                                }
                                else
                                {
                                    Console.BackgroundColor = ConsoleColor.Black;
                                    if (GLOBALS.BOOTED)
                                    {
                                        RequestPinCode();
                                    }
                                    else
                                    {
                                        Console.WriteLine("Molim vas sačekajte, dok se završi boot");
                                    }
                                }

                                Boot.Limit();

                                if (GLOBALS.POWER)
                                {
                                    // ReadLine returns null at the end of input; null matches no
                                    // case and falls to default.
                                    Prg.Command = Console.ReadLine();
                                    // Outside demo mode the license command is blanked, so it
                                    // lands in default and shows the command list.
                                    if (!GLOBALS.DEMO && Prg.Command == "6")     // Licence
                                        Prg.Command = "";
                                    if (!GLOBALS.DEMO && Prg.Command == "licens")     // Licence
                                        Prg.Command = "";
                                }
                                else
                                {
                                    // POWER was cleared before the read: the loop ends without
                                    // running the last command again.
                                    continue;
                                }

                                switch (Prg.Command)
                                {
                                    case "help":
                                    case "0":
                                        Prg.ShowCommands();
                                        break;
                                    case "ver":
                                    case "1":
                                        Prg.PrgVer();
                                        break;

                                    case "time":
                                    case "2":
                                        Boot.SetNtp();
                                        Console.WriteLine("                         NTP Vreme razlika: " + GLOBALS.NTP_DIFFERENCE.ToString());
                                        break;

                                    case "pin":
                                    case "3":
                                        Prg.Pin();
                                        break;

                                    case "audit":
                                    case "4":
                                        Prg.AuditCommand();
                                        break;

                                    case "log":
                                    case "5":
                                        Prg.LogInit();
                                        break;

                                    case "licens":
                                    case "6":
                                        Prg.Licensing();
                                        break;

                                    case "exit":
                                    case "x":
                                    case "X":
                                        // Environment.Exit never returns, so the finally block
                                        // with ReleaseMutex does not run; the OS frees the mutex
                                        // when the process ends.
                                        GLOBALS.POWER = false;
                                        // ensure tray icon removed on controlled exit
                                        TrayNotifier.Dispose();
                                        Environment.Exit(0);
                                        break;

                                    case "o":
                                    case "O":
                                    case "9":
                                        if (GLOBALS.WORK_OFFLINE)
                                        {
                                            GLOBALS.WORK_OFFLINE = false;
                                            Console.WriteLine("ONLINE rad.");
                                        }
                                        else
                                        {
                                            GLOBALS.WORK_OFFLINE = true;
                                            Console.WriteLine("OFFLINE rad.");
                                        }
                                        break;

                                    case "d":
                                    case "D":
                                        Prg.AuditDirect();
                                        break;

                                    default:
                                        Prg.ShowCommands();
                                        // Clearing HaveUsb lets the USB watcher report a removable
                                        // drive again on its next pass.
                                        GLOBALS.HaveUsb = false;
                                        break;

                                }
                            }
                            while (GLOBALS.POWER == true);


                        }
                    }
                    else
                    {
                        Console.WriteLine();
                        // ne postoji upisana serija
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                        Console.WriteLine("  !                                                                  !");
                        Console.WriteLine("  !                  Ne možemo da nađemo vaš čitač kartice.          !");
                        Console.WriteLine("  !                  Molim vas proverite vašu karticu i              !");
                        Console.WriteLine("  !                  čitač kartice.                                  !");
                        Console.WriteLine("  !                  Nakon toga pokrenite ponovo aplikaciju.         !");
                        Console.WriteLine("  !                                                                  !");
                        Console.WriteLine("  !                  Aplikacija će se zatvoriti                      !");
                        Console.WriteLine("  !                  Pritisnite bilo koje dugme...                   !");
                        Console.WriteLine("  !                                                                  !");
                        Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                        Console.ResetColor();
                        TrayNotifier.ShowError("Čitač kartice nije detektovan", "Sistem ne može da detektuje čitač kartice.", 10000);
                        Console.ReadKey();
                    }
                }
                while (GLOBALS.RESTART == true);
                #endregion Niti i glavna petlja
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// https://sandbox.suf.purs.gov.rs/api/v/1/sdc/status
        /// Ovu funkciju tangira drugi trajni trid i na svaka tri sata kreira status i salje ga poreskoj
        /// </summary>
        private static void NotifyOnline()
        {
            // The first status goes out only after the first 3 minute sleep, and only while the
            // PIN is accepted; no status is sent while the PIN is missing.
            NotifyOnlainControl noc = new NotifyOnlainControl();
            while (true)
            {
                System.Threading.Thread.Sleep(180000);      // Pauza 3 minuta

                if (GLOBALS.PIN_OK)
                {
                    noc.Notify();
                }
            }
        }

        private static void CheckInvoice()
        {
            InvoiceChecker ic = new InvoiceChecker();
            OnlineAuditSender oaus = new OnlineAuditSender();
            while (true)
            {
                // Invoices are sent and a blocked secure element is audited only online with the
                // PIN accepted; otherwise the thread just sleeps for 60 s.
                if (GLOBALS.PIN_OK && GLOBALS.WORK_OFFLINE == false)
                {
                    ic.CheckAndSend();
                    if (GLOBALS.SE_BLOCKED == true && GLOBALS.IS_AUDIT_STARTED == false)
                    {
                        oaus.StartAudit();
                    }
                }
                System.Threading.Thread.Sleep(60000);      // Pauza 1 minut

            }
        }

        /// <summary>
        /// Nakon 30 minuta ako PIN_OK = true, a Audit nije poslat na start, starta se BeginAudit
        /// </summary>
        private static void StartAudit()
        {
            OnlineAuditSender oaus = new OnlineAuditSender();

            while (true)
            {
                // The first audit try comes 30 minutes after start; time is synced with NTP before
                // every attempt, even without a PIN.
                System.Threading.Thread.Sleep(1800000);      // Pauza 30 minuta
                Boot.SetNtp();
                if (GLOBALS.PIN_OK && GLOBALS.IS_AUDIT_STARTED == false)
                {
                    oaus.StartAudit();
                }
            }
        }

        private static void HaveCard()
        {
            // Makes sure the missing-card alert is shown once per missing spell; it is reset only
            // after a successful boot.
            bool MissingCardShown = false;

            while (true)
            {
                // A new ApduCommands is made on every 1.5 s pass.
                ApduCommands apdu = new ApduCommands();
                System.Threading.Thread.Sleep(1500);      // Pauza 1.5 sekunde

                // Polling is skipped while another part holds the card, so no check runs in the
                // middle of a card exchange.
                if (GLOBALS.CARD_IN_USE == false)
                {
                    string LocalCardSerial = apdu.CheckCard();
                    if (LocalCardSerial == "")
                    {
                        if (MissingCardShown == false)
                        {
                            string msg = "Nema kartice u čitaču kartica";
                            Console.BackgroundColor = ConsoleColor.Red;
                            Console.Write(msg);
                            TrayNotifier.ShowError("Nema kartice", msg, 10000);
                            MissingCardShown = true;
                            if (GLOBALS.PIN_OK)
                            {
                                MessageBox.Show("Nema kartice u čitaču kartica. Restartujte aplikaciju L-PFR i ESIR!", "Važna opomena", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                            }
                            Console.BackgroundColor = ConsoleColor.Black;
                            Console.WriteLine();
                        }
                        // A missing card stops the command loop and asks for a full restart; these
                        // flags are set again on every pass until a card reads.
                        GLOBALS.POWER = false;      // Izlazak iz ove aplikacije. 
                        GLOBALS.RESTART = true;     // Pokretanje boot-a
                        GLOBALS.BOOTED = false;
                        Prg.ResetGlobals();
                    }
                    else
                    {
                        Console.BackgroundColor = ConsoleColor.Black;
                        // Boot runs from this thread once a card is present, not boot-complete and
                        // no init in progress; a failed BootStart is retried on the next pass.
                        if (GLOBALS.BOOTED == false && GLOBALS.INITSTARTED == false)
                        {
                            if (Boot.BootStart())
                            {
                                GLOBALS.BOOTED = true;
                                MissingCardShown = false;
                            }
                        }
                    }
                }
            }
        }

        private static void HaveUsb()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(5000);      // Pauza 5 sekundi

                // Checks only after a finished boot and while no drive has been reported yet; the
                // main loop's default case clears HaveUsb.
                if (GLOBALS.ININIT == false
                    && GLOBALS.INITSTARTED == false
                    && GLOBALS.BOOTED == true
                    && GLOBALS.HaveUsb != true)
                {
                    DriveInfo[] allDrives = DriveInfo.GetDrives();
                    // Every removable drive found prints the prompt, so two drives print it twice.
                    for (int i = 0; i < allDrives.Length; i++)
                    {
                        if (allDrives[i].DriveType == DriveType.Removable)
                        {
                            Console.WriteLine("Detektovano je umetanje USB fleš diska." +
                                                Environment.NewLine + "Da li želite da pokrenete lokalno iščitavanje?" +
                                                Environment.NewLine + "Pritisnite 'd' i enter da započnete izčitavanje");
                            GLOBALS.HaveUsb = true;
                        }
                    }
                }
            }
        }
    }
}
