/*
 * Common connection contract: a connected flag, an open call taking a configuration of type T, and
 * a close call.
 */
using System.Threading.Tasks;
using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Interfaces
{
    public interface IConnect<T>
    {
        public bool IsConnected { get; }
        public Task<BaseResponse> OpenConnect(T config);
        public Task<BaseResponse> CloseConnect();
    }
}
