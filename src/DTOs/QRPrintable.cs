/*
 * Holds image bytes copied once from a memory stream; GetBytes returns that same array.
 */
using System.IO;

namespace com.seltenex.QR.DTOs
{
    public class QRPrintable
    {
        readonly byte[] Data;

        internal QRPrintable(MemoryStream stream)
        {
            this.Data = stream.ToArray();
        }
        internal byte[] GetBytes()
        {
            return Data;
        }
    }
}
