// Stand-in for ADO (the ADODB COM interop) that the host hands in: runs the SQL on MariaDB,
// SQL Server's stand-in here, through MySqlConnector. Only the members the library calls.
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace ADODB
{
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

    public class Connection
    {
        internal MySqlConnection Db;

        /// <summary>
        /// UserID, Password and Options are ignored here, whereas ADO's Connection.Open uses them
        /// for the login and the open mode.
        /// </summary>
        public void Open(string ConnectionString, string UserID = "", string Password = "", int Options = -1)
        {
            Db = new MySqlConnection(ConnectionString);
            Db.Open();
        }

        public void Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            object p = null;
            new Command { ActiveConnection = this, CommandText = CommandText }.Execute(out RecordsAffected, ref p);
        }
    }

    public class Command
    {
        public object ActiveConnection;
        public string CommandText;

        internal MySqlCommand Prepare(object Parameters)
        {
            MySqlCommand cmd = new MySqlCommand(CommandText, ((Connection)ActiveConnection).Db);
            foreach (object v in (object[])Parameters ?? new object[0])
                cmd.Parameters.Add(new MySqlParameter { Value = v ?? DBNull.Value });
            return cmd;
        }

        /// <summary>
        /// Runs the command only as a non-query and returns nothing, whereas ADO's Command.Execute
        /// returns a Recordset of any rows.
        /// </summary>
        public void Execute(out object RecordsAffected, ref object Parameters, int Options = -1)
        {
            using (MySqlCommand cmd = Prepare(Parameters))
                RecordsAffected = cmd.ExecuteNonQuery();
        }
    }

    public class Recordset
    {
        public object ActiveConnection;
        public Fields Fields;
        List<object[]> rows;
        int pos;

        public int State { get { return (int)(rows == null ? ObjectStateEnum.adStateClosed : ObjectStateEnum.adStateOpen); } }
        public bool EOF { get { return pos >= rows.Count; } }

        public void Open(object Source)
        {
            if (rows != null)
                throw new InvalidOperationException("Operation is not allowed when the object is open.");
            using (MySqlDataReader r = new Command { ActiveConnection = ActiveConnection, CommandText = (string)Source }.Prepare(null).ExecuteReader())
            {
                string[] names = new string[r.FieldCount];
                for (int i = 0; i < names.Length; i++)
                    names[i] = r.GetName(i);
                List<object[]> all = new List<object[]>();
                while (r.Read())
                {
                    object[] row = new object[names.Length];
                    r.GetValues(row);
                    all.Add(row);
                }
                rows = all;
                pos = 0;
                Fields = new Fields(this, names);
            }
        }

        /// <summary>
        /// Past the end, this only moves the position, whereas ADO raises an error when MoveNext is
        /// called with EOF already true.
        /// </summary>
        public void MoveNext() { pos++; }
        public void Close() { rows = null; Fields = null; }
        internal object Value(int i) { return rows[pos][i]; }
    }

    public class Fields
    {
        readonly Recordset rs;
        readonly string[] names;
        internal Fields(Recordset rs, string[] names) { this.rs = rs; this.names = names; }

        public int Count { get { return names.Length; } }
        public Field this[object Index]
        {
            get
            {
                int i = Index is string ? Array.FindIndex(names, n => string.Equals(n, (string)Index, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(Index);
                if (i < 0 || i >= names.Length)
                    throw new IndexOutOfRangeException("Item cannot be found in the collection: " + Index);
                return new Field { Name = names[i], Value = rs.Value(i) };
            }
        }
    }

    public class Field
    {
        public string Name;
        public object Value;
    }
}
