/*
 * Tests the demo licence check and the console's audit export. Each test runs in a new temporary
 * current directory, which holds RegWin33.enc and receives the exported audit files. The licence
 * file is read and written with BinaryFormatter as a Licens object, so a test can forge a licence
 * that is expired, for another machine or has an older id. It then checks that CheckDemo stays in
 * demo mode and that ValLic refuses without rewriting the file. The audit test rebuilds
 * DatabaseProc.accdb from emptyDb.zip and checks which invoices AuditDane writes and marks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace ZenvoZa.Tests
{
    /// <summary>
    /// The demo licence (RegWin33.enc in the current directory, keyed to the BIOS through the WMI
    /// stand-in) and the console's audit export. The current directory is a fresh temporary one
    /// for each test; the "GLOBALS" collection keeps other tests from running meanwhile.
    /// </summary>
    [Collection("GLOBALS")]
    public class LicenceAndConsoleTests : IDisposable
    {
        private readonly string _oldDir = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenvoza-" + Guid.NewGuid().ToString("N"));
        private string LicFile => Path.Combine(_dir, "RegWin33.enc");

        public LicenceAndConsoleTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.CurrentDirectory = _dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDir;
            // Restores the directory first, because a directory that is still current cannot
            // always be deleted.
            Directory.Delete(_dir, true);
        }

        private Licens ReadLicence()
        {
            using (var s = File.OpenRead(LicFile))
                return (Licens)new BinaryFormatter().Deserialize(s);
        }

        private void WriteLicence(Licens lic)
        {
            // SetAttributes throws if the file is missing, so a test must call CheckDemo before
            // writing a licence.
            File.SetAttributes(LicFile, FileAttributes.Normal);
            using (var s = new FileStream(LicFile, FileMode.Create))
                new BinaryFormatter().Serialize(s, lic);
        }

        [Fact]
        public void CheckDemo_CreatesItsLicenceFile_AndStaysInDemoWithoutAValidLicence()
        {
            var boot = new BootFunctions();
            // The first call makes the file with a blank date and id 0. Demo mode stays on after
            // that and on a second call.
            Assert.True(boot.CheckDemo());
            Licens created = ReadLicence();
            Assert.Equal(" ", created.LicenseDate);
            Assert.Equal(0, created.LicenceId);
            Assert.True(boot.CheckDemo());

            // A licence past its date, or one for another machine, leaves demo mode on.
            WriteLicence(new Licens { PcId = created.PcId, LicenseDate = DateTime.Now.AddDays(-1).ToString("d") });
            Assert.True(boot.CheckDemo());
            WriteLicence(new Licens { PcId = "another machine", LicenseDate = "0" });
            Assert.True(boot.CheckDemo());
        }

        [Fact]
        public void Licensing_RefusesMalformedKeys_AndValLicRefusesWithoutTouchingTheFile()
        {
            // Starts in demo mode, so the check is that a bad key does not turn it off.
            GLOBALS.DEMO = true;
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            try
            {
                // Blank, three groups, one short group, and groups with other characters: each
                // must print the invalid-licence message.
                foreach (string key in new[] { "", "AAAAAA-AAAAAA-AAAAAA", "AAAAAA-AAAAAA-AAAAAA-AAAAA", "AAAAAA-AAAAAA-AXAAAA-AAAAAA", "AAAAAA-AAAAAA-A1AAAA-AXAXAA" })
                {
                    var output = new StringWriter();
                    // Licensing reads the key from Console.In, so each key is fed as one line and
                    // the output is captured.
                    Console.SetIn(new StringReader(key + "\n"));
                    Console.SetOut(output);
                    new ProgramFunctions().Licensing();
                    Assert.Contains("Nevažeća licenca", output.ToString());
                    Assert.True(GLOBALS.DEMO, key);
                }
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }

            var boot = new BootFunctions();
            // With no licence file yet, ValLic refuses and makes no file.
            Assert.False(boot.ValLic(1, 5));
            Assert.False(File.Exists(LicFile));
            boot.CheckDemo();
            string pcId = ReadLicence().PcId;
            // A licence id older than the stored one, and a file of another machine, are refused.
            WriteLicence(new Licens { PcId = pcId, LicenceId = 7 });
            Assert.False(boot.ValLic(1, 5));
            // Id 5 is older than the stored 7, so the stored licence is left as it was.
            Assert.Equal(7, ReadLicence().LicenceId);
            WriteLicence(new Licens { PcId = "another machine" });
            // Even a newer id (9) is refused for a file of another machine, and the date stays
            // blank.
            Assert.False(boot.ValLic(1, 9));
            Assert.Equal(" ", ReadLicence().LicenseDate);
        }

        [Fact]
        public void AuditDane_WritesUnsentInvoicesOfTheCardsEnvironment_AndMarksThem()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // The database beside the exe is swapped for an empty one, so only the rows inserted
            // below exist.
            File.Delete(Path.Combine(appDir, "DatabaseProc.accdb"));
            ZipFile.ExtractToDirectory(Path.Combine(appDir, "emptyDb.zip"), appDir);
            GLOBALS.CARD_HAVE = false;
            var db = new SQLControl();
            db.AddParam("@EnvName", "Sandbox");
            db.ExecQuery("INSERT INTO Card (EnvName) VALUES (?);");
            // Parameters bind in the order added, and each ExecQuery clears them, so each row adds
            // its four again.
            foreach (var (num, env) in new[] { ("A-1", "Sandbox"), ("A-2", "Sandbox"), ("B-1", "Production") })
            {
                db.AddParam("@AUDIT", "{\"inv\":\"" + num + "\"}");
                db.AddParam("@GUID", "SERIAL1");
                db.AddParam("@INVNUM", num);
                db.AddParam("@ENV", env);
                db.ExecQuery("INSERT INTO Invs (AUDIT, GUID, INVNUM, INAUDIT, ENV) VALUES (?, ?, ?, 0, ?);");
                Assert.False(db.HasException(), db.Exception);
            }

            var prg = new ProgramFunctions();
            string drive = _dir + Path.DirectorySeparatorChar;
            // An empty string means success. Only the two Sandbox invoices, which match the Card
            // row's EnvName, are written as <GUID>/<INVNUM>.json holding the AUDIT text.
            Assert.Equal("", prg.AuditDane(drive));
            Assert.Equal("{\"inv\":\"A-1\"}", File.ReadAllText(Path.Combine(_dir, "SERIAL1", "A-1.json")));
            Assert.True(File.Exists(Path.Combine(_dir, "SERIAL1", "A-2.json")));
            Assert.False(File.Exists(Path.Combine(_dir, "SERIAL1", "B-1.json")));
            db.ExecQuery("SELECT INVNUM FROM Invs WHERE INAUDIT = 1 ORDER BY ID;");
            // Both exported invoices are now INAUDIT = 1 and, sorted by ID, come in the order they
            // were inserted.
            Assert.Equal(2, db.RecordCount);
            Assert.Equal("A-2", (string)db.DBDT.Rows[1]["INVNUM"]);
            // A second run finds no unsent invoice of this environment and reports that there are
            // no files.
            Assert.Equal("Nema fajlovi za audit", prg.AuditDane(drive));
        }
    }
}
