using MelmeVel.Application.Options;
using MelmeVel.Application.Services;
using MelmeVel.Application.Validators;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVel.Application.DependencyInjection;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers application options and helpers; configuration is optional.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services, IConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Bind AppOptions configuration; if no configuration is given, use defaults.
        if (configuration is not null)
        {
            // Binds the "MelmeVel" section; a missing section leaves AppOptions at its property
            // defaults.
            services.Configure<AppOptions>(configuration.GetSection(AppOptions.SectionName));
        }
        else
        {
            // An empty Configure call still registers the options setup, so IOptions<AppOptions>
            // resolves without any configuration.
            services.Configure<AppOptions>(_ => { });
        }

        // Application services registered as singletons.
        services.AddSingleton<ConnectionStringBuilderService>();
        // Singletons are shared across the whole app, so these helpers must not hold per-request
        // state.
        services.AddSingleton<AlterRiskAnalyzer>();
        services.AddSingleton<SqlFormatter>();
        services.AddSingleton<IdentifierValidator>();
        services.AddSingleton<SettingsValidation>();

        // Validators registered as singletons.
        services.AddSingleton<ConnectionProfileValidator>();
        services.AddSingleton<IdentifierNameValidator>();

        return services;
    }
}
