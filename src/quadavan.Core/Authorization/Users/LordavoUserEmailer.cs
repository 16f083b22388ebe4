/*
 * Sends e-mails through ABP's IEmailSender, either as plain-text messages or as report files sent
 * as attachments. The report methods form a chain. SendReportByOperators loads users by id in a
 * unit of work. SendReportByEmail keeps their non-blank addresses. SendReportByEmailAddresses
 * splits, trims and deduplicates those addresses, reads the file bytes from the temporary file
 * cache by token, and sends one message to all recipients, so the report must still be in that
 * cache when the send runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Net.Mail;
using Castle.Core.Logging;
using quadavan.Dto;
using quadavan.Storage;

namespace quadavan.Authorization.Users
{
    public class LordavoUserEmailer : ILordavoUserEmailer, ITransientDependency
    {
        private readonly IEmailSender _emailSender;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        private readonly IRepository<User, long> _userRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public ILogger Logger { get; set; }

        public LordavoUserEmailer(
            IEmailSender emailSender,
            ITempFileCacheManager tempFileCacheManager,
            IRepository<User, long> userRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _emailSender = emailSender;
            _tempFileCacheManager = tempFileCacheManager;
            _userRepository = userRepository;
            _unitOfWorkManager = unitOfWorkManager;
            Logger = NullLogger.Instance;
        }

        /// <summary>
        /// Returns at once when the user is null or the address is blank, so callers need no check
        /// of their own.
        /// </summary>
        public Task SendEmailOnEvent(User user, string subject, string body)
        {
            if (string.IsNullOrWhiteSpace(user?.EmailAddress))
            {
                return Task.CompletedTask;
            }

            return _emailSender.SendAsync(user.EmailAddress, subject, body, isBodyHtml: false);
        }

        public async Task SendReportByOperators(IList<int> userIds, string message, FileDto file, string extraInfo)
        {
            if (userIds == null || userIds.Count == 0)
            {
                return;
            }

            List<User> users;
            using (var uow = _unitOfWorkManager.Begin())
            {
                // Ids widen from int to long to match User's key; ids that have no user are simply
                // missing from the result.
                var ids = userIds.Select(id => (long)id).ToList();
                users = _userRepository.GetAll().Where(u => ids.Contains(u.Id)).ToList();
                await uow.CompleteAsync();
            }

            await SendReportByEmail(users, message, file, extraInfo);
        }

        public Task SendReportByEmail(IList<User> users, string message, FileDto file, string extraInfo)
        {
            var addresses = (users ?? new List<User>())
                .Where(u => !string.IsNullOrWhiteSpace(u.EmailAddress))
                .Select(u => u.EmailAddress)
                .ToList();

            return SendReportByEmailAddresses(addresses, message, file, extraInfo);
        }

        public async Task SendReportByEmailAddresses(IList<string> emailAddresses, string message, FileDto file, string extraInfo)
        {
            // One entry may hold several addresses: "a@x; b@x," yields a@x and b@x. Empty pieces
            // are dropped, and repeats are kept once, compared case-sensitively.
            var addresses = (emailAddresses ?? new List<string>())
                .SelectMany(a => a.Split(',', ';'))
                .Select(a => a.Trim())
                .Where(a => a.Length > 0)
                .Distinct()
                .ToList();
            if (addresses.Count == 0 || file == null)
            {
                return;
            }

            // A null token is handled like an expired cache entry: nothing is sent and a warning
            // is logged.
            var content = file.FileToken == null ? null : _tempFileCacheManager.GetFile(file.FileToken);
            if (content == null)
            {
                Logger.Warn($"Report {file.FileName} is no longer in the file cache; it is not e-mailed.");
                return;
            }

            using (var mail = new MailMessage())
            {
                foreach (var address in addresses)
                {
                    mail.To.Add(address);
                }

                // The subject falls back to the file name when the message is blank; extraInfo
                // becomes the plain-text body.
                mail.Subject = string.IsNullOrWhiteSpace(message) ? file.FileName : message;
                mail.Body = extraInfo ?? string.Empty;
                mail.IsBodyHtml = false;
                // Disposing the message at the end of the using block also disposes this
                // attachment and its MemoryStream, after the send has completed.
                mail.Attachments.Add(new Attachment(new MemoryStream(content), file.FileName, file.FileType));

                await _emailSender.SendAsync(mail);
            }
        }

        public Task SendPlainEmailAsync(string to, string subject, string body)
        {
            return _emailSender.SendAsync(to, subject, body, isBodyHtml: false);
        }
    }
}
