/*
 * Tests the TCP relay path. A TcpDeviceService subclass logs in on the fixture's device port, a
 * TcpManagerService subclass connects on the manager port, and the server passes the manager's
 * requests to the named device and sends the device's replies back. Both subclasses complete
 * TaskCompletionSource fields, so a test waits for the first response of each kind through
 * ServerFixture.Within and fails after 10 seconds if none arrives. Other tests cover a refused
 * login for an empty name, an extra receive handler on the manager, and a device noticing that its
 * peer has closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SyneZo.ConnServices.Models;
using SyneZo.ConnServices.Services;
using SyneZo.Core.Models;
using SyneZo.Remote.Enums;
using SyneZo.Remote.Models;
using TouchSocket.Sockets;
using Xunit;

namespace SyneZo.ConnServices.Tests
{
    [Collection("Server")]
    public class TcpTests
    {
        private class RecordingDevice : TcpDeviceService
        {
            /// <summary>
            /// Only the first login response completes this, because TrySetResult ignores any later
            /// ones.
            /// </summary>
            public readonly TaskCompletionSource<BaseResponse> Login = new TaskCompletionSource<BaseResponse>();
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

            /// <summary>
            /// The device name is the only device info set, and the server refuses an empty one.
            /// </summary>
            public RecordingDevice(string name)
            {
                DeviceInfo = new SyneZo.Remote.Models.DeviceInfoModel { DeviceName = name };
            }

            public override SyneZo.Remote.Models.DeviceInfoModel DeviceInfo { get; }

            public override Task ProcessLoginResponse(BaseResponse loginResponse)
            {
                Login.TrySetResult(loginResponse);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Each handler records the request, then answers through Reply with the matching
            /// response type, echoing the device name and the request's data.
            /// </summary>
            public override Task ProcessUnlockRequest(UnlockTestDataRequest unlockRequest)
            {
                Requests.Enqueue("unlock " + string.Join(",", unlockRequest.SerialNumberList));
                return Reply(TcpInteractionTypes.Unlock, new UnlockTestDataResponse { DeviceName = DeviceInfo.DeviceName, SerialNumberList = unlockRequest.SerialNumberList });
            }

            public override Task ProcessQueryTestDataRequest(QueryTestDataRequest queryTestDataRequest)
            {
                Requests.Enqueue("query " + queryTestDataRequest.SerialNumber);
                return Reply(TcpInteractionTypes.QueryTestData, new QueryTestDataResponse { DeviceName = DeviceInfo.DeviceName, SerialNumber = queryTestDataRequest.SerialNumber, TestDataJson = "{}" });
            }

            public override Task ProcessQueryTestDataListRequest(QueryTestDataListRequest queryTestDataListRequest)
            {
                Requests.Enqueue("list " + queryTestDataListRequest.QueryInfoJson);
                return Reply(TcpInteractionTypes.QueryTestDataList, new QueryTestDataListResponse { DeviceName = DeviceInfo.DeviceName, TestDataListJson = "[]" });
            }

            private Task Reply(string type, object response)
            {
                // A reply goes out through the same SendRequest used for requests, tagged with the
                // interaction type and carrying the response serialized as JSON text.
                return SendRequest(new TcpInteractionModel { InteractionType = type, JsonData = JsonConvert.SerializeObject(response) });
            }
        }

        private class RecordingManager : TcpManagerService
        {
            /// <summary>
            /// There is one completion source for each response kind, and the first response of
            /// that kind sets it, so a test sees only that first one.
            /// </summary>
            public readonly TaskCompletionSource<List<DeviceStatusModel>> Devices = new TaskCompletionSource<List<DeviceStatusModel>>();
            public readonly TaskCompletionSource<UnlockTestDataResponse> Unlock = new TaskCompletionSource<UnlockTestDataResponse>();
            public readonly TaskCompletionSource<QueryTestDataResponse> Query = new TaskCompletionSource<QueryTestDataResponse>();
            public readonly TaskCompletionSource<QueryTestDataListResponse> List = new TaskCompletionSource<QueryTestDataListResponse>();
            public readonly TaskCompletionSource<ErrResponse> Error = new TaskCompletionSource<ErrResponse>();

            public override Task ProcessQueryDeviceInfoResponse(List<DeviceStatusModel> queryResponse) => Set(Devices, queryResponse);
            public override Task ProcessUnlockResponse(UnlockTestDataResponse unlockResponse) => Set(Unlock, unlockResponse);
            public override Task ProcessQueryTestDataResponse(QueryTestDataResponse queryResponse) => Set(Query, queryResponse);
            public override Task ProcessQueryTestDataListResponse(QueryTestDataListResponse queryResponse) => Set(List, queryResponse);
            public override Task ProcessErrorMessageResponse(ErrResponse errorResponse) => Set(Error, errorResponse);

            /// <summary>
            /// TrySetResult means later responses of the same kind leave the first result in place.
            /// </summary>
            private static Task Set<T>(TaskCompletionSource<T> source, T value)
            {
                source.TrySetResult(value);
                return Task.CompletedTask;
            }
        }

        private static async Task<RecordingDevice> LoggedInDevice(string name)
        {
            var device = new RecordingDevice(name);
            Assert.True((await device.OpenConnect(new TcpConfig { Ip = "127.0.0.1", Port = ServerFixture.DevicePort })).IsSuccess);
            // A successful DeviceLogin means only that the login was sent; whether the server
            // accepted it arrives later through ProcessLoginResponse into Login.
            Assert.True((await device.DeviceLogin()).IsSuccess);
            return device;
        }

        /// <summary>
        /// The receiver is added before OpenConnect, so it sees the manager's data from the first
        /// reply on.
        /// </summary>
        private static async Task<RecordingManager> OpenManager(ReceivedEventHandler<ITcpClient> receiver = null)
        {
            var manager = new RecordingManager();
            if (receiver != null)
                manager.AddReceived(receiver);
            Assert.True((await manager.OpenConnect(new TcpConfig { Ip = "127.0.0.1", Port = ServerFixture.ManagerPort })).IsSuccess);
            return manager;
        }

        [Fact]
        public async Task DeviceLoginIsAnsweredAndEmptyNameRefused()
        {
            var device = await LoggedInDevice("TCP-LOGIN");
            Assert.True((await ServerFixture.Within(device.Login.Task)).IsSuccess);
            // An empty name still sends its login, and the server answers it with a refusal.
            var nameless = await LoggedInDevice("");
            var refused = await ServerFixture.Within(nameless.Login.Task);
            Assert.False(refused.IsSuccess);
            Assert.Contains("设备名称不能为空", refused.ResponseInfo);
            await device.CloseConnect();
            await nameless.CloseConnect();
        }

        [Fact]
        public async Task ManagerRequestsReachDeviceAndRepliesReachManager()
        {
            var device = await LoggedInDevice("TCP-DEV");
            await ServerFixture.Within(device.Login.Task);
            var manager = await OpenManager();

            Assert.True((await manager.SendQueryDeviceInfoRequest()).IsSuccess);
            // TCP-DEV logged in above, so it must appear in the device list marked online.
            Assert.Contains(await ServerFixture.Within(manager.Devices.Task), d => d.DeviceName == "TCP-DEV" && d.IsOnline);
            await manager.SendUnlockRequest(new List<string> { "SN1", "SN2" }, "TCP-DEV");
            await manager.SendQueryTestDataRequest("SN1", "TCP-DEV");
            await manager.SendQueryTestDataListRequest("{\"a\":1}", "TCP-DEV");
            // The three requests were sent without waiting for replies, and each reply kind
            // completes its own source, so the replies may arrive in any order; device.Requests
            // checks the order the device received them.
            Assert.Equal(new[] { "SN1", "SN2" }, (await ServerFixture.Within(manager.Unlock.Task)).SerialNumberList);
            Assert.Equal("SN1", (await ServerFixture.Within(manager.Query.Task)).SerialNumber);
            Assert.Equal("TCP-DEV", (await ServerFixture.Within(manager.List.Task)).DeviceName);
            Assert.Equal(new[] { "unlock SN1,SN2", "query SN1", "list {\"a\":1}" }, device.Requests);

            // A request for a device name that is not logged in comes back as an ErrResponse that
            // names that device.
            await manager.SendQueryTestDataRequest("SN1", "NOPE");
            Assert.Contains("NOPE", (await ServerFixture.Within(manager.Error.Task)).ErrorMessage);
            await manager.CloseConnect();
            await device.CloseConnect();
        }

        [Fact]
        public async Task AddedReceiverSeesDataUntilRemoved()
        {
            var seen = new ConcurrentQueue<string>();
            // Each received block is decoded as UTF-8 text so the test can search it for the
            // interaction type.
            ReceivedEventHandler<ITcpClient> receiver = (c, e) =>
            {
                seen.Enqueue(Encoding.UTF8.GetString(e.ByteBlock.Span));
                return Task.CompletedTask;
            };
            // 连接前加入的处理方法先于内置分发执行
            var manager = await OpenManager(receiver);
            await manager.SendQueryDeviceInfoRequest();
            await ServerFixture.Within(manager.Devices.Task);
            // Exactly one block arrived, the device-list reply, and its text contains the
            // QueryDeviceInfo type.
            Assert.Contains(TcpInteractionTypes.QueryDeviceInfo, Assert.Single(seen));

            manager.RemoveReceived(receiver);
            await manager.SendQueryTestDataRequest("SN1", "NOPE");
            await ServerFixture.Within(manager.Error.Task);
            // After removal the error reply still reaches Error through the built-in dispatch, but
            // the receiver sees nothing more.
            Assert.Single(seen);
            await manager.CloseConnect();
        }

        [Fact]
        public async Task DeviceNoticesRelayGoingAway()
        {
            // A bare TcpListener on a free port acts as the peer, so the test decides when the
            // connection goes away.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var device = new RecordingDevice("TCP-LOST");
            // OpenConnect is not awaited until the listener has accepted, so both ends of the
            // connection exist before the result is checked.
            var open = device.OpenConnect(new TcpConfig { Ip = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
            var relay = await listener.AcceptTcpClientAsync();
            Assert.True((await open).IsSuccess);
            device.Heartbeat(50);
            relay.Close();
            listener.Stop();
            // This polls every 50 ms for up to 100 rounds, about 5 seconds, for IsConnected to
            // turn false.
            for (int i = 0; i < 100 && device.IsConnected; i++)
                await Task.Delay(50);
            Assert.False(device.IsConnected);
            // Once the device is disconnected, SendRequest fails, and CloseConnect answers "未连接"
            // instead of closing a second time.
            Assert.False((await device.SendRequest(new TcpInteractionModel { InteractionType = "Heartbeat" })).IsSuccess);
            Assert.Equal("未连接", (await device.CloseConnect()).ResponseInfo);
        }
    }
}
