/*
 * Shared line-break strings, with "\r\n" listed before the single "\r" and "\n".
 */
namespace TalneLin.Helper
{
    public static class TextConstants
    {
        public static readonly string[] LineSeparators = { "\r\n", "\r", "\n" };
    }
}
