// Stand-in for the factory's MES: plain HTTP under /equality.mes.otweb/v1.0/, work orders from
// workorders.json, verified and reported serials kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SyneZo.ConnServices.Models;

namespace StubServer
{
    public static class Mes
    {
        public static void Map(WebApplication app)
        {
            var orders = JsonConvert.DeserializeObject<List<WorkOrdersModel>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "workorders.json")));
            // 条码 -> 校验时的工单号
            var verified = new ConcurrentDictionary<string, string>();
            var reported = new ConcurrentDictionary<string, ReportWorkModel>();
            var testData = new ConcurrentDictionary<string, TestDataModel>();
            var api = app.MapGroup("/equality.mes.otweb/v1.0");

            api.MapGet("/workplace/initworkplaceentrylist", (string workplaceName) =>
            {
                var list = orders.Where(o => o.WorkSplaceName == workplaceName).ToList();
                return list.Count == 0 ? Reply(false, $"工站 {workplaceName} 不存在") : Reply(true, "查询成功", list);
            });

            api.MapPost("/report/barcodeverifymachine", (SerialNumberVerifyModel model) =>
            {
                if (!orders.Any(o => o.WorkSplaceName == model.Station_Number && o.OrderNo == model.Ticket_Number))
                    return Reply(false, $"工单 {model.Ticket_Number} 不是工站 {model.Station_Number} 的工单");
                if (reported.ContainsKey(model.Serial_Number))
                    return Reply(false, $"条码 {model.Serial_Number} 已报工，不能再次校验");
                verified[model.Serial_Number] = model.Ticket_Number;
                return Reply(true, "校验通过");
            });

            api.MapPost("/report/singleentryreportmachine", (ReportWorkModel model) =>
            {
                if (!verified.TryGetValue(model.Serial_Number, out var ticket) || ticket != model.Ticket_Number)
                    return Reply(false, $"条码 {model.Serial_Number} 未以工单 {model.Ticket_Number} 校验");
                verified.TryRemove(model.Serial_Number, out _);
                reported[model.Serial_Number] = model;
                return Reply(true, "报工成功");
            });

            api.MapPost("/bindwo/bindworkplacewosmachine", (TestDataModel model) =>
            {
                if (!verified.ContainsKey(model.serial_number))
                    return Reply(false, $"条码 {model.serial_number} 未校验");
                testData[model.serial_number] = model;
                return Reply(true, $"已保存 {model.test_detail.Count} 条测试数据");
            });
        }

        private static IResult Reply(bool success, string message, object data = null)
        {
            return Results.Json(new MesApiResponse { Code = success ? 200 : 400, Success = success, Message = message, Data = data });
        }
    }
}
