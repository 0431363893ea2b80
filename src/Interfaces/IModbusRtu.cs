using System.Threading.Tasks;
using SyneZo.ConnServices.Models;

namespace SyneZo.ConnServices.Interfaces
{
    /// <summary>
    /// Modbus Rtu通讯基接口
    /// </summary>
    public interface IModbusRtu : IConnect<SerialPortConfig>
    {
        /// <summary>
        /// 读线圈状态
        /// <para>读取指定线圈的当前状态 (1 是 ON，0 是 OFF)。在非地址广播模式中请求顺序返回指定数值的线圈状态。</para> 
        /// </summary>
        /// <param name="param">参数模型</param>
        /// <returns></returns>
        Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> param);



        /// <summary>
        /// 写单个或多个线圈
        /// <para>在远程设备中强制线圈或写入连续的线圈组。</para>
        /// </summary>
        /// <param name="param">参数模型</param>
        /// <returns></returns>
        Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> param);

        /// <summary>
        /// 读保持寄存器
        /// <para>在远程设备读取一个或多个连续的保持寄存器内容。通过发送每个保持寄存器地址和十六进制数据来控制设备。 </para>
        /// </summary>
        /// <param name="param">参数模型</param>
        /// <returns></returns>
        Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> param) where T : unmanaged;



        /// <summary>
        /// 读输入寄存器
        /// <para> 在远程设备读取一个或多个连续的输入寄存器内容。</para>
        /// </summary>
        /// <param name="param">参数模型</param>
        /// <returns></returns>
        Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> param) where T : unmanaged;



        /// <summary>
        /// 写多个寄存器
        /// <para>在远程设备写连续的寄存器组（1~120个字）。在非地址广播模式中请求顺序返回指定数值的寄存器状态。</para>
        /// </summary>
        /// <param name="param">参数模型</param>
        /// <returns></returns>
        Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> param) where T : unmanaged;
    }

}
