/*
 * Builds an e-invoice for one batch: it loads a query template from MD.RptTemps, or uses SqlEInv
 * when no row matches, fills in its placeholders, and passes it to createInvoiceVNPT when
 * EINVService is "VNPT". Any exception, including one already stored in the exception field, is
 * turned into an error string. Before returning it, the code tries to write the error onto the
 * source record and insert an EINVLog row. The shared RS recordset is closed after the lookup so
 * it can be reused for those writes, and every step appends to sbLog.
 */
using System;
using ADODB;

using System.Data.SqlClient;
using BosBase;

using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

using Newtonsoft.Json;
using BOSL;
using BOSB;
using dbsys;

using Newtonsoft.Json.Linq;
using WebSecurity;

using System.Text;

namespace VALLENEX
{
    public partial class ServiceEINVVNPT
    {
        public string CreateInvoice(string TrType,  string batch , string TrTab, StringBuilder sbLog)
        {
            // Stays empty when EINVService is not "VNPT" and nothing throws, so the caller then
            // receives "".
            string rText = "";
            try
            {
                // A stored exception skips the lookup entirely and goes straight to the error
                // handling below.
                if (exception != null)
                    throw exception;
                string ats = "";
                try
                {
                    try
                    {
                        // CHARINDEX matches by substring, so TrType "SI" matches a C value
                        // containing "EINVSQLSI" and also one containing "EINVSQLSI2". Only the
                        // current, first row is read.
                        string sql = "Select tempFile From MD.RptTemps Where GRP = N'EINV' And CHARINDEX('EINVSQL" + (TrType ?? "").Replace("'", "''") + "',C) > 0";
                        RS.Open(sql);

                        if (!RS.EOF)
                        {
                            if (RS.Fields["tempFile"].Value is DBNull)
                                ats = "";
                            else
                                ats = RS.Fields["tempFile"].Value.ToString();

                            // Only stored templates pass through this step; the SqlEInv fallback
                            // is used exactly as it is.
                            ats = BUtils.AyDeCompress(ref ats);
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lay xong cau lenh SQL truy van du lieu\r\n");
                        }
                        else
                        {
                            ats = SqlEInv;
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chua cau hinh cau lenh SQL truy van du lieu o MD.RptTemps, lấy câu lệnh mặc định!\r\n");
                        }
                        ats = ats.Replace("[=DBYEAR]", "2011");
                        // long.Parse rejects a non-numeric batch and normalizes the text, so "007"
                        // becomes "7". A failure here is rethrown below as a generic template
                        // error.
                        ats = ats.Replace("[=B]", long.Parse(batch).ToString());
                        ats = ats.Replace("[=POS]", POS);
                    }
                    catch (Exception ex)
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Loi lay cau lenh SQL truy van du lieu!\r\n" +
                                        ex.ToString() + "\r\n");
                        throw new Exception("Loi lay cau lenh SQL o rptSQL");
                    }
                }
                finally
                {
                    // Runs on both success and failure, so RS is closed before createInvoiceVNPT
                    // and the error writes use it.
                    if (RS.State != (int)ObjectStateEnum.adStateClosed)
                        RS.Close();
                }

                if (EINVService == "VNPT")
                    rText = createInvoiceVNPT(ats, TrTab, batch, sbLog);
            }
            catch (Exception ex)
            {
                // Each flag drops to 0 when its write fails: ecode for the source-record update,
                // ecodesys for the log insert.
                int ecode = 1, ecodesys = 1;
                string InvKey = getInvKey(TrTab, batch, RS);
                string SQL = getSqlUpdate(TrTab, batch, RS);
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Loi trong khi lay thong so cau hinh E-Invoice ");

                try
                {
                    bool q = true;
                    string sh = "";
                    string t6 = "";
                    string dicFc = "U";
                    // Parsing batch again here can throw; that is caught below and only clears
                    // ecode.
                    long id = long.Parse(batch);
                    databasesys.SQLExec(ref RS, ref SQL, ref q, ref sh, ref t6, ref TrTab, ref id, ref dicFc);
                    sbLog.Append("(Da update loi tao vao chung tu goc, ");
                }
                catch
                {
                    sbLog.Append("(Chua update loi tao vao chung tu goc, ");
                    ecode = 0;
                }
                try
                {
                    // The message is cut to 150 characters for the log row, but the returned
                    // string keeps it whole.
                    string remark = ex.Message.Length > 150 ? ex.Message.Substring(0, 150) : ex.Message;
                    SQL = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) "
                        + "Values(" + long.Parse(batch).ToString() + ",29," + localsetting.SQLgetDate().ToString()
                        + ", N'ERR|29| " + remark.Replace("'", "''") + "' ,2," + COMPANYC + "," + POS + ",'I',"
                        + U + "," + localsetting.SQLgetDate().ToString() + ")";
                    bool q = true;
                    string sh = "";
                    string t6 = "";
                    string dicFc = "I";
                    string TB = "EINVLog";
                    long id = -1;
                    databasesys.SQLExec(ref RS, ref SQL, ref q, ref sh, ref t6, ref TB, ref id, ref dicFc);
                    sbLog.Append("(Da ghi log vao EIvnLog)\r\n" + ex + "\r\n");
                }
                catch
                {
                    ecodesys = 0;
                    sbLog.Append("(Chua ghi log vào EIvnLog)\r\n" + ex + "\r\n");
                }
                // For example, "ERR|29|Timeout|K1|1|0" means the source record was updated but the
                // EINVLog insert failed.
                rText = "ERR|29|" + ex.Message + "|" + InvKey + "|" + ecode + "|" + ecodesys;
            }
            return rText;
        }
    }
}
