namespace VALLENEX.Utilities
{
    public static class WebUtils
    {
        // The invoice key sent to the e-invoice service: the line id in upper-case hexadecimal.
        public static string EINVEncode(long id)
        {
            return id.ToString("X");
        }
    }
}
