/*
 * Decides whether a transaction time may still be posted, given open accounting periods and
 * data-lock settings. It returns an empty string when posting is allowed, and otherwise one or
 * more "code^message;" segments. OpenFinPeriodCheck takes a period range from the first of three
 * sources that returns rows. It then reads a lock date and a cutoff day from system parameters
 * that are matched on the first three characters of POSC. Finally it compares date1 with each
 * limit in turn. RS1 is opened and closed for each query, so one recordset object is reused
 * throughout.
 */
using System;
using System.Linq;
using ADODB;
using BOS;
using BOSComon;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BOSL;
using dbsys;
using System.Net.Cache;
using System.Security.Cryptography.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using WebSecurity;
using System.Windows;

namespace VALLENEX
{
    public partial class EGASTT
    {
        /// <summary>
        /// Outlet code used by OpenFinPeriodCheck. It must hold at least three characters before
        /// that call, or Substring throws.
        /// </summary>
        public string POSC;

        //Check dữ liệu có nằm trong Khóa Lập Chứng Từ
        public string OpenFinPeriodCheck(ADODB.Recordset RS1, Int64 date1, string dstids, string TrType)
        {
            // The lock checks return at once with a single message. The two period checks append
            // to res, so both 1004 and 1005 can appear together.
            string res = "";
            string lockDateText = "";
            string posCode = "";
            string lastMonthStartText = "";
            Int64 fromDate = 0, toDate = 0, lockDate = 0, cutoffDay = 0;
            Int64 now;
            Int64 monthStart, lastMonthStart;
            // Doubles single quotes so the transaction type can sit inside the SQL literal. A null
            // TrType becomes an empty string.
            string trTypeSafe = (TrType ?? "").Replace("'", "''");
            // Only numbers joined by commas reach the IN clauses. A non-numeric entry, or an empty
            // or null dstids, throws FormatException here.
            string dstIdList = ToIdList(dstids);
            // First source is the period set for this transaction type at the given outlets. Only
            // the first returned row is read.
            string sqlt = "Select FINPERIOD2POS.FromDate, FINPERIOD2POS.ToDate from FINPERIOD2POS " +
                            " Inner Join FINPERIOD on FINPERIOD.I = FINPERIOD2POS.FINPERIOD " +
                            " Inner join BOS.TT on TT.I = FINPERIOD.TT " +
                            " Where TT.C='" + trTypeSafe + "' And FINPERIOD2POS.POS In (" + dstIdList + ")";
            RS1.Open(sqlt);
            if (RS1.EOF == false)
            {
                fromDate = Int64.Parse(RS1.Fields[0].Value.ToString());
                toDate = Int64.Parse(RS1.Fields[1].Value.ToString());
            }
            else
            {
                RS1.Close();
                // Second source is the period for the transaction type with no outlet filter.
                sqlt = "Select FromDate, ToDate from FINPERIOD Inner join BOS.TT on TT.I = FINPERIOD.TT Where TT.C='" + trTypeSafe + "'";
                RS1.Open(sqlt);
                if (RS1.EOF == false)
                {
                    fromDate = Int64.Parse(RS1.Fields[0].Value.ToString());
                    toDate = Int64.Parse(RS1.Fields[1].Value.ToString());
                }
                else
                {
                    RS1.Close();
                    // Last fallback, per-outlet system parameters; with several outlets, later
                    // rows overwrite earlier ones, and posCode keeps the outlet code of the last row
                    // read.
                    sqlt = "Select Sysparams.C, SysValue, POS.C From SysParams Inner Join POS On paramClass=POS.C Where Sysparams.C In ('PERPOSTFROM','PERPOSTTO') And SysValue is Not Null And POS.I In (" + dstIdList + ")";
                    RS1.Open(sqlt);
                    while (RS1.EOF == false)
                    {
                        if (RS1.Fields[0].Value.ToString() == "PERPOSTFROM")
                        {
                            fromDate = Int64.Parse(RS1.Fields[1].Value.ToString());
                            posCode = RS1.Fields[2].Value.ToString();
                        }
                        else
                        {
                            toDate = Int64.Parse(RS1.Fields[1].Value.ToString());
                            posCode = RS1.Fields[2].Value.ToString();
                        }
                        RS1.MoveNext();
                    }
                }
            }
            RS1.Close();
            // The lock date comes from column C, not from sysvalue. Class 99 rows qualify when
            // sysvalue contains "S" followed by the first three characters of POSC.
            sqlt = "Select C, sysvalue, paramClass From MD.Sysparams Where PARAMCLASS=99 And CharIndex('S" + POSC.Substring(0, 3) + "',sysvalue)>0";
            // Class 100 rows, matched the same way, hold the cutoff day of the month in C.
            string sqlt1 = "Select C, sysvalue, paramClass From MD.Sysparams Where PARAMCLASS=100 And CharIndex('S" + POSC.Substring(0, 3) + "',sysvalue)>0";
            RS1.Open(sqlt);
            if (RS1.EOF == false)
            {
                lockDateText = RS1.Fields[0].Value.ToString();
                lockDate = BOSL.localsetting.DateTimeParse(ref lockDateText);
            }
            RS1.Close();
            RS1.Open(sqlt1);
            if (RS1.EOF == false)
            {
                cutoffDay = Int64.Parse(RS1.Fields[0].Value.ToString());
            }
            RS1.Close();
            // Current time is taken from the database server, not the local clock.
            now = BOSL.localsetting.SQLgetDate();
            string monthchar = "M";
            string yearchar = "Y";
            string daychar = "D";
            // Month starts are built as day/month/year text. In January of year Y, the previous
            // month start becomes 1/12/(Y-1).
            string monthStartText = "1/" + Convert.ToString(BOSL.localsetting.DateTimePart(now, ref monthchar)) + "/" + Convert.ToString(BOSL.localsetting.DateTimePart(now, ref yearchar)) + " 00:00:00";
            if (BOSL.localsetting.DateTimePart(now, ref monthchar) == 1)
            {
                lastMonthStartText = "1/12/" + Convert.ToString(BOSL.localsetting.DateTimePart(now, ref yearchar) - 1) + " 00:00:00";
            }
            else
            {
                lastMonthStartText = "1/" + Convert.ToString(BOSL.localsetting.DateTimePart(now, ref monthchar) - 1) + "/" + Convert.ToString(BOSL.localsetting.DateTimePart(now, ref yearchar)) + " 00:00:00";
            }
            monthStart = BOSL.localsetting.DateTimeParse(ref monthStartText);
            lastMonthStart = BOSL.localsetting.DateTimeParse(ref lastMonthStartText);
            // A lock date later than date1 blocks posting before any other check is made.
            if (lockDate > 0 && lockDate > date1)
            {
                res = "10001^Hệ thống đang khóa dữ liệu đến thời điểm " + lockDateText + ";";
                return res;
            }
            // With cutoffDay 5, on day 6 or later only the current month is open (10002). On day 5
            // or earlier, the previous month is still open, and only dates before its first day
            // are rejected (10003).
            if (cutoffDay > 0)
            {
                if (BOSL.localsetting.DateTimePart(now, ref daychar) > cutoffDay)
                {
                    if (date1 < monthStart)
                    {
                        res = "10002^Hệ thống đang khóa dữ liệu đến thời điểm cuối tháng trước;";
                        return res;
                    }
                }
                else
                {
                    if (date1 < lastMonthStart)
                    {
                        res = "10003^Hệ thống đang khóa dữ liệu đến thời điểm cuối tháng trước nữa;";
                        return res;
                    }
                }
            }
            // A zero fromDate or toDate means no limit was found, so that check is skipped.
            if (fromDate > 0 && fromDate > date1)
            {
                res = "1004^Không trong khoảng mở kỳ kế toán phương thức: " + BOSL.localsetting.DateTimeStrVN(date1) + " < " + BOSL.localsetting.DateStrVN(fromDate) + " (" + posCode + ");";
            }
            // Adding 86,399 keeps all of toDate's day open. For example, toDate 1,000,000 still
            // accepts date1 up to 1,086,399.
            if (toDate > 0 && toDate + 24 * 60 * 60 - 1 < date1)
            {
                res = res + "1005^Không trong khoảng mở kỳ kế toán phương thức: " + BOSL.localsetting.DateTimeStrVN(date1) + " > " + BOSL.localsetting.DateStrVN(toDate) + " (" + posCode + ");";
            }
            return res;
        }

        /// <summary>
        /// Normalises each piece to its integer form, so " 12, 007" becomes "12,7". An empty piece,
        /// such as one left by a trailing comma, throws FormatException.
        /// </summary>
        private static string ToIdList(string ids)
        {
            string[] parts = (ids ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Int64.Parse(parts[i].Trim(), System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return string.Join(",", parts);
        }
    }
}
