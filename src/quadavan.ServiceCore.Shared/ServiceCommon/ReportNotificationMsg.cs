/*
 * Report result for one user within an optional tenant: report name, file name, file type and file
 * token.
 */
namespace quadavan.ServiceCommon {
    public class ReportNotificationMsg {
        public long UserId { get; set; }
        public int? TenantId { get; set; }
        public string ReportName { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string FileToken { get; set; }
    }
}
