/*
 * Serializes packet fields into one growable little-endian buffer. Session reuses a single
 * instance for every message, and sending uses Buffer up to Length, so any bytes past Length are
 * stale. The receiver must read the fields back in the same order and widths.
 */
using System;
using System.Text;
using UnityEngine;

namespace InsideCoop.Util
{
    /// <summary>
    /// Growable little-endian writer; reused per packet. Varint lengths,
    /// strings as byte count+1 (0 = null), floats raw.
    /// </summary>
    public sealed class ByteWriter
    {
        byte[] m_buf;
        int m_pos;

        public ByteWriter(int capacity = 1024)
        {
            m_buf = new byte[Math.Max(16, capacity)];
        }

        public byte[] Buffer => m_buf;
        public int Length => m_pos;
        /// <summary>
        /// Length follows Position, so moving Position back shortens the message. Growing the
        /// buffer does not clear the bytes it skips over.
        /// </summary>
        public int Position { get => m_pos; set { Ensure(value); m_pos = value; } }

        public void Reset() => m_pos = 0;

        /// <summary>
        /// Doubles the capacity until the needed size fits, copying only the bytes written so far.
        /// For example, 2048 bytes needing 5000 grows to 4096 and then 8192.
        /// </summary>
        void Ensure(int needed)
        {
            if (needed <= m_buf.Length) return;
            int cap = m_buf.Length * 2;
            while (cap < needed) cap *= 2;
            var n = new byte[cap];
            System.Buffer.BlockCopy(m_buf, 0, n, 0, m_pos);
            m_buf = n;
        }

        public void U8(int v) { Ensure(m_pos + 1); m_buf[m_pos++] = (byte)v; }
        public void Bool(bool v) => U8(v ? 1 : 0);
        /// <summary>
        /// Keeps only the low 16 bits of v.
        /// </summary>
        public void U16(int v) { Ensure(m_pos + 2); m_buf[m_pos++] = (byte)v; m_buf[m_pos++] = (byte)(v >> 8); }

        public void U32(uint v)
        {
            Ensure(m_pos + 4);
            m_buf[m_pos++] = (byte)v; m_buf[m_pos++] = (byte)(v >> 8);
            m_buf[m_pos++] = (byte)(v >> 16); m_buf[m_pos++] = (byte)(v >> 24);
        }
        public void I32(int v) => U32((uint)v);
        public void U64(ulong v) { U32((uint)v); U32((uint)(v >> 32)); }

        /// <summary>
        /// Stores the float's 32 bits as they are, by setting F and reading U.
        /// </summary>
        public void F32(float f)
        {
            var fb = new FloatBits { F = f };
            U32(fb.U);
        }

        /// <summary>
        /// Seven bits per byte, lowest first, with the high bit set on every byte but the last, and
        /// at most 5 bytes. For example, 300 is written as 0xAC 0x02.
        /// </summary>
        public void VarU(uint v)
        {
            Ensure(m_pos + 5);
            while (v >= 0x80) { m_buf[m_pos++] = (byte)(v | 0x80); v >>= 7; }
            m_buf[m_pos++] = (byte)v;
        }

        /// <summary>
        /// Zigzag mapping so that small negative numbers stay short: 0→0, −1→1, 1→2, −2→3.
        /// </summary>
        public void VarI(int v) => VarU((uint)((v << 1) ^ (v >> 31)));

        /// <summary>
        /// The prefix is the UTF-8 byte count plus one, so null is 0. For example, "hi" is written
        /// as 03 followed by the two letters.
        /// </summary>
        public void Str(string s)
        {
            if (s == null) { VarU(0); return; }
            int n = Encoding.UTF8.GetByteCount(s);
            VarU((uint)(n + 1));
            Ensure(m_pos + n);
            Encoding.UTF8.GetBytes(s, 0, s.Length, m_buf, m_pos);
            m_pos += n;
        }

        /// <summary>
        /// Raw bytes with no length prefix, so the receiver must know the count.
        /// </summary>
        public void Bytes(byte[] data, int offset, int count)
        {
            Ensure(m_pos + count);
            System.Buffer.BlockCopy(data, offset, m_buf, m_pos, count);
            m_pos += count;
        }

        public void Vec2(Vector2 v) { F32(v.x); F32(v.y); }
        public void Vec3(Vector3 v) { F32(v.x); F32(v.y); F32(v.z); }
        public void Vec4(Vector4 v) { F32(v.x); F32(v.y); F32(v.z); F32(v.w); }
        public void Quat(Quaternion q) { F32(q.x); F32(q.y); F32(q.z); F32(q.w); }
        public void Col(Color c) { F32(c.r); F32(c.g); F32(c.b); F32(c.a); }
        /// <summary>
        /// One byte per channel, unlike Col, which writes four floats.
        /// </summary>
        public void Col32(Color32 c) { Ensure(m_pos + 4); m_buf[m_pos++] = c.r; m_buf[m_pos++] = c.g; m_buf[m_pos++] = c.b; m_buf[m_pos++] = c.a; }
        public void Rect(Rect r) { F32(r.x); F32(r.y); F32(r.width); F32(r.height); }

        /// <summary>
        /// A copy of the written bytes, unaffected by a later Reset.
        /// </summary>
        public byte[] ToArray()
        {
            var a = new byte[m_pos];
            System.Buffer.BlockCopy(m_buf, 0, a, 0, m_pos);
            return a;
        }
    }
}
