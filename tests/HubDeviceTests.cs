/*
 * Drives WebSocketDeviceService end to end against the server that ServerFixture starts. A
 * recording subclass answers each command, and HTTP posts to /hub/command/{deviceKey}/{type} send
 * those commands through the hub. The tests check that every command type reaches its handler
 * override and that the handler's BaseResponse comes back in the hub's JSON. They also check that
 * the hub forgets a device after it closes, that heartbeats start again once the device reconnects
 * to a restarted server, and that an empty login key or an unreachable URL gives a failed
 * response.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SyneZo.ConnServices.Models;
using SyneZo.ConnServices.Services.SocketServices;
using SyneZo.Core.Models;
using Xunit;

namespace SyneZo.ConnServices.Tests
{
    /// <summary>
    /// Every class in the "Server" collection shares one ServerFixture, and xUnit never runs tests
    /// from the same collection in parallel.
    /// </summary>
    [Collection("Server")]
    public class HubDeviceTests
    {
        /// <summary>
        /// Each handler override adds a line to Calls and answers with a response built from its
        /// input, so a test can check both the order of arrival and what the hub relays back.
        /// </summary>
        private class RecordingHubDevice : WebSocketDeviceService
        {
            public readonly List<string> Calls = new List<string>();

            public override Task<BaseResponse> ProcessUnlockRequest(List<string> unLockData)
            {
                Calls.Add("unlock " + string.Join(",", unLockData));
                // The serial list goes back as the data, so the test can see it return through the
                // hub as responseData.
                return Task.FromResult<BaseResponse>(new BaseResponse<List<string>>(unLockData, "已解锁"));
            }

            public override Task<BaseResponse> ProcessQueryTestDataRequest(string serialNumber)
            {
                Calls.Add("query " + serialNumber);
                // The data is the fixed "PASS" and the serial number becomes the info text.
                return Task.FromResult<BaseResponse>(new BaseResponse<string>("PASS", serialNumber));
            }

            public override Task<BaseResponse> ProcessQueryTestDataListRequest(string queryInfoJson)
            {
                Calls.Add("list " + queryInfoJson);
                // The query JSON comes back as the info text, which the test reads as
                // responseInfo.
                return Task.FromResult<BaseResponse>(new BaseResponse<string>("[]", queryInfoJson));
            }
        }

        /// <summary>
        /// The data is posted as the raw body; the client is disposed once the awaited response is
        /// back, and the buffered content can still be read after that.
        /// </summary>
        private static async Task<HttpResponseMessage> Command(string deviceKey, string type, string data)
        {
            using (var http = new System.Net.Http.HttpClient())
                return await http.PostAsync($"{ServerFixture.Url}/hub/command/{deviceKey}/{type}", new StringContent(data));
        }

        [Fact]
        public async Task CommandsReachHandlersAndAnswersReachTheHub()
        {
            var device = new RecordingHubDevice();
            // Both connect and login must succeed before the hub can route commands for HUB-1.
            Assert.True((await device.OpenConnect(new HttpConfig { HttpUrl = ServerFixture.Url })).IsSuccess);
            Assert.True((await device.DeviceLogin(new DeviceInfoModel("HUB-1"))).IsSuccess);

            // The body is a JSON array, so the handler gets ["SN1","SN2"] and its echo comes back
            // as responseData.
            var unlock = JObject.Parse(await (await Command("HUB-1", "UnlockTestData", "[\"SN1\",\"SN2\"]")).Content.ReadAsStringAsync());
            Assert.True((bool)unlock["isSuccess"]);
            Assert.Equal(new[] { "SN1", "SN2" }, unlock["responseData"].ToObject<string[]>());
            var query = JObject.Parse(await (await Command("HUB-1", "QueryTestData", "SN1")).Content.ReadAsStringAsync());
            Assert.Equal("PASS", (string)query["responseData"]);
            var list = JObject.Parse(await (await Command("HUB-1", "QueryTestDataList", "{\"a\":1}")).Content.ReadAsStringAsync());
            Assert.Equal("{\"a\":1}", (string)list["responseInfo"]);
            // The calls are recorded in the order the posts were sent, because each post waits for
            // the hub's answer before the next one starts.
            Assert.Equal(new[] { "unlock SN1,SN2", "query SN1", "list {\"a\":1}" }, device.Calls);

            Assert.True((await device.CloseConnect()).IsSuccess);
            Assert.False(device.IsConnected);
            // The hub drops the device when it sees the close, which can come just after StopAsync.
            await Task.Delay(1000);
            // Once the hub has dropped HUB-1, a command for that key gets 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Command("HUB-1", "QueryTestData", "SN1")).StatusCode);
        }

        [Fact]
        public async Task HeartbeatsResumeAfterAutomaticReconnect()
        {
            // A separate server on its own ports (5182, 7892, 7893) can be stopped and restarted
            // without touching the shared fixture server.
            const string url = "http://127.0.0.1:5182";
            var args = new[] { "--urls", url, "--DevicePort", "7892", "--ManagerPort", "7893", "--Logging:LogLevel:Default", "Warning" };
            var first = StubServer.Program.Create(args);
            await first.StartAsync();
            var device = new RecordingHubDevice();
            Assert.True((await device.OpenConnect(new HttpConfig { HttpUrl = url })).IsSuccess);
            Assert.True((await device.DeviceLogin(new DeviceInfoModel("HUB-2"))).IsSuccess);

            // 服务端停 6 秒：首个心跳落在重连期间，第 12 秒左右的重连连上新服务端；停机最多等 1 秒，
            // 以免停机期间重连上的连接拖到默认的 30 秒
            await first.StopAsync(new CancellationTokenSource(1000).Token);
            await Task.Delay(6000);
            var second = StubServer.Program.Create(args);
            await second.StartAsync();
            // The new server's DeviceRegistry.Heartbeats stays empty until the reconnected device
            // sends a heartbeat.
            var heartbeats = second.Services.GetRequiredService<StubServer.DeviceRegistry>().Heartbeats;
            // This polls every 100 ms for up to 250 rounds, about 25 seconds in all.
            for (int i = 0; i < 250 && heartbeats.IsEmpty; i++)
                await Task.Delay(100);
            Assert.False(heartbeats.IsEmpty);
            await device.CloseConnect();
            await second.StopAsync();
        }

        [Fact]
        public async Task RefusedLoginAndFailedConnectAreFailures()
        {
            var device = new RecordingHubDevice();
            Assert.True((await device.OpenConnect(new HttpConfig { HttpUrl = ServerFixture.Url })).IsSuccess);
            // An empty device key is refused by the hub, and DeviceLogin reports this as a failed
            // response that carries the server's message.
            var login = await device.DeviceLogin(new DeviceInfoModel(""));
            Assert.False(login.IsSuccess);
            Assert.Contains("设备标识不能为空", login.ResponseInfo);
            await device.CloseConnect();

            // Nothing in these tests listens on port 5199, so OpenConnect must report failure.
            var nowhere = await new RecordingHubDevice().OpenConnect(new HttpConfig { HttpUrl = "http://127.0.0.1:5199" });
            Assert.False(nowhere.IsSuccess);
        }
    }
}
