/*
 * Reads and writes strings on a stream as a two-byte big-endian length followed by that many UTF-8
 * bytes, flushing after every write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ElroZo.Api
{
    public class StreamString
    {
        private readonly Stream _ioStream;
        private readonly UTF8Encoding _streamEncoding;

        [DebuggerStepThrough]
        public StreamString( Stream ioStream )
        {
            _ioStream = ioStream;
            _streamEncoding = new UTF8Encoding();
        }

        [DebuggerStepThrough]
        public string ReadString()
        {
            // End of stream before or inside the prefix yields null; a zero length yields an empty
            // string.
            var high = _ioStream.ReadByte();
            if ( high < 0 )
            {
                return null;
            }

            var low = _ioStream.ReadByte();
            if ( low < 0 )
            {
                return null;
            }

            // Big-endian: prefix bytes 0x01, 0x02 give 1*256+2 = 258 bytes.
            var length = high * 256 + low;
            if ( length == 0 )
            {
                return "";
            }

            byte[] inBuffer = new byte[length];
            var offset = 0;
            while ( offset < length )
            {
                var read = _ioStream.Read( inBuffer, offset, length - offset );
                if ( read <= 0 )
                {
                    // If the stream ends early, the unread tail stays zero bytes and is still
                    // decoded.
                    break;
                }
                offset += read;
            }

            return _streamEncoding.GetString( inBuffer );
        }

        [DebuggerStepThrough]
        public int WriteString( string outString )
        {
            byte[] outBuffer = _streamEncoding.GetBytes( outString );
            int len = outBuffer.Length;
            // Longer encodings are cut to 65535 bytes on the wire; the return value is the full
            // encoded length plus the two prefix bytes, so "abc" returns 5.
            if ( len > UInt16.MaxValue )
            {
                len = UInt16.MaxValue;
            }
            _ioStream.WriteByte( (byte)(len / 256) );
            _ioStream.WriteByte( (byte)(len & 255) );
            _ioStream.Write( outBuffer, 0, len );
            _ioStream.Flush();

            return outBuffer.Length + 2;
        }
    }
}
