using System;
using ADODB;

namespace dbsys
{
    public static class databasesys
    {
        // Runs one statement on the connection of the given recordset; an empty one throws.
        public static void SQLExec(ref Recordset RS, ref string SQL, ref bool q, ref string sh, ref string t6, ref string TB, ref long id, ref string dicFc)
        {
            if (string.IsNullOrEmpty(SQL))
                throw new ArgumentException("SQL rong");
            object n;
            ((Connection)RS.ActiveConnection).Execute(SQL, out n);
        }
    }
}
