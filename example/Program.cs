// The host's part: opens the connection, hands the library a recordset on it and runs one job.
//   invoice TrType batch TrTab POS COMPANYC U
//   period "dd/MM/yyyy HH:mm:ss" dstids TrType POSC
using System;
using System.Text;
using VALLENEX;

class Program
{
    static void Main(string[] a)
    {
        ADODB.Connection cn = new ADODB.Connection();
        cn.Open(Environment.GetEnvironmentVariable("VALLENEX_DB") ?? "Server=127.0.0.1;User ID=root;Database=MD");
        ADODB.Recordset rs = new ADODB.Recordset { ActiveConnection = cn };
        if (a[0] == "invoice")
        {
            StringBuilder log = new StringBuilder();
            Console.WriteLine(new ServiceEINVVNPT(rs, a[4], a[5], a[6]).CreateInvoice(a[1], a[2], a[3], log));
            Console.Write(log);
        }
        else
            Console.WriteLine(new EGASTT { POSC = a[4] }.OpenFinPeriodCheck(rs, BOSL.localsetting.DateTimeParse(ref a[1]), a[2], a[3]));
    }
}
