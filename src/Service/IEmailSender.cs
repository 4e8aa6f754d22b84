/*
 * Declares a single async operation that sends an email with a subject and message body to one
 * address.
 */
using System.Threading.Tasks;

namespace DRALAVAN.Lib.Identity.Family.Service
{
    /// <summary>
    /// Email发送服务接口
    /// </summary>
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}
