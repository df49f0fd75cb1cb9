/*
 * Reads little-endian values from a window of a byte array, advancing a cursor. Every read first
 * checks how many bytes are left before the window end and throws IndexOutOfRangeException when
 * too few remain. The composite reads are built from the fixed-width readers and the 7-bit varint
 * reader below. One instance can be reused by calling Set.
 */
using System;
using System.Text;
using UnityEngine;

namespace InsideCoop.Util
{
    public sealed class PacketReader
    {
        /// <summary>
        /// Set stores the caller's array itself; nothing is copied.
        /// </summary>
        byte[] m_buf;
        int m_pos;
        /// <summary>
        /// Exclusive end of the window: offset plus count.
        /// </summary>
        int m_end;

        public PacketReader()
        {
        }

        public PacketReader(byte[] buf, int offset, int count)
        {
            Set(buf, offset, count);
        }

        public void Set(byte[] buf, int offset, int count)
        {
            m_buf = buf;
            m_pos = offset;
            m_end = offset + count;
        }

        public int Remaining { get { return m_end - m_pos; } }
        public int Position { get { return m_pos; } }
        public byte[] Buffer { get { return m_buf; } }

        void Need(int n)
        {
            if (m_pos + n > m_end) throw new IndexOutOfRangeException("PacketReader underflow");
        }

        public int U8() { Need(1); return m_buf[m_pos++]; }

        public bool Bool() { return U8() != 0; }

        /// <summary>
        /// Low byte first: bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        public int U16()
        {
            Need(2);
            int v = m_buf[m_pos] | (m_buf[m_pos + 1] << 8);
            m_pos += 2;
            return v;
        }

        public uint U32()
        {
            Need(4);
            int v = m_buf[m_pos] | (m_buf[m_pos + 1] << 8) |
                    (m_buf[m_pos + 2] << 16) | (m_buf[m_pos + 3] << 24);
            m_pos += 4;
            return (uint)v;
        }

        public int I32() { return unchecked((int)U32()); }

        /// <summary>
        /// Low word first, so if the second U32 throws, the cursor is left four bytes further on.
        /// </summary>
        public ulong U64()
        {
            ulong lo = U32();
            ulong hi = U32();
            return lo | (hi << 32);
        }

        public float F32()
        {
            var fb = new FloatBits();
            fb.U = U32();
            return fb.F;
        }

        /// <summary>
        /// Seven bits per byte, lowest group first, with the high bit meaning more bytes follow:
        /// 0xAC, 0x02 gives 44 + 2·128 = 300. A sixth byte that still has the high bit set throws
        /// FormatException.
        /// </summary>
        public uint VarU()
        {
            uint v = 0;
            int shift = 0;
            while (true)
            {
                int b = U8();
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
                if (shift > 35) throw new FormatException("VarU too long");
            }
            return v;
        }

        /// <summary>
        /// Zigzag decoding: 0→0, 1→-1, 2→1, 3→-2, 4→2.
        /// </summary>
        public int VarI()
        {
            uint n = VarU();
            return unchecked((int)(n >> 1) ^ -((int)(n & 1)));
        }

        /// <summary>
        /// A prefix of 0 means null; otherwise prefix minus one UTF-8 bytes follow, so a prefix of
        /// 1 gives the empty string.
        /// </summary>
        public string Str()
        {
            uint n = VarU();
            if (n == 0) return null;
            int len = (int)n - 1;
            Need(len);
            string s = Encoding.UTF8.GetString(m_buf, m_pos, len);
            m_pos += len;
            return s;
        }

        public void Bytes(byte[] dst, int offset, int count)
        {
            Need(count);
            System.Buffer.BlockCopy(m_buf, m_pos, dst, offset, count);
            m_pos += count;
        }

        public void Skip(int n) { Need(n); m_pos += n; }

        /// <summary>
        /// C# evaluates arguments left to right, so components are read in x, y, z, w order.
        /// </summary>
        public Vector2 Vec2() { return new Vector2(F32(), F32()); }
        public Vector3 Vec3() { return new Vector3(F32(), F32(), F32()); }
        public Vector4 Vec4() { return new Vector4(F32(), F32(), F32(), F32()); }
        public Quaternion Quat() { return new Quaternion(F32(), F32(), F32(), F32()); }
        public Color Col() { return new Color(F32(), F32(), F32(), F32()); }

        /// <summary>
        /// Four raw bytes, one per channel, unlike Col's four floats.
        /// </summary>
        public Color32 Col32()
        {
            Need(4);
            var c = new Color32(m_buf[m_pos], m_buf[m_pos + 1], m_buf[m_pos + 2], m_buf[m_pos + 3]);
            m_pos += 4;
            return c;
        }

        public Rect Rect()
        {
            return new Rect(F32(), F32(), F32(), F32());
        }
    }
}
