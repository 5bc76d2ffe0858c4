/*
 * Integration tests of invoice issuing and of the period check, all through one shared connection.
 * Batch inserts a fresh two-line batch and returns its key, and Invoice issues it through
 * ServiceEINVVNPT. Check runs EGASTT.OpenFinPeriodCheck on a parsed date against the rows that the
 * static constructor seeds. The tests run one at a time because they share tables, and one of them
 * briefly renames the EINV settings row.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using VALLENEX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Against MariaDB and stubs/vnpt.py as stubs/up starts them; every batch is new.
public class JobTests
{
    static ADODB.Connection cn = Connect();

    static ADODB.Connection Connect()
    {
        ADODB.Connection c = new ADODB.Connection();
        c.Open("Server=127.0.0.1;User ID=root;Database=MD");
        return c;
    }

    static ADODB.Recordset RS()
    {
        return new ADODB.Recordset { ActiveConnection = cn };
    }

    static void Sql(string SQL)
    {
        object n;
        cn.Execute(SQL, out n);
    }

    static string Value(string SQL)
    {
        ADODB.Recordset rs = RS();
        rs.Open(SQL);
        // Reads the first column of the first row, so it is used only with queries that always
        // return a row, such as Count or Max.
        return rs.Fields[0].Value.ToString();
    }

    // A new two-line batch of outlet 1; returns the key VNPT gets, the first line's id in hex.
    static string Batch(out string B)
    {
        // This is the next unused batch number: on an empty table, IfNull gives 0 + 1 = 1.
        B = Value("Select IfNull(Max(B), 0) + 1 From GASTT");
        // Both lines are identical. The name carries <, & and > so that escaping is exercised, and
        // Amount is 10 × 25000 = 250000.
        string line = "(" + B + ", 'HD" + B + "', 1, 3, 1, 1, 'Cong ty <A&B>', 'Xang', 'Lit', 10, 25000, 250000, '10%')";
        Sql("Insert Into GASTT(B, N, POS, ET, Fin, i14, CusName, ItemName, Unit, Qty, Price, Amount, VATRate) Values " + line + "," + line);
        // The key is the lowest line id in upper-case hex, as WebUtils.EINVEncode makes it: id 31
        // gives 1F.
        return long.Parse(Value("Select Min(I) From GASTT Where B=" + B)).ToString("X");
    }

    static string Invoice(string TrType, string B, string POS)
    {
        return new ServiceEINVVNPT(RS(), POS, "1", "1").CreateInvoice(TrType, B, "GASTT", new StringBuilder());
    }

    [Fact]
    public void InvoiceIsIssuedAndRecorded()
    {
        string B, key = Batch(out B);
        // The number after the underscore is captured because it is what lands in i11 on every
        // line.
        Match m = Regex.Match(Invoice("HDBL", B, "1"), "^OK:1/001;C26TAA-" + key + "_(\\d+)$");
        Assert.True(m.Success);
        // Both lines are marked, and i9=1 shows that the test settings select TT78.
        Assert.Equal("2", Value("Select Count(*) From GASTT Where B=" + B + " And U4=1 And i9=1 And i11='" + m.Groups[1].Value + "'"));
        Assert.Equal("1", Value("Select Count(*) From EINVLog Where B=" + B + " And ercode=0 And remark='" + m.Value + "'"));
    }

    [Fact]
    public void InvoiceErrorsTakeTheErrorPath()
    {
        string B, key = Batch(out B);
        Assert.StartsWith("OK:", Invoice("HDBL", B, "1"));
        // A second send of the same batch is refused with ERR:13, reported in the ERR|29 form with
        // the key and two 1s.
        Assert.Equal("ERR|29|ERR:13|" + key + "|1|1", Invoice("HDBL", B, "1"));
        Assert.Equal("EINVERROR HD" + B, Value("Select Concat(i11, ' ', i12) From GASTT Where B=" + B + " Order By I Limit 1"));
        Assert.Equal("1", Value("Select Count(*) From EINVLog Where B=" + B + " And ercode=29 And remark='ERR|29| ERR:13'"));

        // A non-numeric batch gives an answer with an empty key field and 0|0.
        Assert.Equal("ERR|29|Loi lay cau lenh SQL o rptSQL||0|0", Invoice("HDBL", "abc", "1"));

        key = Batch(out B);
        // Renaming the row makes the constructor's lookup find nothing. The finally restores the
        // row even if construction throws, and the error only shows when CreateInvoice runs.
        Sql("Update Sysparams Set C='EINV-' Where C='EINV'");
        ServiceEINVVNPT service;
        try { service = new ServiceEINVVNPT(RS(), "1", "1", "1"); }
        finally { Sql("Update Sysparams Set C='EINV' Where C='EINV-'"); }
        Assert.Equal("ERR|29|Chua cau hinh E-Invoice o MD.Sysparams|" + key + "|1|1", service.CreateInvoice("HDBL", B, "GASTT", new StringBuilder()));
    }

    [Fact]
    public void StoredTemplateReplacesDefaultQuery()
    {
        string B, key = Batch(out B);
        // Outlet 9 has no lines, so the default query finds none and VNPT refuses the invoice.
        Assert.Equal("ERR|29|ERR:3|" + key + "|1|1", Invoice("HDBL", B, "9"));

        MemoryStream ms = new MemoryStream();
        using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
        {
            // The template keeps the [=B] and [=DBYEAR] markers and selects only Ten and one item
            // column. It is encoded as AyDeCompress expects: UTF-8, then GZip, then Base64.
            byte[] sql = Encoding.UTF8.GetBytes("Select CusName As Ten, ItemName As HHDVu_THHDVu From GASTT Where B=[=B] And [=DBYEAR]=2011");
            gz.Write(sql, 0, sql.Length);
        }
        Sql("Insert Into RptTemps(C, GRP, tempFile) Values ('EINVSQLTPL', 'EINV', '" + Convert.ToBase64String(ms.ToArray()) + "')");
        key = Batch(out B);
        // Outlet 9 now succeeds because the template's query has no POS filter.
        Assert.StartsWith("OK:1/001;C26TAA-" + key + "_", Invoice("TPL", B, "9"));
    }

    static string Check(string date, string dstids, string TrType, string POSC = "ABC01")
    {
        return new EGASTT { POSC = POSC }.OpenFinPeriodCheck(RS(), D(date), dstids, TrType);
    }

    static long D(string date)
    {
        return BOSL.localsetting.DateTimeParse(ref date);
    }

    // Type PA is open 10/1-20/1/2026, and for outlet 1 only 1/2-10/2/2026; type PB has no period,
    // outlet 3 (CH3) is open 1/3-31/3/2026.
    static JobTests()
    {
        // Insert Ignore lets the seeding rerun where these keys already exist. The FINPERIOD2POS
        // rows and the lock rows are deleted first, so earlier rows of those kinds are gone.
        Sql("Insert Ignore Into BOS.TT Values (11, 'PA'), (12, 'PB')");
        Sql("Insert Ignore Into POS Values (1, 'CH1'), (3, 'CH3')");
        Sql("Insert Ignore Into FINPERIOD Values (11, 11, " + D("10/1/2026") + ", " + D("20/1/2026") + ")");
        Sql("Delete From FINPERIOD2POS");
        Sql("Insert Into FINPERIOD2POS Values (11, 1, " + D("1/2/2026") + ", " + D("10/2/2026") + ")");
        Sql("Delete From Sysparams Where C In ('PERPOSTFROM', 'PERPOSTTO') Or paramClass In ('99', '100')");
        // PERPOSTFROM and PERPOSTTO give CH3 its window. The class 99 row holds a lock time for
        // SLCK and SXYZ, and the class 100 row holds a cut-off day of 31 for SCUT.
        Sql("Insert Into Sysparams Values ('PERPOSTFROM', '" + D("1/3/2026") + "', 'CH3'), ('PERPOSTTO', '" + D("31/3/2026") + "', 'CH3'),"
            + " ('1/6/2026 00:00:00', 'SLCK,SXYZ', '99'), ('31', 'SCUT', '100')");
    }

    [Fact]
    public void PeriodCheckAllowsOpenPeriod()
    {
        Assert.Equal("", Check("5/2/2026 10:00:00", "1", "PA"));
    }

    [Fact]
    public void PeriodCheckRules()
    {
        // The outlet's own period wins over the type's.
        Assert.Equal("1004^Không trong khoảng mở kỳ kế toán phương thức: 15/01/2026 00:00:00 < 01/02/2026 ();", Check("15/1/2026", "1", "PA"));
        // The last day counts in full: 23:59:59 on 10/2 passes, while midnight on 11/2 fails with
        // 1005.
        Assert.Equal("", Check("10/2/2026 23:59:59", "1", "PA"));
        Assert.Equal("1005^Không trong khoảng mở kỳ kế toán phương thức: 11/02/2026 00:00:00 > 10/02/2026 ();", Check("11/2/2026", "1", "PA"));
        // Outlet 2 has none: the type's applies.
        Assert.Equal("", Check("15/1/2026", "2", "PA"));
        Assert.StartsWith("1005^", Check("21/1/2026", "2", "PA"));
        // No period for the type: the outlets' PERPOSTFROM/PERPOSTTO.
        Assert.Equal("1004^Không trong khoảng mở kỳ kế toán phương thức: 28/02/2026 00:00:00 < 01/03/2026 (CH3);", Check("28/2/2026", "3", "PB"));
        Assert.Equal("", Check("28/2/2026", "2", "PB"));
        Assert.Throws<FormatException>(() => Check("15/1/2026", "1,x", "PA"));
    }

    [Fact]
    public void PeriodCheckLocks()
    {
        // The lock date is reported first, before the period's message.
        Assert.Equal("10001^Hệ thống đang khóa dữ liệu đến thời điểm 1/6/2026 00:00:00;", Check("31/5/2026", "1", "PA", "XYZ01"));
        Assert.Equal("", Check("1/6/2026", "2", "PB", "XYZ01"));
        // With cut-off day 31, up to the first of last month stays locked.
        DateTime last = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1);
        Assert.Equal("10003^Hệ thống đang khóa dữ liệu đến thời điểm cuối tháng trước nữa;", Check(last.AddSeconds(-1).ToString("d/M/yyyy H:mm:ss"), "2", "PB", "CUT01"));
        Assert.Equal("", Check(last.ToString("d/M/yyyy H:mm:ss"), "2", "PB", "CUT01"));
    }
}
