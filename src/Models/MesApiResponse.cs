/*
 * Response envelope with a code, a success flag, a message and a data payload. The generic form
 * types the data as T, while the non-generic form keeps it as object.
 */
namespace SyneZo.ConnServices.Models
{
    public class MesApiResponse
    {
        public int Code { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }

    public class MesApiResponse<T>
    {
        public int Code { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
