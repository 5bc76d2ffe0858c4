using System;
using System.Data.OleDb;
using VALLENEX.Utilities;
using VALLENEX;
using Newtonsoft.Json;
namespace VALLENEX
{
    public partial class ServiceEINVVNPT
    {
        private string getInvKey(string TrTab, string batch, ADODB.Recordset RS)
        {
            string Key = "";
            try
            {
                long batchNo;
                // A batch that is not a number throws here, lands in the empty catch, and so
                // yields "".
                if (!long.TryParse(batch, out batchNo))
                    throw new Exception();
                string SQL = "Select I INVKEY, i2 INVDATE From " + TrTab + " Where ET=3 And i14 is not null And Fin=1 And B=" + batchNo;
                RS.Open(SQL);
                if (!RS.EOF)
                {
                    long InvDate = (RS.Fields["INVDATE"].Value is DBNull ? 0 : long.Parse(RS.Fields["INVDATE"].Value.ToString()));
                    Key = (RS.Fields["INVKEY"].Value is DBNull ? "" : WebUtils.EINVEncode(long.Parse(RS.Fields["INVKEY"].Value.ToString())));
                }
                else
                    throw new Exception();
            }
            catch
            { }
            finally
            {
                // The state check covers a failed Open, so the shared recordset ends closed and
                // the caller can reuse it.
                if (RS.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            return Key;
        }
        private string getSqlUpdate(string TrTab, string batch, ADODB.Recordset RS)
        {
            string tbtn = "";
            string sql = "";
            try
            {
                long batchNo;
                if (!long.TryParse(batch, out batchNo))
                    throw new Exception();
                string SQL = "Select I, N, i2 INVDATE From " + TrTab + " Where ET=3 And i14 is not null And Fin=1 And B=" + batchNo;
                RS.Open(SQL);
                if (!RS.EOF)
                {
                    tbtn = (RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString());

                    long InvDate = (RS.Fields["INVDATE"].Value is DBNull ? 0 : long.Parse(RS.Fields["INVDATE"].Value.ToString()));
                    string It = RS.Fields["I"].Value is DBNull ? "" : RS.Fields["I"].Value.ToString(); 
                    // Quotes in N are doubled, so "A'B" becomes 'A''B'. i9 is 1 under TT78 and
                    // null otherwise.
                    sql = "Update " + TrTab + " Set U4=3, i11='EINVERROR',i12='" + tbtn.Replace("'", "''") + "', i9 = " + (EInvVer == EinvVersion.TT78 ? "1" : "null") + " Where I In (" + It + ")";
                }
                else
                    throw new Exception();
            }
            catch
            { }
            finally
            {
                if (RS.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            return sql;
        }
    }
}
