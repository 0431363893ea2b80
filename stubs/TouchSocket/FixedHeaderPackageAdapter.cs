// Stand-in for the TouchSocket library (not served by any registry here): the fixed-header
// package adapter, with a 4-byte little-endian length before each package.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace TouchSocket.Sockets
{
    public enum FixedHeaderType
    {
        /// <summary>
        /// 4 字节小端长度头
        /// </summary>
        Int
    }

    public class FixedHeaderPackageAdapter
    {
        private readonly List<byte> _pending = new List<byte>();

        public FixedHeaderType FixedHeaderType { get; set; }

        internal byte[] Pack(byte[] data)
        {
            var frame = new byte[4 + data.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
            data.CopyTo(frame, 4);
            return frame;
        }

        /// <summary>
        /// 接收数据并拆出完整的包，不完整的部分留待下次
        /// </summary>
        internal List<byte[]> Unpack(ReadOnlySpan<byte> data)
        {
            _pending.AddRange(data.ToArray());
            var packages = new List<byte[]>();
            while (_pending.Count >= 4)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(_pending.GetRange(0, 4).ToArray());
                if (_pending.Count < 4 + length)
                    break;
                packages.Add(_pending.GetRange(4, length).ToArray());
                _pending.RemoveRange(0, 4 + length);
            }
            return packages;
        }
    }
}
