// Replaces the network library: the byte buffer that a message is read from or written into.
// Little-endian as BitConverter writes; a bool is one byte; a string or a byte array is an int length and then its bytes.
using System;
using System.Text;

namespace WindCompany.Network
{
    public class Datagram
    {
        public byte[] buffer;
        public int index;

        public Datagram(int size) : this(new byte[size]) { }

        public Datagram(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public Datagram Reset()
        {
            index = 0;
            return this;
        }

        public Datagram Seek(int index)
        {
            this.index = index;
            return this;
        }

        public Datagram Write(byte value)
        {
            buffer[index++] = value;
            return this;
        }

        public Datagram Write(bool value)
        {
            return Write(Convert.ToByte(value));
        }

        public Datagram Write(int value)
        {
            return Put(BitConverter.GetBytes(value));
        }

        public Datagram Write(long value)
        {
            return Put(BitConverter.GetBytes(value));
        }

        public Datagram Write(string value)
        {
            return Write(Encoding.UTF8.GetBytes(value));
        }

        public Datagram Write(byte[] value, int offset = 0)
        {
            Write(value.Length - offset);
            Array.Copy(value, offset, buffer, index, value.Length - offset);
            index += value.Length - offset;
            return this;
        }

        private Datagram Put(byte[] bytes)
        {
            Array.Copy(bytes, 0, buffer, index, bytes.Length);
            index += bytes.Length;
            return this;
        }

        public bool Read(ref byte value, ref int remaining)
        {
            if (!Take(1, ref remaining))
                return false;
            value = buffer[index - 1];
            return true;
        }

        public bool Read(ref int value, ref int remaining)
        {
            if (!Take(4, ref remaining))
                return false;
            value = BitConverter.ToInt32(buffer, index - 4);
            return true;
        }

        public bool Read(ref long value, ref int remaining)
        {
            if (!Take(8, ref remaining))
                return false;
            value = BitConverter.ToInt64(buffer, index - 8);
            return true;
        }

        public bool Read(ref byte[] value, ref int remaining)
        {
            int length = 0;
            if (!Read(ref length, ref remaining) || length < 0 || !Take(length, ref remaining))
                return false;
            value = buffer[(index - length)..index];
            return true;
        }

        public bool Read(ref string value, ref int remaining)
        {
            byte[] bytes = null;
            if (!Read(ref bytes, ref remaining))
                return false;
            value = Encoding.UTF8.GetString(bytes);
            return true;
        }

        private bool Take(int count, ref int remaining)
        {
            if (remaining < count)
                return false;
            index += count;
            remaining -= count;
            return true;
        }
    }
}
