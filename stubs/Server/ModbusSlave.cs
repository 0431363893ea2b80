// Stand-in for a Modbus RTU slave device on a serial line (the other end of a socat pty pair):
// coils, holding and input registers in memory; functions 01 03 04 05 06 0F 10 with CRC-16.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace StubServer
{
    public class ModbusSlave : BackgroundService
    {
        private const int TableSize = 100;
        private readonly string _portName;
        private readonly byte _unitId;
        private readonly bool[] _coils = new bool[TableSize];
        private readonly ushort[] _holding = new ushort[TableSize];
        // 输入寄存器 n 的值为 n
        private readonly ushort[] _input = Enumerable.Range(0, TableSize).Select(i => (ushort)i).ToArray();

        public ModbusSlave(IConfiguration configuration)
        {
            _portName = configuration["serial"];
            _unitId = configuration.GetValue<byte>("UnitId", 1);
        }

        protected override Task ExecuteAsync(CancellationToken token)
        {
            return Task.Run(() =>
            {
                using (var port = new SerialPort(_portName, 9600))
                {
                    port.Open();
                    var frame = new List<byte>();
                    while (!token.IsCancellationRequested)
                    {
                        // 一帧以 20 ms 静默结束
                        Thread.Sleep(20);
                        if (port.BytesToRead > 0)
                        {
                            var buffer = new byte[port.BytesToRead];
                            frame.AddRange(buffer.Take(port.Read(buffer, 0, buffer.Length)));
                            continue;
                        }
                        if (frame.Count == 0)
                            continue;
                        var reply = Handle(frame.ToArray());
                        frame.Clear();
                        if (reply != null)
                            port.Write(reply, 0, reply.Length);
                    }
                }
            }, token);
        }

        /// <summary>
        /// 处理一帧请求；CRC 错误或非本站地址时不应答
        /// </summary>
        private byte[] Handle(byte[] frame)
        {
            // Frames for unit 0 are dropped like any other foreign address, whereas the Modbus
            // standard has slaves carry out broadcast writes without replying.
            if (frame.Length < 8 || frame[0] != _unitId || Crc16(frame, frame.Length - 2) != (frame[^2] | frame[^1] << 8))
                return null;
            byte function = frame[1];
            int address = frame[2] << 8 | frame[3];
            int value = frame[4] << 8 | frame[5];
            var pdu = new List<byte> { function };
            switch (function)
            {
                case 0x01:
                    if (address + value > TableSize)
                        return Exception(function, 0x02);
                    pdu.Add((byte)((value + 7) / 8));
                    for (int i = 0; i < value; i += 8)
                        pdu.Add((byte)Enumerable.Range(0, Math.Min(8, value - i)).Sum(b => _coils[address + i + b] ? 1 << b : 0));
                    break;
                case 0x03:
                case 0x04:
                    var table = function == 0x03 ? _holding : _input;
                    if (address + value > TableSize)
                        return Exception(function, 0x02);
                    pdu.Add((byte)(value * 2));
                    for (int i = 0; i < value; i++)
                        pdu.AddRange(new[] { (byte)(table[address + i] >> 8), (byte)table[address + i] });
                    break;
                case 0x05:
                case 0x06:
                    if (address >= TableSize)
                        return Exception(function, 0x02);
                    if (function == 0x05)
                        _coils[address] = value == 0xFF00;
                    else
                        _holding[address] = (ushort)value;
                    pdu.AddRange(frame.Skip(2).Take(4));
                    break;
                case 0x0F:
                case 0x10:
                    // The request's byte count and the quantity limits are not checked, whereas
                    // the Modbus standard answers a zero or oversized quantity with exception code
                    // 03.
                    if (address + value > TableSize)
                        return Exception(function, 0x02);
                    for (int i = 0; i < value; i++)
                    {
                        if (function == 0x0F)
                            _coils[address + i] = (frame[7 + i / 8] & (1 << (i % 8))) != 0;
                        else
                            _holding[address + i] = (ushort)(frame[7 + i * 2] << 8 | frame[8 + i * 2]);
                    }
                    pdu.AddRange(frame.Skip(2).Take(4));
                    break;
                default:
                    return Exception(function, 0x01);
            }
            return WithCrc(pdu);
        }

        private byte[] Exception(byte function, byte code)
        {
            return WithCrc(new List<byte> { (byte)(function | 0x80), code });
        }

        private byte[] WithCrc(List<byte> pdu)
        {
            pdu.Insert(0, _unitId);
            var crc = Crc16(pdu.ToArray(), pdu.Count);
            pdu.AddRange(new[] { (byte)crc, (byte)(crc >> 8) });
            return pdu.ToArray();
        }

        private static int Crc16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
