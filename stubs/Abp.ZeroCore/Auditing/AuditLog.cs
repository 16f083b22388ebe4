// Stand-in for the Abp.ZeroCore package (not served here): audit log rows (AbpAuditLogs) and the store that writes them.
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.Auditing
{
    [Table("AbpAuditLogs")]
    public class AuditLog : Entity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long? UserId { get; set; }

        [StringLength(256)]
        public virtual string ServiceName { get; set; }

        [StringLength(256)]
        public virtual string MethodName { get; set; }

        public virtual string Parameters { get; set; }

        public virtual string ReturnValue { get; set; }

        public virtual DateTime ExecutionTime { get; set; }

        public virtual int ExecutionDuration { get; set; }

        [StringLength(64)]
        public virtual string ClientIpAddress { get; set; }

        [StringLength(128)]
        public virtual string ClientName { get; set; }

        [StringLength(512)]
        public virtual string BrowserInfo { get; set; }

        public virtual string Exception { get; set; }

        [StringLength(1024)]
        public virtual string ExceptionMessage { get; set; }

        public virtual long? ImpersonatorUserId { get; set; }

        public virtual int? ImpersonatorTenantId { get; set; }

        [StringLength(2000)]
        public virtual string CustomData { get; set; }

        /// <summary>
        /// Parameters and ReturnValue are copied at full length in this stub; ABP's audit log also
        /// shortens them to fixed maximum lengths.
        /// </summary>
        public static AuditLog CreateFromAuditInfo(AuditInfo auditInfo)
        {
            return new AuditLog
            {
                TenantId = auditInfo.TenantId,
                UserId = auditInfo.UserId,
                ServiceName = Truncate(auditInfo.ServiceName, 256),
                MethodName = Truncate(auditInfo.MethodName, 256),
                Parameters = auditInfo.Parameters,
                ReturnValue = auditInfo.ReturnValue,
                ExecutionTime = auditInfo.ExecutionTime,
                ExecutionDuration = auditInfo.ExecutionDuration,
                ClientIpAddress = Truncate(auditInfo.ClientIpAddress, 64),
                ClientName = Truncate(auditInfo.ClientName, 128),
                BrowserInfo = Truncate(auditInfo.BrowserInfo, 512),
                Exception = auditInfo.Exception?.ToString(),
                ExceptionMessage = Truncate(auditInfo.Exception?.Message, 1024),
                ImpersonatorUserId = auditInfo.ImpersonatorUserId,
                ImpersonatorTenantId = auditInfo.ImpersonatorTenantId,
                CustomData = Truncate(auditInfo.CustomData, 2000)
            };
        }

        private static string Truncate(string value, int max)
        {
            return value == null || value.Length <= max ? value : value.Substring(0, max);
        }
    }

    /// <summary>Writes audit information to AbpAuditLogs (registered by AbpZeroCoreModule in place of ABP's log-only store).</summary>
    public class AuditingStore : IAuditingStore
    {
        private readonly IRepository<AuditLog, long> _auditLogRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public AuditingStore(IRepository<AuditLog, long> auditLogRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _auditLogRepository = auditLogRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual async Task SaveAsync(AuditInfo auditInfo)
        {
            using (var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.Suppress))
            {
                using (_unitOfWorkManager.Current.SetTenantId(auditInfo.TenantId))
                {
                    await _auditLogRepository.InsertAsync(AuditLog.CreateFromAuditInfo(auditInfo));
                }

                await uow.CompleteAsync();
            }
        }

        public virtual void Save(AuditInfo auditInfo)
        {
            using (var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.Suppress))
            {
                using (_unitOfWorkManager.Current.SetTenantId(auditInfo.TenantId))
                {
                    _auditLogRepository.Insert(AuditLog.CreateFromAuditInfo(auditInfo));
                }

                uow.Complete();
            }
        }
    }
}
