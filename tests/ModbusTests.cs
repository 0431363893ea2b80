/*
 * Tests ModbusRtuService over the serial pty pair from ServerFixture, where the other end is the
 * server's Modbus slave at unit 1. Each request names the unit, the start address, and either the
 * values to write or a count to read. Requests typed as short, int, uint or float check how
 * registers are encoded and decoded. Every test works on one service that InitializeAsync opens
 * and DisposeAsync closes.
 */
using System;
using System.Threading.Tasks;
using SyneZo.ConnServices.Models;
using SyneZo.ConnServices.Services;
using Xunit;

namespace SyneZo.ConnServices.Tests
{
    [Collection("Server")]
    public class ModbusTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// service and opens the port again.
        /// </summary>
        private readonly ModbusRtuService _modbus = new ModbusRtuService();

        public async Task InitializeAsync()
        {
            Assert.True((await _modbus.OpenConnect(new SerialPortConfig { PortName = ServerFixture.SerialPort })).IsSuccess);
        }

        public async Task DisposeAsync()
        {
            await _modbus.CloseConnect();
        }

        [Fact]
        public async Task RegistersWriteAndReadBack()
        {
            Assert.True((await _modbus.WriteHoldingRegisters(new ModbusRequest<ushort>(1, 0, new ushort[] { 100, 200, 300, 400 }))).IsSuccess);
            // Four ushort values written from address 0 must read back unchanged.
            Assert.Equal(new ushort[] { 100, 200, 300, 400 }, (await _modbus.ReadHoldingRegisters(new ModbusRequest<ushort>(1, 0, 4))).RegistersData);
            // A short of -2 takes one register and reads back signed, at address 20, away from the
            // first write.
            Assert.True((await _modbus.WriteHoldingRegisters(new ModbusRequest<short>(1, 20, new short[] { -2 }))).IsSuccess);
            Assert.Equal(new short[] { -2 }, (await _modbus.ReadHoldingRegisters(new ModbusRequest<short>(1, 20, 1))).RegistersData);
            // The slave's input registers at addresses 0 to 3 hold 0, 1, 2 and 3.
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, (await _modbus.ReadInputRegisters(new ModbusRequest<ushort>(1, 0, 4))).RegistersData);
        }

        [Fact]
        public async Task ThirtyTwoBitValuesDecodeHighWordFirst()
        {
            var bits = BitConverter.SingleToUInt32Bits(12.5f);
            // Three 32-bit values are laid out with the high word first: 0xFFFF,0xFFFE is -2 as an
            // int, 0x1234,0x5678 is 0x12345678 as a uint, and the float's bits are split with the
            // upper 16 bits first.
            var words = new ushort[] { 0xFFFF, 0xFFFE, 0x1234, 0x5678, (ushort)(bits >> 16), (ushort)bits };
            Assert.True((await _modbus.WriteHoldingRegisters(new ModbusRequest<ushort>(1, 30, words))).IsSuccess);
            // For a 32-bit type the count is in values, so a count of 1 reads two registers, 30
            // and 31; the next values start at 32 and 34.
            Assert.Equal(new[] { -2 }, (await _modbus.ReadHoldingRegisters(new ModbusRequest<int>(1, 30, 1))).RegistersData);
            Assert.Equal(new uint[] { 0x12345678 }, (await _modbus.ReadHoldingRegisters(new ModbusRequest<uint>(1, 32, 1))).RegistersData);
            Assert.Equal(new[] { 12.5f }, (await _modbus.ReadHoldingRegisters(new ModbusRequest<float>(1, 34, 1))).RegistersData);
        }

        [Fact]
        public async Task CoilsWriteOneOrSeveralAndReadBack()
        {
            // The nine coils from address 40 are written in one request, and the single write at
            // 49 sets the tenth coil, right after them.
            var several = new[] { true, false, true, true, false, false, true, false, true };
            Assert.True((await _modbus.WriteCoils(new ModbusRequest<bool>(1, 40, several))).IsSuccess);
            Assert.True((await _modbus.WriteCoils(new ModbusRequest<bool>(1, 49, new[] { true }))).IsSuccess);
            var read = await _modbus.ReadCoils(new ModbusRequest<bool>(1, 40, 10));
            // Reading ten coils from 40 shows the multi-coil write and the single-coil write side
            // by side.
            Assert.Equal(new[] { true, false, true, true, false, false, true, false, true, true }, read.RegistersData);
        }

        [Fact]
        public async Task DeviceErrorsAndSilenceComeBackAsFailures()
        {
            // Addresses 98 to 101 are refused by the slave with Modbus exception code 02, illegal
            // data address, and that code appears in the error text.
            var pastTable = await _modbus.ReadHoldingRegisters(new ModbusRequest<ushort>(1, 98, 4));
            Assert.False(pastTable.IsSuccess);
            Assert.Contains("异常码=02", pastTable.ResponseErrorInfo);

            // No device answers for unit 2, so the read fails on the receive timeout.
            var otherUnit = await _modbus.ReadHoldingRegisters(new ModbusRequest<ushort>(2, 0, 1));
            Assert.False(otherUnit.IsSuccess);
            Assert.Equal("接收响应超时", otherUnit.ResponseErrorInfo);

            // float 不能按字写入，返回写入失败而不是抛出
            Assert.False((await _modbus.WriteHoldingRegisters(new ModbusRequest<float>(1, 0, new[] { 1f, 2f }))).IsSuccess);
        }

        [Fact]
        public async Task PortMustBeOpen()
        {
            var closed = new ModbusRtuService();
            // A service that was never opened refuses requests with "串口未连接", and opening a path
            // that does not exist fails.
            Assert.Equal("串口未连接", (await closed.ReadCoils(new ModbusRequest<bool>(1, 0, 1))).ResponseErrorInfo);
            Assert.False((await closed.OpenConnect(new SerialPortConfig { PortName = "/tmp/szcs-no-such-port" })).IsSuccess);
        }
    }
}
