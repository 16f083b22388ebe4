using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;

namespace quadavan.Authorization.Users
{
    /// <summary>
    /// Sends the e-mails of the system: event e-mails to operators and generated reports as attachments.
    /// </summary>
    public interface ILordavoUserEmailer
    {
        Task SendEmailOnEvent(User user, string subject, string body);

        /// <summary>Sends the report to the users with the given ids.</summary>
        Task SendReportByOperators(IList<int> userIds, string message, FileDto file, string extraInfo);

        Task SendReportByEmail(IList<User> users, string message, FileDto file, string extraInfo);

        Task SendReportByEmailAddresses(IList<string> emailAddresses, string message, FileDto file, string extraInfo);

        Task SendPlainEmailAsync(string to, string subject, string body);
    }
}
