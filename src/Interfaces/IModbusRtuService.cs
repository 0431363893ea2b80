using System.Threading.Tasks;
using SyneZo.ConnServices.Models;

namespace SyneZo.ConnServices.Interfaces
{
    /// <summary>
    /// Modbus RTU串口通信服务接口
    /// </summary>
    public interface IModbusRtuService : IConnect<SerialPortConfig>
    {
        /// <summary>
        /// 读取线圈状态 (功能码 0x01)
        /// </summary>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>线圈状态响应</returns>
        Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request);

        /// <summary>
        /// 写入线圈状态 (功能码 0x05 或 0x0F)
        /// </summary>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>写入响应</returns>
        Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request);

        /// <summary>
        /// 读取保持寄存器 (功能码 0x03)
        /// </summary>
        /// <typeparam name="T">寄存器数据类型</typeparam>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>寄存器数据响应</returns>
        Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged;

        /// <summary>
        /// 读取输入寄存器 (功能码 0x04)
        /// </summary>
        /// <typeparam name="T">寄存器数据类型</typeparam>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>寄存器数据响应</returns>
        Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> request) where T : unmanaged;

        /// <summary>
        /// 写入保持寄存器 (功能码 0x06 或 0x10)
        /// </summary>
        /// <typeparam name="T">寄存器数据类型</typeparam>
        /// <param name="request">Modbus请求参数</param>
        /// <returns>写入响应</returns>
        Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged;
    }
}
