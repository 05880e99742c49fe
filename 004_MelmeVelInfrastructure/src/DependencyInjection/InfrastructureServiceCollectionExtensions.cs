/*
 * Registers the infrastructure layer in the dependency injection container, each type as a
 * singleton, so one instance is shared for the whole app lifetime. Storage and security types come
 * first, then the connection factory, then the server-side services behind their interfaces; the
 * container resolves constructor needs when a type is first requested, not in the order of
 * registration.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Interfaces;
using MelmeVel.Infrastructure.Connections;
using MelmeVel.Infrastructure.Persistence;
using MelmeVel.Infrastructure.Security;
using MelmeVel.Infrastructure.Services;
using MelmeVel.Stubs.LicenseServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.Infrastructure.DependencyInjection;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registers local storage, security and every server-side service. Call after AddApplication,
    /// whose helpers these services use.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IPathService, PathService>();
        services.AddSingleton<ISecretProtector, AesSecretProtector>();
        services.AddSingleton<IConnectionRepository, JsonConnectionRepository>();
        services.AddSingleton<ISettingsRepository, JsonSettingsRepository>();
        services.AddSingleton<DatabaseMigrator>();
        services.AddSingleton<MasterPasswordService>();
        // One factory must serve every service, because the tunnels, session passwords and
        // connection strings it tracks live in its instance fields; a second instance would not
        // see them.
        services.AddSingleton<MySqlConnectionFactory>();

        // Callers ask for the interface and receive the shared implementation; registering another
        // implementation for the same interface later would make the container resolve that one
        // instead.
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IConnectionService, ConnectionService>();
        services.AddSingleton<IMetadataService, MetadataService>();
        services.AddSingleton<IQueryService, QueryService>();
        services.AddSingleton<IDataEditService, DataEditService>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<IUserManagementService, UserManagementService>();
        services.AddSingleton<IServerMonitorService, ServerMonitorService>();
        services.AddSingleton<ISearchService, SearchService>();
        services.AddSingleton<LicenseServerStandIn>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IDatabaseAdminService, DatabaseAdminService>();
        services.AddSingleton<ITableDesignerService, TableDesignerService>();
        services.AddSingleton<IObjectManagementService, ObjectManagementService>();
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<IRestoreService, RestoreService>();
        services.AddSingleton<ISchemaComparisonService, SchemaComparisonService>();

        return services;
    }
}
