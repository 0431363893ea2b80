/*
 * Declares the HTTP-side device operations: a settable log sink, a generic workplace-entry lookup
 * by name, serial-number verification, work reporting and test-data upload. Each returns a
 * BaseResponse, and the connection itself is opened and closed through IConnect<HttpConfig>.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Interfaces
{
    public interface IHttpDeviceService:IConnect<HttpConfig>
    {
        ISocketLog LogSer { set; }
        Task<BaseResponse<List<T>>> SelectWorkPlaceentrylist<T>(string workPlaceentryName);
        Task<BaseResponse> SerialNumberVerify(SerialNumberVerifyModel model);
        Task<BaseResponse> SerialNumberReport(ReportWorkModel model);
        Task<BaseResponse> TestDataUplaod(TestDataModel model);
    }
}
