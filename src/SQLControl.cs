/*
 * Collects OleDb command parameters and reports whether an error message has been recorded.
 */
using System.Collections.Generic;
using System.Data.OleDb;


namespace ZenvoZa
{
    public partial class SQLControl
    {
        public List<OleDbParameter> Params = new List<OleDbParameter>();

        /// <summary>
        /// OleDb binds parameters by position, so AddParam calls must follow the order of the
        /// placeholders in the command text.
        /// </summary>
        public void AddParam(string Name, object Value)
        {
            Params.Add(new OleDbParameter(Name, Value));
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
