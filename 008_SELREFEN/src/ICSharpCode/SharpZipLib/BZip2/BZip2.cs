using System;

namespace ICSharpCode.SharpZipLib.BZip2 {
    /// <summary>
    /// Static helpers that copy a whole stream through a BZip2 stream one byte at a time.
    /// </summary>
    public sealed class BZip2 {
        /// <summary>
        /// Decompress the <paramref name="inStream">input</paramref> writing 
        /// uncompressed data to the <paramref name="outStream">output stream</paramref>
        /// </summary>
        /// <param name="inStream">The readable stream containing data to decompress.</param>
        /// <param name="outStream">The output stream to receive the decompressed data.</param>
        public static void Decompress(System.IO.Stream inStream, System.IO.Stream outStream) {
            if (inStream == null) {
                throw new ArgumentNullException("inStream");
            }

            if (outStream == null) {
                throw new ArgumentNullException("outStream");
            }

            // Decompress disposes outStream when done, while inStream is closed through the BZip2
            // input stream; callers must not reuse either.
            using (outStream) {
                using (var bzipStream = new BZip2InputStream(inStream)) {
                    int b = bzipStream.ReadByte();
                    while (b != -1) {
                        outStream.WriteByte((byte)b);
                        b = bzipStream.ReadByte();
                    }
                }
            }
        }

        /// <summary>
        /// Compress the <paramref name="inStream">input stream</paramref> sending 
        /// result data to <paramref name="outStream">output stream</paramref>
        /// </summary>
        /// <param name="inStream">The readable stream containing data to compress.</param>
        /// <param name="outStream">The output stream to receive the compressed data.</param>
        /// <param name="blockSize">The block size for compression.</param>
        /// <exception cref="ArgumentNullException">Input or output stream is null</exception>
        public static void Compress(System.IO.Stream inStream, System.IO.Stream outStream, int blockSize) {
            if (inStream == null) {
                throw new System.ArgumentNullException("inStream");
            }

            if (outStream == null) {
                throw new System.ArgumentNullException("outStream");
            }

            // Compress disposes inStream, and disposing the BZip2 output stream finishes the
            // compressed data into outStream.
            using (inStream) {
                using (var bzipStream = new BZip2OutputStream(outStream, blockSize)) {
                    int b = inStream.ReadByte();
                    while (b != -1) {
                        bzipStream.WriteByte((byte)b);
                        b = inStream.ReadByte();
                    }
                }
            }
        }

        /// <summary>
        /// Private constructor prevents instances of this static-only class.
        /// </summary>
        private BZip2() {
        }
    }
}
