/*
 * Acts as a Modbus RTU master over a serial port. OpenConnect creates and opens a SerialPortStream
 * held in _serialPort. Each read or write method builds a binary frame with a CRC16 trailer, hands
 * it to SendRequest, then checks the slave address, and for reads the function code, before
 * decoding the reply into a ModbusResponse. OpenConnect, CloseConnect and SendRequest all take
 * _lockObject, so only one open, close or request/response exchange uses the port at a time. The
 * public methods catch errors and return them as failed responses instead of throwing, and Dispose
 * closes the port through CloseConnect.
 */
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyneZo.Core.Models;
using SyneZo.ConnServices.Interfaces;
using SyneZo.ConnServices.Models;

namespace SyneZo.ConnServices.Services
{
    /// <summary>
    /// ModbusRTU通信服务，使用SerialPortStream实现
    /// </summary>
    public class ModbusRtuService : IModbusRtuService, IModbusRtu
    {
        /// <summary>
        /// Null until OpenConnect succeeds and again after CloseConnect; IsConnected reports false
        /// whenever it is null or closed.
        /// </summary>
        private SerialPortStream? _serialPort;
        /// <summary>
        /// Serializes open, close and each write-then-read exchange, so replies to two concurrent
        /// requests cannot be read by the wrong caller.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Makes Dispose(bool) run its close step at most once, however often Dispose is called.
        /// </summary>
        private bool _disposed = false;

        // Modbus功能码
        private const byte FUNCTION_READ_COILS = 0x01;
        /// <summary>
        /// No method here sends this code; IsResponseComplete lists it so that replies carrying it
        /// are sized like the other read replies.
        /// </summary>
        private const byte FUNCTION_READ_DISCRETE_INPUTS = 0x02;
        private const byte FUNCTION_READ_HOLDING_REGISTERS = 0x03;
        private const byte FUNCTION_READ_INPUT_REGISTERS = 0x04;
        private const byte FUNCTION_WRITE_SINGLE_COIL = 0x05;
        private const byte FUNCTION_WRITE_SINGLE_REGISTER = 0x06;
        private const byte FUNCTION_WRITE_MULTIPLE_COILS = 0x0F;
        private const byte FUNCTION_WRITE_MULTIPLE_REGISTERS = 0x10;

        /// <summary>
        /// 串口是否已连接
        /// </summary>
        public bool IsConnected => _serialPort?.IsOpen ?? false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ModbusRtuService()
        {
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        /// <param name="config">串口配置</param>
        /// <returns>连接结果</returns>
        public async Task<BaseResponse> OpenConnect(SerialPortConfig config)
        {
            // Every failure, including a null config, comes back as a failed BaseResponse rather
            // than as an exception.
            try
            {
                if (config == null)
                    throw new ArgumentNullException(nameof(config), "串口配置不能为空");

                // Constructing and opening the port can block, so that work runs on a thread-pool
                // thread.
                await Task.Run(() =>
                {
                    lock (_lockObject)
                    {
                        // If the port is already open, the existing port and its settings are kept
                        // and success is still reported; a different config takes effect only
                        // after CloseConnect.
                        if (_serialPort?.IsOpen == true)
                            return;

                        // Releases an earlier instance that exists but is closed before it is
                        // replaced.
                        _serialPort?.Dispose();
                        
                        // SendRequest also uses ReadTimeout as its overall wait for a complete
                        // reply, not only as a per-read limit.
                        _serialPort = new SerialPortStream(
                            config.PortName,
                            config.BaudRate,
                            config.DataBits,
                            config.Parity,
                            config.StopBits)
                        {
                            ReadTimeout = config.ReadTimeout,
                            WriteTimeout = config.WriteTimeout
                        };

                        _serialPort.Open();
                    }
                });

                return new BaseResponse("串口连接成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, $"串口连接失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <returns>操作结果</returns>
        public async Task<BaseResponse> CloseConnect()
        {
            try
            {
                await Task.Run(() =>
                {
                    lock (_lockObject)
                    {
                        // Close runs only on an open port, but Dispose and the reset to null
                        // happen either way, so IsConnected turns false and the next OpenConnect
                        // builds a fresh port.
                        if (_serialPort?.IsOpen == true)
                        {
                            _serialPort.Close();
                        }
                        _serialPort?.Dispose();
                        _serialPort = null;
                    }
                });

                return new BaseResponse("串口关闭成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, $"串口关闭失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 读取线圈状态 (功能码 0x01)
        /// </summary>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>线圈状态响应</returns>
        public async Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request)
        {
            try
            {
                // This is an early check; SendRequest checks again under the lock in case another
                // caller closed the port in between.
                if (!IsConnected)
                    throw new InvalidOperationException("串口未连接");

                // For coils the quantity field is DataLen itself, one coil per bool, cast to 16
                // bits.
                var requestData = BuildReadRequest(request.DeviceAdd, FUNCTION_READ_COILS, request.StartAdd, (ushort)request.DataLen);
                var responseData = await SendRequest(requestData);

                // 解析响应
                if (responseData.Length < 5)
                    throw new InvalidOperationException("响应数据长度不足");

                // The reply must echo the requested slave address and function code 0x01.
                // Exception replies never reach this point, because SendRequest throws on them.
                if (responseData[0] != request.DeviceAdd || responseData[1] != FUNCTION_READ_COILS)
                    throw new InvalidOperationException($"响应数据错误: 设备地址={responseData[0]}, 功能码={responseData[1]}");

                // Reply data starts at index 3, after address, function code and byte count. Coils
                // are packed eight per byte, lowest bit first.
                bool[] coilStates = new bool[request.DataLen];

                // 解析线圈状态
                for (int i = 0; i < request.DataLen; i++)
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    // Example: coil i=10 gives byteIndex 1 and bitIndex 2, so its state is bit 2
                    // (mask 0x04) of responseData[4].
                    coilStates[i] = (responseData[3 + byteIndex] & (1 << bitIndex)) != 0;
                }

                return ModbusResponse<bool>.ReadSuccess(coilStates);
            }
            catch (Exception ex)
            {
                return ModbusResponse<bool>.ReadError(ex);
            }
        }

        /// <summary>
        /// 写入线圈状态 (功能码 0x05 或 0x0F)
        /// </summary>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>写入响应</returns>
        public async Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request)
        {
            try
            {
                if (!IsConnected)
                    throw new InvalidOperationException("串口未连接");

                byte[] requestData;
                
                // A single value uses function 0x05; any other length uses 0x0F with the values
                // packed as bits.
                if (request.DataLen == 1)
                {
                    // 写单个线圈
                    ushort value = request.DataValues[0] ? (ushort)0xFF00 : (ushort)0x0000;
                    // Modbus encodes a coil write as 0xFF00 for ON and 0x0000 for OFF in the value
                    // field.
                    requestData = BuildWriteSingleCoilRequest(request.DeviceAdd, request.StartAdd, value);
                }
                else
                {
                    // 写多个线圈
                    requestData = BuildWriteMultipleCoilsRequest(request.DeviceAdd, request.StartAdd, request.DataValues);
                }

                var responseData = await SendRequest(requestData);

                // 解析响应
                if (responseData.Length < 6)
                    throw new InvalidOperationException("响应数据长度不足");

                // Acceptance here rests on the CRC check inside SendRequest, a length of at least
                // six bytes and a matching slave address.
                if (responseData[0] != request.DeviceAdd)
                    throw new InvalidOperationException($"响应设备地址错误: {responseData[0]}");

                return ModbusResponse<bool>.WriteSuccess();
            }
            catch (Exception ex)
            {
                return ModbusResponse<bool>.WriteError(ex);
            }
        }

        /// <summary>
        /// 读取保持寄存器 (功能码 0x03)
        /// </summary>
        /// <typeparam name="T">寄存器数据类型</typeparam>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>寄存器数据响应</returns>
        public async Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged
        {
            try
            {
                if (!IsConnected)
                    throw new InvalidOperationException("串口未连接");

                // The request counts values of T, while the frame counts 16-bit registers. For
                // example, DataLen 3 with T=float asks for 3*2=6 registers. An unsupported T
                // throws NotSupportedException here, before anything is sent.
                ushort registerCount = (ushort)(request.DataLen * GetRegisterCount<T>());
                var requestData = BuildReadRequest(request.DeviceAdd, FUNCTION_READ_HOLDING_REGISTERS, request.StartAdd, registerCount);
                var responseData = await SendRequest(requestData);

                // 解析响应
                if (responseData.Length < 5)
                    throw new InvalidOperationException("响应数据长度不足");

                if (responseData[0] != request.DeviceAdd || responseData[1] != FUNCTION_READ_HOLDING_REGISTERS)
                    throw new InvalidOperationException($"响应数据错误: 设备地址={responseData[0]}, 功能码={responseData[1]}");

                // Decoding starts at index 3, and ParseRegisterData turns registerCount registers
                // back into DataLen values of T.
                T[] registers = ParseRegisterData<T>(responseData, 3, registerCount);

                return ModbusResponse<T>.ReadSuccess(registers);
            }
            catch (Exception ex)
            {
                return ModbusResponse<T>.ReadError(ex);
            }
        }

        /// <summary>
        /// 读取输入寄存器 (功能码 0x04)
        /// </summary>
        /// <typeparam name="T">寄存器数据类型</typeparam>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>寄存器数据响应</returns>
        public async Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> request) where T : unmanaged
        {
            try
            {
                if (!IsConnected)
                    throw new InvalidOperationException("串口未连接");

                // Uses the same value-to-register arithmetic as ReadHoldingRegisters, but with
                // function code 0x04.
                ushort registerCount = (ushort)(request.DataLen * GetRegisterCount<T>());
                var requestData = BuildReadRequest(request.DeviceAdd, FUNCTION_READ_INPUT_REGISTERS, request.StartAdd, registerCount);
                var responseData = await SendRequest(requestData);

                // 解析响应
                if (responseData.Length < 5)
                    throw new InvalidOperationException("响应数据长度不足");

                if (responseData[0] != request.DeviceAdd || responseData[1] != FUNCTION_READ_INPUT_REGISTERS)
                    throw new InvalidOperationException($"响应数据错误: 设备地址={responseData[0]}, 功能码={responseData[1]}");

                // Decoding is identical to the holding-register path once the function code has
                // been checked.
                T[] registers = ParseRegisterData<T>(responseData, 3, registerCount);

                return ModbusResponse<T>.ReadSuccess(registers);
            }
            catch (Exception ex)
            {
                return ModbusResponse<T>.ReadError(ex);
            }
        }

        /// <summary>
        /// 写入保持寄存器 (功能码 0x06 或 0x10)
        /// </summary>
        /// <typeparam name="T">寄存器数据类型</typeparam>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>写入响应</returns>
        public async Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged
        {
            try
            {
                if (!IsConnected)
                    throw new InvalidOperationException("串口未连接");

                byte[] requestData;
                
                // One value uses function 0x06, more use 0x10. Each value becomes exactly one
                // register through ConvertToUshort, so only ushort, short and byte values can be
                // written; other types end in a failed response.
                if (request.DataLen == 1)
                {
                    // 写单个寄存器
                    ushort value = ConvertToUshort(request.DataValues[0]);
                    requestData = BuildWriteSingleRegisterRequest(request.DeviceAdd, request.StartAdd, value);
                }
                else
                {
                    // 写多个寄存器
                    ushort[] values = request.DataValues.Select(ConvertToUshort).ToArray();
                    // Values are converted in order, so the first element goes to StartAdd and
                    // each later one to the next register.
                    requestData = BuildWriteMultipleRegistersRequest(request.DeviceAdd, request.StartAdd, values);
                }

                var responseData = await SendRequest(requestData);

                // 解析响应
                if (responseData.Length < 6)
                    throw new InvalidOperationException("响应数据长度不足");

                // Same acceptance rule as WriteCoils: valid CRC, at least six bytes and a matching
                // slave address.
                if (responseData[0] != request.DeviceAdd)
                    throw new InvalidOperationException($"响应设备地址错误: {responseData[0]}");

                return ModbusResponse<T>.WriteSuccess();
            }
            catch (Exception ex)
            {
                return ModbusResponse<T>.WriteError(ex);
            }
        }

        /// <summary>
        /// 构建读取请求
        /// </summary>
        private byte[] BuildReadRequest(byte deviceAddress, byte functionCode, ushort startAddress, ushort quantity)
        {
            // Fixed 8-byte frame: address, function code, start address and quantity (each
            // big-endian), then the CRC.
            var request = new byte[8];
            request[0] = deviceAddress;
            request[1] = functionCode;
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)(startAddress & 0xFF);
            request[4] = (byte)(quantity >> 8);
            request[5] = (byte)(quantity & 0xFF);
            
            ushort crc = CalculateCrc16(request, 6);
            // Modbus RTU sends the CRC low byte first, unlike the big-endian data fields, and
            // VerifyCrc16 reads replies the same way.
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// 构建写单个线圈请求
        /// </summary>
        private byte[] BuildWriteSingleCoilRequest(byte deviceAddress, ushort coilAddress, ushort value)
        {
            // Same layout as BuildReadRequest, with the coil value in the place of the quantity.
            var request = new byte[8];
            request[0] = deviceAddress;
            request[1] = FUNCTION_WRITE_SINGLE_COIL;
            request[2] = (byte)(coilAddress >> 8);
            request[3] = (byte)(coilAddress & 0xFF);
            request[4] = (byte)(value >> 8);
            request[5] = (byte)(value & 0xFF);
            
            ushort crc = CalculateCrc16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// 构建写多个线圈请求
        /// </summary>
        private byte[] BuildWriteMultipleCoilsRequest(byte deviceAddress, ushort startAddress, bool[] values)
        {
            // Rounds up to whole bytes. For example, 10 coils need (10+7)/8 = 2 bytes, giving 7
            // header bytes + 2 data bytes + 2 CRC bytes = 11.
            int byteCount = (values.Length + 7) / 8;
            var request = new byte[9 + byteCount];
            request[0] = deviceAddress;
            request[1] = FUNCTION_WRITE_MULTIPLE_COILS;
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)(startAddress & 0xFF);
            request[4] = (byte)(values.Length >> 8);
            request[5] = (byte)(values.Length & 0xFF);
            request[6] = (byte)byteCount;

            // 设置线圈值
            for (int i = 0; i < values.Length; i++)
            {
                // The array starts zeroed, so only ON coils need a bit set, using the same
                // lowest-bit-first order that ReadCoils decodes.
                if (values[i])
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    request[7 + byteIndex] |= (byte)(1 << bitIndex);
                }
            }

            // The CRC covers every byte except its own two trailing slots.
            ushort crc = CalculateCrc16(request, request.Length - 2);
            request[request.Length - 2] = (byte)(crc & 0xFF);
            request[request.Length - 1] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// 构建写单个寄存器请求
        /// </summary>
        private byte[] BuildWriteSingleRegisterRequest(byte deviceAddress, ushort registerAddress, ushort value)
        {
            var request = new byte[8];
            request[0] = deviceAddress;
            request[1] = FUNCTION_WRITE_SINGLE_REGISTER;
            request[2] = (byte)(registerAddress >> 8);
            request[3] = (byte)(registerAddress & 0xFF);
            request[4] = (byte)(value >> 8);
            request[5] = (byte)(value & 0xFF);
            
            ushort crc = CalculateCrc16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// 构建写多个寄存器请求
        /// </summary>
        private byte[] BuildWriteMultipleRegistersRequest(byte deviceAddress, ushort startAddress, ushort[] values)
        {
            // Two bytes per register; for example, 3 registers give byteCount 6 and a 15-byte
            // frame.
            int byteCount = values.Length * 2;
            var request = new byte[9 + byteCount];
            request[0] = deviceAddress;
            request[1] = FUNCTION_WRITE_MULTIPLE_REGISTERS;
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)(startAddress & 0xFF);
            request[4] = (byte)(values.Length >> 8);
            request[5] = (byte)(values.Length & 0xFF);
            request[6] = (byte)byteCount;

            // 设置寄存器值
            for (int i = 0; i < values.Length; i++)
            {
                // Each register goes out high byte first, matching how ParseRegisterData reads
                // replies.
                request[7 + i * 2] = (byte)(values[i] >> 8);
                request[8 + i * 2] = (byte)(values[i] & 0xFF);
            }

            ushort crc = CalculateCrc16(request, request.Length - 2);
            request[request.Length - 2] = (byte)(crc & 0xFF);
            request[request.Length - 1] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// 发送请求并接收响应
        /// </summary>
        private async Task<byte[]> SendRequest(byte[] request)
        {
            // The blocking port I/O and polling run on a thread-pool thread. The lock is held
            // through the whole write-and-wait, so no other exchange can consume this reply.
            return await Task.Run(() =>
            {
                lock (_lockObject)
                {
                    // Rechecked inside the lock because the port may have been closed after the
                    // caller's own check.
                    if (!IsConnected)
                        throw new InvalidOperationException("串口未连接");

                    // 清空接收缓冲区
                    _serialPort!.DiscardInBuffer();

                    // 发送请求
                    _serialPort.Write(request, 0, request.Length);

                    // 等待响应
                    var responseBuffer = new List<byte>();
                    // The wait is measured from just after the write and is bounded by the port's
                    // ReadTimeout. Each pass drains whatever bytes are available, stops once
                    // IsResponseComplete agrees, and otherwise sleeps 10 ms.
                    var startTime = DateTime.Now;
                    
                    while ((DateTime.Now - startTime).TotalMilliseconds < _serialPort.ReadTimeout)
                    {
                        if (_serialPort.BytesToRead > 0)
                        {
                            byte[] buffer = new byte[_serialPort.BytesToRead];
                            int bytesRead = _serialPort.Read(buffer, 0, buffer.Length);
                            responseBuffer.AddRange(buffer.Take(bytesRead));
                            
                            // 检查是否接收到完整的响应
                            if (IsResponseComplete(responseBuffer.ToArray()))
                                break;
                        }
                        System.Threading.Thread.Sleep(10);
                    }

                    // On timeout the loop ends with whatever arrived. A partial frame then fails
                    // the CRC check below, because the timeout error fires only when no bytes came
                    // at all.
                    var response = responseBuffer.ToArray();
                    
                    if (response.Length == 0)
                        throw new TimeoutException("接收响应超时");

                    // 验证CRC
                    if (!VerifyCrc16(response))
                        throw new InvalidOperationException("CRC校验失败");

                    // 检查异常响应
                    if (response.Length >= 5 && (response[1] & 0x80) != 0)
                    {
                        // An exception reply is address, function code with bit 0x80 set,
                        // exception code and CRC; for example, 0x83 0x02 is reported as 异常码=02.
                        byte exceptionCode = response[2];
                        throw new InvalidOperationException($"Modbus异常响应: 异常码={exceptionCode:X2}");
                    }

                    // The returned frame still holds address, function code and the trailing CRC,
                    // so callers index data from position 3.
                    return response;
                }
            });
        }

        /// <summary>
        /// 检查响应是否完整
        /// </summary>
        private bool IsResponseComplete(byte[] response)
        {
            // Five bytes is the shortest valid reply, an exception frame, so anything shorter
            // keeps SendRequest polling.
            if (response.Length < 5)
                return false;

            // 异常响应
            if ((response[1] & 0x80) != 0)
                return response.Length >= 5;

            // 根据功能码确定响应长度
            switch (response[1])
            {
                case FUNCTION_READ_COILS:
                case FUNCTION_READ_DISCRETE_INPUTS:
                case FUNCTION_READ_HOLDING_REGISTERS:
                case FUNCTION_READ_INPUT_REGISTERS:
                    if (response.Length < 3)
                        return false;
                    // Read replies are address, function code, byte count, data and two CRC bytes.
                    // Reading 2 registers gives byteCount 4 and a complete length of 5+4=9.
                    byte byteCount = response[2];
                    return response.Length >= 5 + byteCount;

                case FUNCTION_WRITE_SINGLE_COIL:
                case FUNCTION_WRITE_SINGLE_REGISTER:
                case FUNCTION_WRITE_MULTIPLE_COILS:
                case FUNCTION_WRITE_MULTIPLE_REGISTERS:
                    // The echo for any of these four write codes is taken as complete at 8 bytes:
                    // address, function code, two 16-bit fields and CRC.
                    return response.Length >= 8;

                default:
                    // An unrecognised function code never counts as complete, so SendRequest waits
                    // out the full timeout and then checks the CRC of what it collected.
                    return false;
            }
        }

        /// <summary>
        /// 解析寄存器数据
        /// </summary>
        private T[] ParseRegisterData<T>(byte[] response, int startIndex, int count) where T : unmanaged
        {
            // count is in registers, so the result length is count divided by registers per value;
            // for example, 6 registers read as float give 3 values.
            var result = new T[count / GetRegisterCount<T>()];

            if (typeof(T) == typeof(ushort))
            {
                for (int i = 0; i < count; i++)
                {
                    // Registers are big-endian: bytes 0x12 0x34 give 0x1234.
                    ushort value = (ushort)((response[startIndex + i * 2] << 8) | response[startIndex + i * 2 + 1]);
                    result[i] = (T)(object)value;
                }
            }
            else if (typeof(T) == typeof(short))
            {
                for (int i = 0; i < count; i++)
                {
                    // The same 16 bits are reinterpreted as signed, so bytes 0xFF 0xFE give -2.
                    short value = (short)((response[startIndex + i * 2] << 8) | response[startIndex + i * 2 + 1]);
                    result[i] = (T)(object)value;
                }
            }
            else if (typeof(T) == typeof(uint))
            {
                // Two registers form one value, with the first register as the high word: 0x0001
                // followed by 0x0002 gives 0x00010002.
                for (int i = 0; i < count; i += 2)
                {
                    ushort high = (ushort)((response[startIndex + i * 2] << 8) | response[startIndex + i * 2 + 1]);
                    ushort low = (ushort)((response[startIndex + (i + 1) * 2] << 8) | response[startIndex + (i + 1) * 2 + 1]);
                    uint value = ((uint)high << 16) | low;
                    result[i / 2] = (T)(object)value;
                }
            }
            else if (typeof(T) == typeof(int))
            {
                for (int i = 0; i < count; i += 2)
                {
                    ushort high = (ushort)((response[startIndex + i * 2] << 8) | response[startIndex + i * 2 + 1]);
                    ushort low = (ushort)((response[startIndex + (i + 1) * 2] << 8) | response[startIndex + (i + 1) * 2 + 1]);
                    // Same word order as uint; a high word of 0xFFFF produces a negative value,
                    // for example 0xFFFF 0xFFFF gives -1.
                    int value = (high << 16) | low;
                    result[i / 2] = (T)(object)value;
                }
            }
            else if (typeof(T) == typeof(float))
            {
                for (int i = 0; i < count; i += 2)
                {
                    byte[] bytes = new byte[4];
                    // Modbus中通常是大端序
                    bytes[3] = response[startIndex + i * 2];
                    // The four big-endian bytes are stored in reverse so that BitConverter, on a
                    // little-endian host, reads them with the first register as the high word;
                    // 0x3F80 0x0000 gives 1.0f.
                    bytes[2] = response[startIndex + i * 2 + 1];
                    bytes[1] = response[startIndex + (i + 1) * 2];
                    bytes[0] = response[startIndex + (i + 1) * 2 + 1];
                    float value = BitConverter.ToSingle(bytes, 0);
                    result[i / 2] = (T)(object)value;
                }
            }
            else
            {
                // Any other type throws, though GetRegisterCount would already have thrown for it
                // when the request was built.
                throw new NotSupportedException($"不支持的数据类型: {typeof(T).Name}");
            }

            return result;
        }

        /// <summary>
        /// 获取寄存器数量
        /// </summary>
        private ushort GetRegisterCount<T>() where T : unmanaged
        {
            Type type = typeof(T);
            // Returns registers per value: 16-bit types take one register, 32-bit integers and
            // float take two.
            if (type == typeof(ushort) || type == typeof(short))
                return 1;
            if (type == typeof(uint) || type == typeof(int) || type == typeof(float))
                return 2;
            
            throw new NotSupportedException($"不支持的数据类型: {type.Name}");
        }

        /// <summary>
        /// 转换为ushort
        /// </summary>
        private ushort ConvertToUshort<T>(T value) where T : unmanaged
        {
            if (typeof(T) == typeof(ushort))
                return (ushort)(object)value;
            // Reinterprets the bits rather than clamping, so short -1 is sent as 0xFFFF.
            if (typeof(T) == typeof(short))
                return (ushort)(short)(object)value;
            // A byte widens with a zero high byte, so 0xAB is sent as 0x00AB.
            if (typeof(T) == typeof(byte))
                return (byte)(object)value;
            
            throw new NotSupportedException($"不支持的数据类型转换: {typeof(T).Name}");
        }

        /// <summary>
        /// 计算CRC16
        /// </summary>
        private ushort CalculateCrc16(byte[] data, int length)
        {
            // Modbus CRC-16: start at 0xFFFF, XOR in each byte, then for each of its 8 bits shift
            // right and XOR with the reflected polynomial 0xA001 whenever the bit shifted out was
            // 1.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// 验证CRC16
        /// </summary>
        private bool VerifyCrc16(byte[] data)
        {
            // Fewer than three bytes cannot hold at least one byte plus a two-byte CRC.
            if (data.Length < 3)
                return false;

            // Recomputes the CRC over everything except the last two bytes and compares it with
            // the received CRC, which is read low byte first.
            ushort calculatedCrc = CalculateCrc16(data, data.Length - 2);
            ushort receivedCrc = (ushort)(data[data.Length - 2] | (data[data.Length - 1] << 8));
            
            return calculatedCrc == receivedCrc;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing">是否正在释放</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Waits synchronously for the async close, and any exception is swallowed
                        // so that Dispose itself does not throw.
                        CloseConnect().Wait();
                    }
                    catch
                    {
                        // 忽略关闭时的异常
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~ModbusRtuService()
        {
            // The finalizer path closes nothing; it only marks the instance as disposed.
            Dispose(false);
        }
    }
}
