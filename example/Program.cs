/*
 * Console demo whose first argument picks one scenario: making and checking an unlock file tied to
 * an RSA key pair, a MES session, a Modbus RTU read/write round over a serial port, or one of
 * three remote roles (hub device, TCP device, TCP manager) whose overridden handlers print and
 * answer messages while the program waits. Each networked scenario opens its connection, prints
 * the result, returns 1 if that failed, runs its calls and then closes. Results go through Print
 * as one line of the three BaseResponse fields, and ConsoleLog is the log handed to the MES
 * service and the two example devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RJCP.IO.Ports;
using SyneZo.ConnServices.Models;
using SyneZo.ConnServices.Services;
using SyneZo.ConnServices.Services.SocketServices;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;
using SyneZo.Remote.Enums;
using SyneZo.Remote.Models;

namespace SyneZo.ConnServices.Example
{
    /// <summary>
    /// 示例：每个子命令演示一项功能
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns the exit code: 0 when a scenario ran to its end, 1 when its connection could not
        /// be opened or the unlock file was rejected, and 2 with the usage text for anything
        /// unmatched.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // With no arguments FirstOrDefault yields null, which matches no case and falls
            // through to the usage text.
            switch (args.FirstOrDefault())
            {
                // At least five arguments means at least one barcode; e.g. "unlock make a.dat D1
                // B1 B2" gives file a.dat, device D1 and barcodes [B1, B2].
                case "unlock" when args.Length >= 5 && args[1] == "make":
                    return MakeUnlock(args[2], args[3], args.Skip(4).ToList());
                case "unlock" when args.Length == 3 && args[1] == "read":
                    return ReadUnlock(args[2]);
                case "mes" when args.Length == 4:
                    return await Mes(args[1], args[2], args[3]);
                case "modbus" when args.Length == 2:
                    return await Modbus(args[1]);
                case "hub" when args.Length == 3:
                    return await Hub(args[1], args[2]);
                case "device" when args.Length == 4:
                    // int.Parse throws on a port that is not a number; nothing here catches it, so
                    // the process ends with an exception rather than the usage text.
                    return await Device(args[1], int.Parse(args[2]), args[3]);
                case "manager" when args.Length >= 5:
                    // Five or more arguments guarantee at least one serial, which Manager relies
                    // on when it reads serials[0].
                    return await Manager(args[1], int.Parse(args[2]), args[3], args.Skip(4).ToList());
                default:
                    Console.WriteLine("用法:");
                    Console.WriteLine("  unlock make FILE DEVICE BARCODE...");
                    Console.WriteLine("  unlock read FILE");
                    Console.WriteLine("  mes URL WORKPLACE SERIAL");
                    Console.WriteLine("  modbus PORT");
                    Console.WriteLine("  hub URL DEVICEKEY");
                    Console.WriteLine("  device HOST PORT NAME");
                    Console.WriteLine("  manager HOST PORT DEVICE SERIAL...");
                    return 2;
            }
        }

        internal static void Print(string action, BaseResponse result)
        {
            Console.WriteLine($"{action}: IsSuccess={result.IsSuccess}, ResponseInfo={result.ResponseInfo}, ResponseErrorInfo={result.ResponseErrorInfo}");
        }

        private static int MakeUnlock(string file, string device, List<string> barcodes)
        {
            // A new 2048-bit key pair is made on every run, so each unlock file comes with its own
            // FILE.pub.
            using (var rsa = RSA.Create(2048))
            {
                var data = new UnlockData { Guid = Guid.NewGuid().ToString(), DeviceName = device, Barcodes = barcodes };
                // ToXmlString(true) exports the private parameters as well; this method passes
                // them only to this call and writes them nowhere itself.
                UnlockFileService.GenerateUnlockFile(data, rsa.ToXmlString(true), file);
                File.WriteAllText(file + ".pub", rsa.ToXmlString(false));
                Console.WriteLine($"已生成解锁文件 {file}，公钥 {file}.pub");
            }
            return 0;
        }

        private static int ReadUnlock(string file)
        {
            // Both FILE and FILE.pub must exist or File.ReadAllText throws; a null result is
            // treated as a rejected file.
            var data = UnlockFileService.ReadAndVerifyUnlockFile(File.ReadAllText(file), File.ReadAllText(file + ".pub"));
            if (data == null)
            {
                Console.WriteLine("解锁文件验证失败，已拒绝");
                return 1;
            }
            Console.WriteLine($"Guid: {data.Guid}");
            Console.WriteLine($"DeviceName: {data.DeviceName}");
            Console.WriteLine($"Barcodes: {string.Join(" ", data.Barcodes)}");
            return 0;
        }

        private static async Task<int> Mes(string url, string workplace, string serial)
        {
            var mes = new HttpDeviceService(new ConsoleLog());
            var open = await mes.OpenConnect(new HttpConfig { HttpUrl = url });
            Print("连接", open);
            if (!open.IsSuccess)
                return 1;
            // The work-order query must come first: its first order number becomes the ticket
            // passed to verification, upload and report.
            var orders = await mes.SelectWorkPlaceentrylist<WorkOrdersModel>(workplace);
            Print("查询工单", orders);
            if (orders.IsSuccess)
            {
                foreach (var order in orders.ResponseData)
                    Console.WriteLine($"  {order.OrderNo} {order.PlanMaterialDes} {order.PlanCount}");
                // First() throws if the query succeeded with an empty list.
                var ticket = orders.ResponseData.First().OrderNo;
                // These three results are only printed, so the upload and report are still
                // attempted when verification fails.
                Print("校验条码", await mes.SerialNumberVerify(new SerialNumberVerifyModel { Serial_Number = serial, Station_Number = workplace, Ticket_Number = ticket }));
                // One timestamp is shared by the upload and the report so both describe the same
                // test run.
                var start = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // test_time 12 is the sum of the two detail rows (5 + 7), and the report below
                // repeats it as the string "12".
                Print("上传测试数据", await mes.TestDataUplaod(new TestDataModel
                {
                    serial_number = serial, start_time = start, test_time = 12, test_result = "PASS", station_number = workplace, ticket_number = ticket,
                    test_detail = new List<DataDetail>
                    {
                        new DataDetail { test_number = 1, test_item = "电压", test_time = 5, lower_limit = "11.5", upper_limit = "12.5", value_unit = "V", test_value = "12.02", test_result = "PASS" },
                        new DataDetail { test_number = 2, test_item = "电流", test_time = 7, lower_limit = "0.8", upper_limit = "1.2", value_unit = "A", test_value = "1.01", test_result = "PASS" }
                    }
                }));
                Print("报工", await mes.SerialNumberReport(new ReportWorkModel { Serial_Number = serial, Start_Time = start, Test_Time = "12", Test_Result = "PASS", Station_Number = workplace, Ticket_Number = ticket }));
            }
            Print("关闭", await mes.CloseConnect());
            return 0;
        }

        private static void Print<T>(string action, ModbusResponse<T> result)
        {
            // The cast makes overload resolution pick the BaseResponse version; without it the
            // call would bind back to this generic overload and recurse without end.
            Print(action, (BaseResponse)result);
            if (result.RegistersData != null)
                Console.WriteLine($"  RegistersData: {string.Join(" ", result.RegistersData)}");
        }

        private static async Task<int> Modbus(string portName)
        {
            var modbus = new ModbusRtuService();
            // 9600 baud, 8 data bits, no parity; the ModbusSlave server opens its port at the same
            // 9600 baud.
            var open = await modbus.OpenConnect(new SerialPortConfig { PortName = portName, BaudRate = 9600, DataBits = 8, Parity = Parity.None });
            Print("连接", open);
            if (!open.IsSuccess)
                return 1;
            Print("写保持寄存器 0..3", await modbus.WriteHoldingRegisters(new ModbusRequest<ushort>(1, 0, new ushort[] { 100, 200, 300, 400 })));
            Print("读保持寄存器 0..3", await modbus.ReadHoldingRegisters(new ModbusRequest<ushort>(1, 0, 4)));
            // On a little-endian host 12.5f (0x41480000) gives bytes 00 00 48 41, so words become
            // 0x4148, 0x0000: the high half of the float goes into the first register.
            var bytes = BitConverter.GetBytes(12.5f);
            var words = new[] { (ushort)(bytes[3] << 8 | bytes[2]), (ushort)(bytes[1] << 8 | bytes[0]) };
            Print("写 12.5f 到 10", await modbus.WriteHoldingRegisters(new ModbusRequest<ushort>(1, 10, words)));
            // This reads back 12.5 only if the service joins the two registers in the same
            // high-word-first order used above.
            Print("读 float 10", await modbus.ReadHoldingRegisters(new ModbusRequest<float>(1, 10, 1)));
            Print("写线圈 0..4", await modbus.WriteCoils(new ModbusRequest<bool>(1, 0, new[] { true, false, true, true, false })));
            // Coil 5 is written on its own; against a device that keeps what was written, reading
            // coils 0..5 gives true false true true false true.
            Print("写线圈 5", await modbus.WriteCoils(new ModbusRequest<bool>(1, 5, new[] { true })));
            Print("读线圈 0..5", await modbus.ReadCoils(new ModbusRequest<bool>(1, 0, 6)));
            // The ModbusSlave server fills input register n with n, so against it this read
            // returns 0 1 2 3.
            Print("读输入寄存器 0..3", await modbus.ReadInputRegisters(new ModbusRequest<ushort>(1, 0, 4)));
            Print("关闭", await modbus.CloseConnect());
            return 0;
        }

        private static async Task<int> Hub(string url, string deviceKey)
        {
            var device = new ExampleHubDevice();
            var open = await device.OpenConnect(new HttpConfig { HttpUrl = url });
            Print("连接", open);
            if (!open.IsSuccess)
                return 1;
            // Fully qualified because SyneZo.Remote.Models, also imported, has its own
            // DeviceInfoModel; this one is built from the device key.
            Print("登录", await device.DeviceLogin(new SyneZo.ConnServices.Models.DeviceInfoModel(deviceKey)));
            Console.WriteLine("等待指令，按回车退出");
            // Blocks until Enter so the connection stays open while commands arrive for the
            // overrides in ExampleHubDevice.
            Console.ReadLine();
            Print("关闭", await device.CloseConnect());
            return 0;
        }

        private static async Task<int> Device(string host, int port, string name)
        {
            var device = new ExampleTcpDevice(name);
            var open = await device.OpenConnect(new TcpConfig { Ip = host, Port = port });
            Print("连接", open);
            if (!open.IsSuccess)
                return 1;
            // Heartbeats are started by ProcessLoginResponse on a successful login reply, not
            // here.
            Print("登录", await device.DeviceLogin());
            Console.WriteLine("等待请求，按回车退出");
            Console.ReadLine();
            Print("关闭", await device.CloseConnect());
            return 0;
        }

        private static async Task<int> Manager(string host, int port, string deviceName, List<string> serials)
        {
            var manager = new ExampleTcpManager();
            var open = await manager.OpenConnect(new TcpConfig { Ip = host, Port = port });
            Print("连接", open);
            if (!open.IsSuccess)
                return 1;
            // Each printed result covers only sending the request; the answers are printed later
            // by the overrides in ExampleTcpManager.
            Print("查询设备", await manager.SendQueryDeviceInfoRequest());
            Print("解锁", await manager.SendUnlockRequest(serials, deviceName));
            Print("查询测试数据", await manager.SendQueryTestDataRequest(serials[0], deviceName));
            Print("查询测试数据列表", await manager.SendQueryTestDataListRequest("{\"TestResult\":\"PASS\"}", deviceName));
            // 回复由处理方法异步打印
            await Task.Delay(2000);
            Print("关闭", await manager.CloseConnect());
            return 0;
        }
    }

    /// <summary>
    /// 示例 Hub 设备：处理方法打印收到的内容并据此回复
    /// </summary>
    public class ExampleHubDevice : WebSocketDeviceService
    {
        public ExampleHubDevice()
        {
            _log = new ConsoleLog();
        }

        public override Task<BaseResponse> ProcessUnlockRequest(List<string> unLockData)
        {
            Console.WriteLine($"解锁请求: {string.Join(" ", unLockData)}");
            // Echoes the received list back as the response data; unlike ExampleTcpDevice, this
            // device keeps no record of unlocked serials.
            return Task.FromResult<BaseResponse>(new BaseResponse<List<string>>(unLockData, $"已解锁 {string.Join(" ", unLockData)}"));
        }

        public override Task<BaseResponse> ProcessQueryTestDataRequest(string serialNumber)
        {
            Console.WriteLine($"查询测试数据: {serialNumber}");
            // Always reports PASS; e.g. serial S1 gives {"SerialNumber":"S1","TestResult":"PASS"}
            // as the data string.
            var record = JsonConvert.SerializeObject(new { SerialNumber = serialNumber, TestResult = "PASS" });
            return Task.FromResult<BaseResponse>(new BaseResponse<string>(record, $"{serialNumber} 的测试数据"));
        }

        public override Task<BaseResponse> ProcessQueryTestDataListRequest(string queryInfoJson)
        {
            Console.WriteLine($"查询测试数据列表: {queryInfoJson}");
            return Task.FromResult<BaseResponse>(new BaseResponse<string>(queryInfoJson, $"按条件 {queryInfoJson} 查询"));
        }
    }

    /// <summary>
    /// 示例 TCP 设备：登录成功后开始心跳，按收到的请求回复，并记住已解锁的条码
    /// </summary>
    public class ExampleTcpDevice : TcpDeviceService
    {
        /// <summary>
        /// Serials unlocked so far in this process; the set only grows, duplicates collapse, and
        /// both query handlers read it.
        /// </summary>
        private readonly HashSet<string> _unlocked = new HashSet<string>();

        public ExampleTcpDevice(string name)
        {
            _log = new ConsoleLog();
            DeviceInfo = new SyneZo.Remote.Models.DeviceInfoModel { DeviceName = name };
        }

        public override SyneZo.Remote.Models.DeviceInfoModel DeviceInfo { get; }

        public override Task ProcessLoginResponse(BaseResponse loginResponse)
        {
            Program.Print("登录回复", loginResponse);
            // A failed login leaves the device connected but without heartbeats.
            if (loginResponse.IsSuccess)
                Heartbeat();
            return Task.CompletedTask;
        }

        public override async Task ProcessUnlockRequest(UnlockTestDataRequest unlockRequest)
        {
            Console.WriteLine($"解锁请求: {string.Join(" ", unlockRequest.SerialNumberList)}");
            // UnionWith throws ArgumentNullException if the request has no serial list, before any
            // reply is sent.
            _unlocked.UnionWith(unlockRequest.SerialNumberList);
            await Reply(TcpInteractionTypes.Unlock, new UnlockTestDataResponse { DeviceName = DeviceInfo.DeviceName, SerialNumberList = unlockRequest.SerialNumberList });
        }

        public override async Task ProcessQueryTestDataRequest(QueryTestDataRequest queryTestDataRequest)
        {
            var serial = queryTestDataRequest.SerialNumber;
            Console.WriteLine($"查询测试数据: {serial}");
            // After an unlock of S1, querying S1 gives {"SerialNumber":"S1","Unlocked":true}; a
            // serial never unlocked gives false.
            var record = JsonConvert.SerializeObject(new { SerialNumber = serial, Unlocked = _unlocked.Contains(serial) });
            await Reply(TcpInteractionTypes.QueryTestData, new QueryTestDataResponse { DeviceName = DeviceInfo.DeviceName, SerialNumber = serial, TestDataJson = record });
        }

        public override async Task ProcessQueryTestDataListRequest(QueryTestDataListRequest queryTestDataListRequest)
        {
            Console.WriteLine($"查询测试数据列表: {queryTestDataListRequest.QueryInfoJson}");
            // The whole unlocked set is serialized as a JSON array next to the echoed query,
            // whatever the query asks for.
            var list = JsonConvert.SerializeObject(new { Query = queryTestDataListRequest.QueryInfoJson, Unlocked = _unlocked });
            await Reply(TcpInteractionTypes.QueryTestDataList, new QueryTestDataListResponse { DeviceName = DeviceInfo.DeviceName, TestDataListJson = list });
        }

        private async Task Reply(string interactionType, object response)
        {
            // The response is serialized into JsonData first, so its payload is carried as JSON
            // text inside a string field; the send result is then printed.
            Program.Print("回复", await SendRequest(new TcpInteractionModel { InteractionType = interactionType, JsonData = JsonConvert.SerializeObject(response) }));
        }
    }

    /// <summary>
    /// 示例 TCP 管理端：打印收到的回复
    /// </summary>
    public class ExampleTcpManager : TcpManagerService
    {
        public override Task ProcessQueryDeviceInfoResponse(List<DeviceStatusModel> queryResponse)
        {
            foreach (var device in queryResponse)
                Console.WriteLine($"设备 {device.DeviceName} 在线={device.IsOnline} 最后心跳={device.LastHeartbeat}");
            return Task.CompletedTask;
        }

        public override Task ProcessUnlockResponse(UnlockTestDataResponse unlockResponse)
        {
            Console.WriteLine($"解锁回复 {unlockResponse.DeviceName}: {string.Join(" ", unlockResponse.SerialNumberList)}");
            return Task.CompletedTask;
        }

        public override Task ProcessQueryTestDataResponse(QueryTestDataResponse queryResponse)
        {
            Console.WriteLine($"测试数据回复 {queryResponse.DeviceName} {queryResponse.SerialNumber}: {queryResponse.TestDataJson}");
            return Task.CompletedTask;
        }

        public override Task ProcessQueryTestDataListResponse(QueryTestDataListResponse queryResponse)
        {
            Console.WriteLine($"测试数据列表回复 {queryResponse.DeviceName}: {queryResponse.TestDataListJson}");
            return Task.CompletedTask;
        }

        public override Task ProcessErrorMessageResponse(ErrResponse errorResponse)
        {
            Console.WriteLine($"错误回复: {errorResponse.ErrorMessage}");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// 控制台日志
    /// </summary>
    public class ConsoleLog : ISocketLog
    {
        public void Info(string message) => Console.WriteLine($"[信息] {message}");
        public void Warn(string message) => Console.WriteLine($"[警告] {message}");
        /// <summary>
        /// The exception argument is ignored; only the message is printed.
        /// </summary>
        public void Error(string message, Exception ex = null) => Console.WriteLine($"[错误] {message}");
        public void SocketInfo(string message) => Console.WriteLine($"[通讯] {message}");
        public void SocketWarn(string message) => Console.WriteLine($"[通讯警告] {message}");
        public void SocketError(string message, Exception ex) => Console.WriteLine($"[通讯错误] {message}");
    }
}
