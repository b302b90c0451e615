using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;


namespace ZenvoZa
{
    /// <summary>
    /// Runs one query per ExecQuery call on a single connection. Parameters queued by AddParam are
    /// used and then cleared by the next ExecQuery, whether that query succeeds or fails.
    /// </summary>
    public class SQLControl
    {
        private OleDbConnection DBCon = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=DatabaseProc.accdb;Jet OLEDB:Database Password=DB_PASSWORD_PLACEHOLDER;");
        private OleDbCommand DBCmd;
        public OleDbDataAdapter DBDA;
        public DataTable DBDT;
        public List<OleDbParameter> Params = new List<OleDbParameter>();
        public int RecordCount;
        public string Exception;

        /// <summary>
        /// OLE DB binds parameters by position to the "?" markers, not by Name. Add them in the
        /// same order as the placeholders appear in the query.
        /// </summary>
        public void AddParam(string Name, object Value)
        {
            Params.Add(new OleDbParameter(Name, Value));
        }

        /// <summary>
        /// Never throws. On failure RecordCount stays 0 and Exception holds the message, so callers
        /// must check HasException or RecordCount before reading DBDT.
        /// </summary>
        public void ExecQuery(string Query)
        {
            RecordCount = 0;
            Exception = "";
            try
            {
                DBCon.Open();
                DBCmd = new OleDbCommand(Query, DBCon);
                foreach (OleDbParameter p in Params)
                {
                    DBCmd.Parameters.Add(p);
                }
                DBDT = new DataTable();
                DBDA = new OleDbDataAdapter(DBCmd);
                RecordCount = DBDA.Fill(DBDT);
            }
            catch (System.Exception e)
            {
                Exception = "ExcQuery Error: " + e.Message;
            }
            finally
            {
                Params.Clear();
                // Closing in finally ensures a failed query never leaves the shared connection
                // open for the next call.
                if ((DBCon.State == ConnectionState.Open)) { DBCon.Close(); }
            }
        }

        public bool HasException()
        {
            if (string.IsNullOrEmpty(Exception))
            {
                return false;
            }
            else
                return true;
        }
    }
}
