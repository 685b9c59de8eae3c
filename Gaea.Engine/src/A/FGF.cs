/*
 * Wraps another stream and applies a bitwise NOT to every byte passing through, so data written
 * lands inverted and data read back is restored: 0x41 is stored as 0xBE and read as 0x41. Length,
 * position, seek, flush and capability calls go straight to the single wrapped stream. Every
 * member catches any exception, passes it with its arguments and locals to IDU, then rethrows it
 * unchanged.
 */
using System;
using System.IO;

namespace A
{
    /// <summary>
    /// A stream wrapper that inverts every byte read or written.
    /// </summary>
    internal sealed class FGF : Stream
    {
        /// <summary>
        /// Set once by the constructor and never replaced; Dispose is not overridden, so closing
        /// this wrapper leaves this stream open.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// No null check here, so a null stream only fails on first use.
        /// </summary>
        internal FGF(Stream stream)
        {
            this.stream = stream;
        }

        public override bool CanRead
        {
            get
            {
                try
                {
                    return stream.CanRead;
                }
                catch (Exception ex)
                {
                    IDU.D(ex, this);
                    throw;
                }
            }
        }

        public override bool CanSeek
        {
            get
            {
                try
                {
                    return stream.CanSeek;
                }
                catch (Exception ex)
                {
                    IDU.D(ex, this);
                    throw;
                }
            }
        }

        public override bool CanWrite
        {
            get
            {
                try
                {
                    return stream.CanWrite;
                }
                catch (Exception ex)
                {
                    IDU.D(ex, this);
                    throw;
                }
            }
        }

        public override void Flush()
        {
            try
            {
                stream.Flush();
            }
            catch (Exception ex)
            {
                IDU.D(ex, this);
                throw;
            }
        }

        public override long Length
        {
            get
            {
                try
                {
                    return stream.Length;
                }
                catch (Exception ex)
                {
                    IDU.D(ex, this);
                    throw;
                }
            }
        }

        /// <summary>
        /// Inversion maps each byte to exactly one byte, so positions and lengths here match the
        /// inner stream one to one.
        /// </summary>
        public override long Position
        {
            get
            {
                try
                {
                    return stream.Position;
                }
                catch (Exception ex)
                {
                    IDU.D(ex, this);
                    throw;
                }
            }
            set
            {
                try
                {
                    stream.Position = value;
                }
                catch (Exception ex)
                {
                    IDU.J(ex, this, value);
                    throw;
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Declared outside the try so the handler can report how many bytes were read and how
            // many were already inverted.
            int ret = default;
            int i = default;
            try
            {
                ret = stream.Read(buffer, offset, count);
                // Only the ret bytes actually read are inverted; at end of stream ret is 0 and the
                // buffer is left as it was.
                for (i = 0; i < ret; i++)
                    buffer[offset + i] = (byte)~buffer[offset + i];
                return ret;
            }
            catch (Exception ex)
            {
                IDU.M(ex, this, buffer, offset, count, ret, i);
                throw;
            }
        }

        /// <summary>
        /// Offsets pass through unchanged because no bytes are added or removed.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            try
            {
                return stream.Seek(offset, origin);
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, offset, origin);
                throw;
            }
        }

        public override void SetLength(long value)
        {
            try
            {
                stream.SetLength(value);
            }
            catch (Exception ex)
            {
                IDU.J(ex, this, value);
                throw;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int i = default;
            try
            {
                // Inverts into a copy so the caller's buffer is not changed: {0x00, 0xFF, 0x10} is
                // written as {0xFF, 0x00, 0xEF}.
                byte[] inverted = new byte[count];
                // A bad offset or count throws here, before anything reaches the inner stream.
                for (i = 0; i < count; i++)
                    inverted[i] = (byte)~buffer[offset + i];
                stream.Write(inverted, 0, count);
            }
            catch (Exception ex)
            {
                IDU.U(ex, this, buffer, offset, count, i);
                throw;
            }
        }
    }
}
