/*
 * Exercises HttpDeviceService against the MES endpoints of the fixture server: listing a station's
 * work orders, verifying a serial number, uploading test data and reporting work. Refusals from
 * the server come back as failed responses with the server's message. Open connects with a
 * RecordingLog and an optional pool size, and the pool test counts the log's "新建连接" lines to learn
 * how many links were created.
 */
using System.Linq;
using System.Threading.Tasks;
using SyneZo.ConnServices.Models;
using SyneZo.ConnServices.Services;
using Xunit;

namespace SyneZo.ConnServices.Tests
{
    [Collection("Server")]
    public class MesTests
    {
        /// <summary>
        /// Every caller passes a RecordingLog so it can inspect what the service logged, and a
        /// maxPoolSize of 0 is passed through as is when none is given.
        /// </summary>
        private static async Task<HttpDeviceService> Open(RecordingLog log, int maxPoolSize = 0)
        {
            var mes = new HttpDeviceService(log);
            Assert.True((await mes.OpenConnect(new HttpConfig { HttpUrl = ServerFixture.Url, MaxPoolSize = maxPoolSize })).IsSuccess);
            return mes;
        }

        [Fact]
        public async Task WholeFlowListsVerifiesUploadsAndReports()
        {
            var mes = await Open(new RecordingLog());
            var orders = await mes.SelectWorkPlaceentrylist<WorkOrdersModel>("WS01");
            Assert.True(orders.IsSuccess);
            // WS01 must list exactly these two orders, in this order; the first order number is
            // then used as the ticket for the rest of the flow.
            Assert.Equal(new[] { "WO2026001", "WO2026002" }, orders.ResponseData.Select(o => o.OrderNo));
            var ticket = orders.ResponseData[0].OrderNo;

            // Verify, upload and report all use serial T-FLOW, station WS01 and the ticket taken
            // from the listing.
            Assert.True((await mes.SerialNumberVerify(new SerialNumberVerifyModel { Serial_Number = "T-FLOW", Station_Number = "WS01", Ticket_Number = ticket })).IsSuccess);
            var upload = new TestDataModel { serial_number = "T-FLOW", station_number = "WS01", ticket_number = ticket };
            upload.test_detail.Add(new DataDetail { test_number = 1, test_item = "电压", test_value = "12.0" });
            Assert.True((await mes.TestDataUplaod(upload)).IsSuccess);
            Assert.True((await mes.SerialNumberReport(new ReportWorkModel { Serial_Number = "T-FLOW", Station_Number = "WS01", Ticket_Number = ticket })).IsSuccess);

            Assert.True((await mes.CloseConnect()).IsSuccess);
            Assert.False(mes.IsConnected);
        }

        [Fact]
        public async Task RefusalsComeBackAsFailures()
        {
            var mes = new HttpDeviceService();
            // With no OpenConnect, the call fails with this message and sends no request.
            var notConnected = await mes.SerialNumberVerify(new SerialNumberVerifyModel { Serial_Number = "T-1" });
            Assert.False(notConnected.IsSuccess);
            Assert.Equal("Mes未成功连接", notConnected.ResponseErrorInfo);
            // 工站名称为空时不发请求，未连接也先报这个错
            var empty = await mes.SelectWorkPlaceentrylist<WorkOrdersModel>("");
            Assert.Equal("工站名称不能为空", empty.ResponseErrorInfo);

            mes = await Open(new RecordingLog());
            // A ticket the server does not list for WS01 is refused, and the message names the
            // station.
            var foreignTicket = await mes.SerialNumberVerify(new SerialNumberVerifyModel { Serial_Number = "T-2", Station_Number = "WS01", Ticket_Number = "WO2026003" });
            Assert.False(foreignTicket.IsSuccess);
            Assert.Contains("不是工站 WS01 的工单", foreignTicket.ResponseErrorInfo);
            var unknownStation = await mes.SelectWorkPlaceentrylist<WorkOrdersModel>("NOPE");
            Assert.False(unknownStation.IsSuccess);
            // An unknown station name gives a failed listing whose message names that station.
            Assert.Contains("工站 NOPE 不存在", unknownStation.ResponseErrorInfo);
            await mes.CloseConnect();
        }

        [Fact]
        public async Task OpenConnectFailsWhereNothingListens()
        {
            var mes = new HttpDeviceService();
            var open = await mes.OpenConnect(new HttpConfig { HttpUrl = "http://127.0.0.1:5199" });
            Assert.False(open.IsSuccess);
            Assert.False(mes.IsConnected);
        }

        [Fact]
        public async Task PoolReusesLinksAndKeepsToItsSize()
        {
            var log = new RecordingLog();
            // With a pool of two, three listings made one after another reuse a single link, so
            // exactly one "新建连接" line is logged.
            var mes = await Open(log, maxPoolSize: 2);
            for (int i = 0; i < 3; i++)
                Assert.True((await mes.SelectWorkPlaceentrylist<WorkOrdersModel>("WS02")).IsSuccess);
            Assert.Single(log.Lines, l => l.Contains("新建连接"));

            // Ten concurrent listings need more than one link, yet only two are ever created,
            // which matches the pool size.
            var results = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => mes.SelectWorkPlaceentrylist<WorkOrdersModel>("WS02")));
            Assert.All(results, r => Assert.True(r.IsSuccess));
            Assert.Equal(2, log.Lines.Count(l => l.Contains("新建连接")));
            await mes.CloseConnect();
        }
    }
}
