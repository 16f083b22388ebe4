/*
 * Plain email request body with recipient, subject and text, built by
 * ReportServiceClient.SendEmailAsync.
 */
namespace quadavan.ServiceCore.Shared
{
    public class SendPlainEmailMsg
    {
        public string To { get; set; } = null!;
        public string Subject { get; set; } = null!;
        public string Body { get; set; } = null!;
    }
}
