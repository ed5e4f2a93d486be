/*
 * Packs a string into Base64 text holding its GZip-compressed ASCII bytes plus four trailing bytes
 * with the uncompressed length, and unpacks it again. CompressString appends the length through
 * AddDataCount before encoding. DecompressString reads the length from the tail, strips it with
 * RemoveDataCount, and inflates no more bytes than it says.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace JalviTor.WFDashboard.Helpers
{
    internal static class StringTools
    {
        static readonly Encoding AsciiEncoding = Encoding.ASCII;
        // The last bytes of the compressed array are used to store how many bytes the original string contains.
        // Since we're using int.MaxValue as the capacity, this requires a maximum of 4 bytes.
        static readonly int LengthDataByteCount = 4;  

        public static string CompressString(string inputString)
        {
            if (String.IsNullOrEmpty(inputString)) return string.Empty; 
            byte[] compressed = null;
            byte[] inputArray = AsciiEncoding.GetBytes(inputString);
            
            using (MemoryStream ms = new MemoryStream()) {
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress)) {
                    zip.Write(inputArray, 0, inputArray.Length);
                }
                // ms is read only after the GZip stream is disposed, because the compressed data
                // reaches ms when that stream closes.
                compressed = ms.ToArray();
            }
            return Convert.ToBase64String(
            AddDataCount(compressed, inputArray.Length)); 
        }

        public static string DecompressString(string inputString)
        {
            // Null or empty input yields an empty string in both directions, so an empty value
            // never passes through GZip.
            if (String.IsNullOrEmpty(inputString)) return string.Empty; 
            string result = string.Empty;
            byte[] collapsed = Convert.FromBase64String(inputString);
            // The length sits in the last four bytes in BitConverter's byte order; for "abc" it
            // reads 3. Invalid Base64, or a decoded array shorter than four bytes, makes this line
            // or the one before it throw.
            int size = BitConverter.ToInt32(collapsed, collapsed.Length - LengthDataByteCount);
            using (MemoryStream ms = new MemoryStream(RemoveDataCount(collapsed)))
            using (MemoryStream output = new MemoryStream()) {
                using (GZipStream unzip = new GZipStream(ms, CompressionMode.Decompress)) {
                    byte[] buffer = new byte[4096];
                    long remaining = size;
                    int read;
                    // Reads at most 4096 bytes at a time and never past the stored length, so a
                    // length of 10000 is read as 4096, 4096 and 1808. The loop also stops early if
                    // the stream ends.
                    while (remaining > 0 &&
                           (read = unzip.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0) {
                        output.Write(buffer, 0, read);
                        remaining -= read;
                    }
                }
                result = AsciiEncoding.GetString(output.ToArray());
            }
            return result; 
        }

        private static byte[] AddDataCount(byte[] inputArray, int length)
        {
            byte[] countBytes = BitConverter.GetBytes(length);
            
            Array.Resize<byte>(ref inputArray, inputArray.Length + LengthDataByteCount); 
            
            Array.Copy(countBytes, 0, inputArray, 
                inputArray.Length - LengthDataByteCount, 
                LengthDataByteCount); 
            return inputArray; 
         }

        private static byte[] RemoveDataCount(byte[] inputArray)
        {
            Array.Resize<byte>(ref inputArray, inputArray.Length - LengthDataByteCount); 
            return inputArray;  
        }
    }
}
