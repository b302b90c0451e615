-- Tables of DatabaseProc.accdb, the program's database (an SQLite file off Windows, run through
-- stubs/OleDb.cs). The build turns this into emptyDb.zip (see ZenvoZa.csproj).
-- Types as the code reads them: INTEGER ids come back as Int32, BYTE flags as Byte, DATETIME as
-- DateTime, TEXT as String.

-- The card in use: one row, keyed by the card serial; the rest is set by the boot and by TaxCore
-- commands.
CREATE TABLE Card (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CardSerial TEXT,
    CardReader TEXT,
    InitCompleted BYTE DEFAULT 0,
    EnvName TEXT,
    Environment TEXT,
    TaxCoreApi TEXT,
    TaxRates TEXT,
    NTPServer TEXT,
    NTPTimeDiference TEXT,
    VerifyUrl TEXT,
    Token TEXT,
    TokenTime DATETIME
);

-- Signed invoices' audit packages by card serial (GUID); INAUDIT is 1 once sent to TaxCore.
CREATE TABLE Invs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AUDIT TEXT,
    GUID TEXT,
    INVNUM TEXT,
    INAUDIT BYTE DEFAULT 0,
    ENV TEXT
);

-- Invoice ids (comma list) sent in one audit, by card serial (GUID).
CREATE TABLE Pack (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    GUID TEXT,
    INVIDS TEXT
);
