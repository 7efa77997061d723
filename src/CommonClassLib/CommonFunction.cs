using System.Text;

namespace CommonClassLib
{
    public class CommonFunction
    {
        /// <summary>
        /// Frames the text as {(len=N)text} with N counted in characters.
        /// </summary>
        public static byte[] ObjectStringToBytes(string text)
        {
            return Encoding.UTF8.GetBytes("{(len=" + text.Length + ")" + text + "}");
        }

        /// <summary>
        /// Frames the text as {(len=N)text} with N counted in UTF-8 bytes.
        /// </summary>
        public static byte[] ObjectStringToBytes2(string text)
        {
            return Encoding.UTF8.GetBytes("{(len=" + Encoding.UTF8.GetByteCount(text) + ")" + text + "}");
        }
    }
}
