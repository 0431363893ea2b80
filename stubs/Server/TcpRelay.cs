// Stand-in for the TCP remote server: devices connect on DevicePort (int length-header framing),
// managers on ManagerPort (one JSON message per send); requests are forwarded to the named device
// and the device's replies go to the managers.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyneZo.Core.Models;
using SyneZo.Remote.Enums;
using SyneZo.Remote.Expand;
using SyneZo.Remote.Models;

namespace StubServer
{
    public class TcpRelay : BackgroundService
    {
        private readonly int _devicePort;
        private readonly int _managerPort;
        private readonly ConcurrentDictionary<string, Session> _devices = new ConcurrentDictionary<string, Session>();
        private readonly ConcurrentDictionary<Session, bool> _managers = new ConcurrentDictionary<Session, bool>();

        public TcpRelay(IConfiguration configuration)
        {
            _devicePort = configuration.GetValue("DevicePort", 7790);
            _managerPort = configuration.GetValue("ManagerPort", 7791);
        }

        private class Session
        {
            private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
            public Stream Stream;
            public bool Framed;
            public bool Online = true;
            public DateTime? LastHeartbeat;

            public async Task SendAsync(TcpInteractionModel model)
            {
                var data = model.SendRequestCreate();
                await _sendLock.WaitAsync();
                try
                {
                    if (Framed)
                    {
                        var header = new byte[4];
                        BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
                        await Stream.WriteAsync(header);
                    }
                    await Stream.WriteAsync(data);
                    // 管理端无分包，两条消息之间留出间隔，免得粘在一起
                    if (!Framed)
                        await Task.Delay(50);
                }
                catch (Exception)
                {
                    Online = false;
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }

        protected override Task ExecuteAsync(CancellationToken token)
        {
            return Task.WhenAll(AcceptAsync(_devicePort, RunDeviceAsync, token), AcceptAsync(_managerPort, RunManagerAsync, token));
        }

        private static async Task AcceptAsync(int port, Func<Stream, CancellationToken, Task> run, CancellationToken token)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync(token);
                    _ = Task.Run(async () =>
                    {
                        using (client)
                            await run(client.GetStream(), token);
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                listener.Stop();
            }
        }

        private async Task RunDeviceAsync(Stream stream, CancellationToken token)
        {
            var session = new Session { Stream = stream, Framed = true };
            try
            {
                var header = new byte[4];
                while (true)
                {
                    await stream.ReadExactlyAsync(header, token);
                    var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                    await stream.ReadExactlyAsync(body, token);
                    var message = ((ReadOnlySpan<byte>)body).ParseTcpMessage();
                    if (message.IsSuccess)
                        await OnDeviceMessageAsync(session, message.ResponseData);
                }
            }
            catch (Exception)
            {
            }
            session.Online = false;
        }

        private async Task OnDeviceMessageAsync(Session session, TcpInteractionModel model)
        {
            switch (model.InteractionType)
            {
                case "DeviceLogin":
                    var name = JsonConvert.DeserializeObject<DeviceLoginRequest>(model.JsonData ?? "")?.DeviceInfo?.DeviceName;
                    var reply = string.IsNullOrEmpty(name)
                        ? new BaseResponse(new Exception("设备名称不能为空"))
                        : new BaseResponse($"设备 {name} 登录成功");
                    if (reply.IsSuccess)
                        _devices[name] = session;
                    await session.SendAsync(new TcpInteractionModel { InteractionType = "DeviceLogin", JsonData = JsonConvert.SerializeObject(reply) });
                    break;
                case "Heartbeat":
                    session.LastHeartbeat = DateTime.Now;
                    break;
                default:
                    foreach (var manager in _managers.Keys)
                        await manager.SendAsync(model);
                    break;
            }
        }

        private async Task RunManagerAsync(Stream stream, CancellationToken token)
        {
            var session = new Session { Stream = stream };
            _managers[session] = true;
            try
            {
                using (var reader = new JsonTextReader(new StreamReader(stream)) { SupportMultipleContent = true })
                {
                    while (await reader.ReadAsync(token))
                        await OnManagerMessageAsync(session, (await JObject.LoadAsync(reader, token)).ToObject<TcpInteractionModel>());
                }
            }
            catch (Exception)
            {
            }
            _managers.TryRemove(session, out _);
        }

        private async Task OnManagerMessageAsync(Session session, TcpInteractionModel model)
        {
            if (model.InteractionType == TcpInteractionTypes.QueryDeviceInfo)
            {
                var list = _devices.Select(d => new DeviceStatusModel { DeviceName = d.Key, IsOnline = d.Value.Online, LastHeartbeat = d.Value.LastHeartbeat }).ToList();
                await session.SendAsync(new TcpInteractionModel { InteractionType = TcpInteractionTypes.QueryDeviceInfo, JsonData = JsonConvert.SerializeObject(list) });
                return;
            }
            var deviceName = JObject.Parse(model.JsonData ?? "{}")["DeviceName"]?.ToString();
            string error;
            if (model.InteractionType != TcpInteractionTypes.Unlock && model.InteractionType != TcpInteractionTypes.QueryTestData
                && model.InteractionType != TcpInteractionTypes.QueryTestDataList)
                error = $"不支持的交互类型 {model.InteractionType}";
            else if (deviceName == null || !_devices.TryGetValue(deviceName, out var device) || !device.Online)
                error = $"设备 {deviceName} 未登录";
            else
            {
                await device.SendAsync(model);
                return;
            }
            await session.SendAsync(new TcpInteractionModel
            {
                InteractionType = TcpInteractionTypes.ErrorMessage,
                JsonData = JsonConvert.SerializeObject(new ErrResponse { ErrorMessage = error })
            });
        }
    }
}
