using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Models
{
    /// <summary>
    /// Modbus读写请求参数
    /// </summary>
    /// <typeparam name="T">数据类型</typeparam>
    public class ModbusRequest<T> : BaseRequest where T : unmanaged
    {
        private byte _deviceAdd;
        private ushort _startAdd;
        private int _dataLen;
        /// <summary>
        /// Holds the values to send for writes; read requests fill it with default values and
        /// nothing in the service copies results back into it.
        /// </summary>
        private T[] _dataValues;

        /// <summary>
        /// 设备地址ID (1-247)
        /// </summary>
        public byte DeviceAdd
        {
            get => _deviceAdd;
            set => _deviceAdd = value;
        }

        /// <summary>
        /// 起始地址
        /// </summary>
        public ushort StartAdd
        {
            get => _startAdd;
            set => _startAdd = value;
        }

        /// <summary>
        /// 要读取的数据长度
        /// </summary>
        public int DataLen
        {
            // For coils this is a number of bits, and for registers a number of values of T, not
            // raw registers.
            get => _dataLen;
            set => _dataLen = value;
        }

        /// <summary>
        /// 数据值数组
        /// </summary>
        public T[] DataValues
        {
            get => _dataValues;
            set => _dataValues = value;
        }

        /// <summary>
        /// 构造函数 (用于写入操作)
        /// </summary>
        /// <param name="deviceAdd">设备地址ID</param>
        /// <param name="startAdd">起始地址</param>
        /// <param name="dataValues">数据数组</param>
        public ModbusRequest(byte deviceAdd, ushort startAdd, T[] dataValues)
        {
            _deviceAdd = deviceAdd;
            _startAdd = startAdd;
            _dataValues = dataValues;
            // The length always follows the array given here, but later changes to DataValues do
            // not update DataLen.
            _dataLen = dataValues.Length;
        }

        /// <summary>
        /// 构造函数 (用于读取操作)
        /// </summary>
        /// <param name="deviceAdd">设备地址ID</param>
        /// <param name="startAdd">起始地址</param>
        /// <param name="length">数据长度</param>
        public ModbusRequest(byte deviceAdd, ushort startAdd, int length)
        {
            _deviceAdd = deviceAdd;
            _startAdd = startAdd;
            _dataLen = length;
            // The placeholder array keeps DataValues non-null, so write paths that index it do not
            // meet null.
            _dataValues = new T[length];
        }
    }
}
