namespace quadavan.MultiTenancy.Payments
{
    /// <summary>
    /// How a tenant's subscription is paid (Tenant.SubscriptionPaymentType, TenantLoginInfoDto). No
    /// caller names a value, so none is declared here.
    /// </summary>
    public enum SubscriptionPaymentType
    {
    }
}
