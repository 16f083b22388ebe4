using Abp.Application.Editions;

namespace quadavan.Editions
{
    /// <summary>
    /// The edition the tenants are given (AbpEditions, told apart from Edition by the Discriminator column).
    /// </summary>
    public class SubscribableEdition : Edition
    {
    }
}
