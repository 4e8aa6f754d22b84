/*
 * Declares a single async operation that sends a text message to one phone number.
 */
using System.Threading.Tasks;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// SMS发送服务接口
    /// </summary>
    public interface ISmsSender
    {
        Task SendSmsAsync(string number, string message);
    }
}
