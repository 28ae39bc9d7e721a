/*
 * Registers the data layer for dependency injection as singletons: the supplied options instance,
 * the connection factory, and the executor, transaction manager and bulk writer built on them.
 */
using Microsoft.Extensions.DependencyInjection;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.SqlClient;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDallevoData(this IServiceCollection services, SqlOptions options)
    {
        services.AddSingleton(options);
        services.AddSingleton<SqlConnectionFactory>();
        services.AddSingleton<ISqlExecutor, SqlExecutor>();
        services.AddSingleton<ITransactionManager, TransactionManager>();
        services.AddSingleton<IBulkWriter, SqlBulkWriter>();
        return services;
    }
}
