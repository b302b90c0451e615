/*
 * Runs SQL against an Access database over OLE DB and makes sure that database file exists before
 * use. Callers add parameters to Params, call ExecQuery, then read DBDT, RecordCount and
 * Exception. DatabaseConfig supplies the connection string, built from a file path in the
 * application's base directory. At startup, DatabaseBootstrap checks for that file. If it is
 * missing, it asks on the console and extracts an embedded zip archive to create it.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ZenvoZa
{
    public partial class SQLControl
    {
        /// <summary>
        /// Created once per instance in the constructor, then opened and closed again around every
        /// ExecQuery call.
        /// </summary>
        OleDbConnection DBCon;
        OleDbCommand DBCmd;
        public OleDbDataAdapter DBDA;
        public DataTable DBDT;
        /// <summary>
        /// Set to the row count that Fill returns, and reset to 0 at the start of each call, so it
        /// stays 0 when a query fails.
        /// </summary>
        public int RecordCount;
        /// <summary>
        /// Holds an empty string after a successful call and the prefixed error text after a failed
        /// one; callers check it to tell the two apart.
        /// </summary>
        public string Exception;

        public SQLControl()
        {
            DBCon = new OleDbConnection(DatabaseConfig.ConnectionString);
        }

        /// <summary>
        /// Each call replaces DBCmd, DBDA and DBDT, so results from an earlier call on the same
        /// instance are no longer reachable afterwards.
        /// </summary>
        public void ExecQuery(string Query)
        {
            // Resetting before the try keeps a failed call from reporting the previous call's row
            // count or error.
            RecordCount = 0;
            Exception = "";
            try
            {
                DBCon.Open();
                DBCmd = new OleDbCommand(Query, DBCon);
                // OLE DB binds parameters by position, so the order of Params must match the order
                // of the placeholders in the query text.
                foreach (OleDbParameter p in Params)
                {
                    DBCmd.Parameters.Add(p);
                }
                DBDT = new DataTable();
                DBDA = new OleDbDataAdapter(DBCmd);
                RecordCount = DBDA.Fill(DBDT);
            }
            catch (Exception ex)
            {
                // If Open failed, DBDT still holds the previous call's table, so callers should
                // check Exception before reading results.
                Exception = "ExecQuery Error: " + ex.Message;

                var text = "Greška: " + ex.Message;

                ConsoleManager.ForegroundColor(StatusLevel.Error);
                ConsoleManager.WriteLine("====================================================");
                ConsoleManager.WriteLine(text);
                ConsoleManager.WriteLine("====================================================");
                ConsoleManager.ResetColor();

                // The same message goes to the console, a tray balloon and the error log, so the
                // failure is visible even without a console window.
                TrayNotifier.ShowError("Greška", text, 10000);
                GLOBALS.ErrLog(text);
            }
            finally
            {
                // Clearing in finally means parameters never carry over into the next query, even
                // after a failure; they must be added again for each call.
                Params.Clear();
                // Closing in finally ensures a failed query never leaves the shared connection
                // open for the next call.
                // The state check keeps Close from running when Open itself failed.
                if (DBCon.State == ConnectionState.Open)
                {
                    DBCon.Close();
                }
            }

        }
    }

    internal static class DatabaseConfig
    {
        internal static string ConnectionString
        {
            get
            {
                // Read on every access, so it always reflects the current DatabasePath.
                return $"Provider=Microsoft.ACE.OLEDB.12.0;" + $"Data Source={DatabasePath};" + "Jet OLEDB:Database Password=<DB_PASSWORD>";
            }

        }
        internal static string dataFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static field initializers run in textual order, so dataFolder is already set when this
        /// line combines it with the file name.
        /// </summary>
        internal static string DatabasePath = Path.Combine(dataFolder, "DatabaseProc.accdb");
    }

    public static class DatabaseBootstrap
    {

        /// <summary>
        /// Returns true when the database already exists or was just created, and false in every
        /// other case.
        /// </summary>
        public static bool EnsureDatabase()
        {
            var dbPath = DatabaseConfig.DatabasePath;

            if (File.Exists(dbPath))
                return true;

            ConsoleManager.Write("Nije pronađena radna baza. Da li želite da aplikacija kreira novu bazu (D/N)? ");

            var key = ConsoleManager.ReadKey();
            ConsoleManager.WriteLine();

            // ConsoleKeyInfo.Key names the physical key, so both upper- and lower-case D accept;
            // every other key declines.
            if (key.Key != ConsoleKey.D)
            {
                ConsoleManager.WriteLine("Baza nije kreirana. Aplikacija se zatvara.");
                ConsoleManager.ReadKey();
                return false;
            }

            try
            {
                Directory.CreateDirectory(DatabaseConfig.dataFolder);

                Assembly asm = Assembly.GetExecutingAssembly();
                string resourceName = "ZenvoZa.emptyDb.zip";

                // GetManifestResourceStream returns null when no resource has this exact name,
                // which is handled below instead of throwing.
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        ConsoleManager.ErrorMessage(
                            $"Ugrađeni resurs '{resourceName}' nije pronađen unutar aplikacije."
                        );
                        ConsoleManager.ReadKey();
                        return false;
                    }

                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // ExtractToDirectory throws if an archive entry collides with an existing
                        // file; the catch below turns that into a false result.
                        archive.ExtractToDirectory(DatabaseConfig.dataFolder);
                    }
                }

                // Extraction can succeed without producing the expected file if the archive does
                // not hold DatabaseProc.accdb at its root.
                if (!File.Exists(dbPath))
                {
                    ConsoleManager.ErrorMessage("Ekstrakcija baze neuspešna.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ConsoleManager.ErrorMessage("Greška pri kreiranju baze: " + ex.Message);
                ConsoleManager.ReadKey();
                return false;
            }

            ConsoleManager.FreeMessage("Nova baza je kreirana.");
            return true;
        }
    }

}
