// Stand-in for the device hub server: SignalR hub at /hub/client (Login, Heartbeat, CommandResult)
// and POST /hub/command/{deviceKey}/{commandType}, which sends ReceiveCommand to the device and
// answers with the device's CommandResult.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using SyneZo.Core.Models;

namespace StubServer
{
    /// <summary>
    /// 已登录设备与等待回复的指令
    /// </summary>
    public class DeviceRegistry
    {
        public ConcurrentDictionary<string, string> Connections { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentDictionary<string, TaskCompletionSource<string>> Pending { get; } = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        /// <summary>
        /// 各连接最近一次心跳的时间
        /// </summary>
        public ConcurrentDictionary<string, DateTime> Heartbeats { get; } = new ConcurrentDictionary<string, DateTime>();
    }

    public class DeviceHub : Hub
    {
        private readonly DeviceRegistry _registry;
        private readonly ILogger<DeviceHub> _logger;

        public DeviceHub(DeviceRegistry registry, ILogger<DeviceHub> logger)
        {
            _registry = registry;
            _logger = logger;
        }

        public BaseResponse<bool> Login(string deviceKey)
        {
            if (string.IsNullOrEmpty(deviceKey))
                return new BaseResponse<bool>(false, new Exception("设备标识不能为空"));
            _registry.Connections[deviceKey] = Context.ConnectionId;
            Context.Items["deviceKey"] = deviceKey;
            return new BaseResponse<bool>(true, "登录成功");
        }

        public void Heartbeat()
        {
            _registry.Heartbeats[Context.ConnectionId] = DateTime.Now;
            _logger.LogInformation("设备 {DeviceKey} 心跳 {Time:HH:mm:ss}", Context.Items["deviceKey"], DateTime.Now);
        }

        public void CommandResult(string commandId, JsonElement result)
        {
            if (_registry.Pending.TryRemove(commandId, out var pending))
                pending.TrySetResult(result.GetRawText());
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            if (Context.Items["deviceKey"] is string key)
                _registry.Connections.TryRemove(new System.Collections.Generic.KeyValuePair<string, string>(key, Context.ConnectionId));
            return base.OnDisconnectedAsync(exception);
        }

        public static void Map(WebApplication app)
        {
            app.MapHub<DeviceHub>("/hub/client");
            app.MapPost("/hub/command/{deviceKey}/{commandType}", async (string deviceKey, string commandType,
                HttpRequest request, DeviceRegistry registry, IHubContext<DeviceHub> hub) =>
            {
                if (!registry.Connections.TryGetValue(deviceKey, out var connectionId))
                    return Results.NotFound($"设备 {deviceKey} 未登录");
                var data = await new StreamReader(request.Body).ReadToEndAsync();
                var commandId = Guid.NewGuid().ToString("N");
                var pending = registry.Pending[commandId] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await hub.Clients.Client(connectionId).SendAsync("ReceiveCommand", commandId, commandType, data);
                var done = await Task.WhenAny(pending.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                registry.Pending.TryRemove(commandId, out _);
                return done == pending.Task ? Results.Content(pending.Task.Result, "application/json") : Results.StatusCode(504);
            });
        }
    }
}
