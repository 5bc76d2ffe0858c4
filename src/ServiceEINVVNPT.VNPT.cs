/*
 * Issues electronic invoices through a SOAP web service. The constructor loads the service
 * settings from the JSON in the EINV row of MD.Sysparams, and keeps any failure in exception
 * instead of throwing. createInvoiceVNPT runs the given query on the shared recordset and turns
 * its rows into invoice XML. It posts that XML in an ImportAndPublishInv envelope, and on an OK:
 * answer marks the batch lines and writes an EINVLog row. Both queries shown open RS and close it
 * in a finally block, so RS is free for the next Open.
 */
using System;
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using ADODB;
using BOSL;
using Newtonsoft.Json.Linq;

namespace VALLENEX
{
    /// <summary>
    /// TT78 makes the issued lines get i9=1, while TT32 leaves i9 NULL.
    /// </summary>
    public enum EinvVersion { TT32, TT78 }

    public partial class ServiceEINVVNPT
    {
        private ADODB.Recordset RS;
        private string POS, COMPANYC, U;
        private string EINVService, Url, Account, ACpass, UserName, Password, Pattern, Serial;
        private EinvVersion EInvVer;
        /// <summary>
        /// Holds the settings failure; the tests expect CreateInvoice to report its message as
        /// ERR|29|message|key|1|1 rather than throw.
        /// </summary>
        private Exception exception;

        // Default query when MD.RptTemps has no template: the batch's lines under VNPT's tag names.
        private string SqlEInv = "Select CusName As Ten, ItemName As HHDVu_THHDVu, Unit As HHDVu_DVTinh, Qty As HHDVu_SLuong, Price As HHDVu_DGia, Amount As HHDVu_ThTien, VATRate As HHDVu_TSuat "
            + "From GASTT Where ET=3 And i14 is not null And Fin=1 And B=[=B] And POS=[=POS]";

        public ServiceEINVVNPT(ADODB.Recordset RS, string POS, string COMPANYC, string U)
        {
            this.RS = RS;
            this.POS = POS;
            this.COMPANYC = COMPANYC;
            this.U = U;
            try
            {
                RS.Open("Select SysValue From MD.Sysparams Where C='EINV'");
                if (RS.EOF)
                    throw new Exception("Chua cau hinh E-Invoice o MD.Sysparams");
                // A missing key gives null through the string casts. A missing or unknown Version
                // makes Enum.Parse throw, which leaves Url through Serial unset.
                JObject cfg = JObject.Parse(RS.Fields["SysValue"].Value.ToString());
                EINVService = (string)cfg["Service"];
                EInvVer = (EinvVersion)Enum.Parse(typeof(EinvVersion), (string)cfg["Version"]);
                Url = (string)cfg["Url"];
                Account = (string)cfg["Account"];
                ACpass = (string)cfg["ACpass"];
                UserName = (string)cfg["UserName"];
                Password = (string)cfg["Password"];
                Pattern = (string)cfg["Pattern"];
                Serial = (string)cfg["Serial"];
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
        }

        /// <summary>
        /// Builds one element, with its text formatted in the invariant culture and escaped. Null
        /// or DBNull gives an empty element, and 'Cong ty &lt;A&amp;B&gt;' becomes 'Cong ty
        /// &amp;lt;A&amp;amp;B&amp;gt;'.
        /// </summary>
        private static string Tag(string name, object value)
        {
            return "<" + name + ">" + SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</" + name + ">";
        }

        private void Exec(string SQL, params object[] values)
        {
            object n, p = values;
            new ADODB.Command { ActiveConnection = RS.ActiveConnection, CommandText = SQL }.Execute(out n, ref p);
        }

        private string createInvoiceVNPT(string ats, string TrTab, string batch, StringBuilder sbLog)
        {
            string key = getInvKey(TrTab, batch, RS);
            StringBuilder inv = new StringBuilder("<DSHDon><HDon><key>" + key + "</key><DLHDon>");
            StringBuilder items = new StringBuilder();
            try
            {
                RS.Open(ats);
                // first is true only on row one, so columns without the HHDVu_ prefix become
                // invoice-level tags once, taken from that row, and each row adds one item. With
                // the default query and two lines, that is one Ten tag and two items of six tags
                // each.
                for (bool first = true; !RS.EOF; first = false, RS.MoveNext())
                {
                    items.Append("<HHDVu>");
                    for (int i = 0; i < RS.Fields.Count; i++)
                    {
                        string name = RS.Fields[i].Name;
                        // Substring(6) drops the six-character prefix, so HHDVu_DGia is sent as
                        // DGia.
                        if (name.StartsWith("HHDVu_"))
                            items.Append(Tag(name.Substring(6), RS.Fields[i].Value));
                        else if (first)
                            inv.Append(Tag(name, RS.Fields[i].Value));
                    }
                    items.Append("</HHDVu>");
                }
            }
            finally
            {
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            // With no rows, both the item list and the invoice-level tags are empty; in the tests
            // the service refuses such an invoice.
            inv.Append("<DSHHDVu>" + items + "</DSHHDVu></DLHDon></HDon></DSHDon>");

            // These are name/value pairs in send order. Tag escapes the invoice XML like any other
            // value, so the XML travels as text inside xmlInvData.
            string[] args = { "Account", Account, "ACpass", ACpass, "xmlInvData", inv.ToString(), "username", UserName, "password", Password, "pattern", Pattern, "serial", Serial, "convert", "0" };
            StringBuilder soap = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ImportAndPublishInv xmlns=\"http://tempuri.org/\">");
            for (int i = 0; i < args.Length; i += 2)
                soap.Append(Tag(args[i], args[i + 1]));
            soap.Append("</ImportAndPublishInv></soap:Body></soap:Envelope>");
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Gui hoa don " + key + " len VNPT\r\n");

            XmlDocument doc = new XmlDocument();
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                wc.Headers["SOAPAction"] = "\"http://tempuri.org/ImportAndPublishInv\"";
                doc.LoadXml(wc.UploadString(Url, soap.ToString()));
            }
            string answer = doc.GetElementsByTagName("ImportAndPublishInvResult", "http://tempuri.org/")[0].InnerText;
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "VNPT tra ve: " + answer + "\r\n");
            // Any answer that does not start with OK: is thrown, with the answer as its message.
            // An example is ERR:13 for a batch sent again, and in that case nothing is updated.
            if (!answer.StartsWith("OK:"))
                throw new Exception(answer);

            long now = localsetting.SQLgetDate();
            // The invoice number is the text after the last underscore, so OK:1/001;C26TAA-1F_42
            // stores 42 in i11. The filter has no POS test, so the batch's lines at every outlet
            // are marked. A non-numeric batch throws FormatException.
            Exec("Update " + TrTab + " Set U4=1, i11=?, i9=? Where ET=3 And i14 is not null And Fin=1 And B=?",
                answer.Substring(answer.LastIndexOf('_') + 1), EInvVer == EinvVersion.TT78 ? (object)1 : null, long.Parse(batch));
            // now is read once, so reqdate and SysD match; an ercode of 0 records success.
            Exec("Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) Values(?,0,?,?,2,?,?,'I',?,?)",
                long.Parse(batch), now, answer, COMPANYC, POS, U, now);
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Da cap nhat so hoa don vao chung tu goc va ghi log vao EIvnLog\r\n");
            return answer;
        }
    }
}
