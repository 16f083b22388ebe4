using Xunit;

// The tests share the local PostgreSQL and RabbitMQ, process-wide settings (DOTNET_ENVIRONMENT) and ABP's
// IocManager.Instance, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
