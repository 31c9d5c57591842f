/*
 * Generic envelope for web API replies, holding a success flag and a payload.
 */
namespace VelraTro.Model
{
    public class ApiResult<T>
    {
        public bool IsSuccessful { get; set; }
        public T Data { get; set; }
    }
}
