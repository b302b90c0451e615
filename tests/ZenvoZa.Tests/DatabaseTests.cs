using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace ZenvoZa.Tests
{
    // The creation test deletes DatabaseProc.accdb (beside the tested exe), which every query of
    // the program uses: in the "GLOBALS" collection no other such test runs meanwhile.
    [Collection("GLOBALS")]
    public class DatabaseTests
    {
        static readonly string DbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DatabaseProc.accdb");

        // What the D answer does in Program.Main: unpack emptyDb.zip (copied beside the exe).
        static void UnpackEmptyDatabase()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            ZipFile.ExtractToDirectory(Path.Combine(dir, "emptyDb.zip"), dir);
        }

        static void EnsureUnpacked()
        {
            if (!File.Exists(DbPath))
                UnpackEmptyDatabase();
        }

        [Fact]
        public void Creation_DeclinedWithoutD_ThenUnpackedDatabaseIsOpenedBySqlControl()
        {
            File.Delete(DbPath);
            // Under the test host no D key can be read (Mono's console reads no key when the
            // output is redirected), so the prompt is declined and no file is made.
            Assert.False(DatabaseBootstrap.EnsureDatabase());
            Assert.False(File.Exists(DbPath));

            // EnsureDatabase unpacks the same archive from the exe's resources.
            Assert.NotNull(typeof(SQLControl).Assembly.GetManifestResourceStream("ZenvoZa.emptyDb.zip"));
            UnpackEmptyDatabase();
            Assert.True(DatabaseBootstrap.EnsureDatabase());

            var db = new SQLControl();
            db.ExecQuery("SELECT * FROM Invs WHERE INAUDIT = 0;");
            Assert.False(db.HasException(), db.Exception);
            Assert.Equal(0, db.RecordCount);
        }

        [Fact]
        public void AddParam_BindsInOrderAndIsClearedAfterTheQuery()
        {
            EnsureUnpacked();
            string serial = Guid.NewGuid().ToString("N");
            var db = new SQLControl();
            db.AddParam("@CardSerial", serial);
            db.AddParam("@Environment", "{\"env\":1}");
            db.ExecQuery("INSERT INTO Card (CardSerial, Environment) VALUES (?, ?);");
            Assert.False(db.HasException(), db.Exception);
            Assert.Empty(db.Params);

            db.AddParam("@CardSerial", serial);
            db.ExecQuery("SELECT Environment FROM Card WHERE CardSerial = ?;");
            Assert.Equal(1, db.RecordCount);
            Assert.Equal("{\"env\":1}", (string)db.DBDT.Rows[0]["Environment"]);
        }

        [Fact]
        public void FailingStatement_SetsHasExceptionAndMessage_NextQueryClearsIt()
        {
            EnsureUnpacked();
            var db = new SQLControl();
            db.AddParam("@x", 1);
            db.ExecQuery("SELECT * FROM NoSuchTable WHERE ID = ?;");
            Assert.True(db.HasException());
            Assert.StartsWith("ExecQuery Error: ", db.Exception);
            Assert.Contains("NoSuchTable", db.Exception);
            Assert.Equal(0, db.RecordCount);
            Assert.Empty(db.Params);

            db.ExecQuery("SELECT * FROM Pack;");
            Assert.False(db.HasException());
        }
    }
}
