/*
 * Registers the plugin's services with dependency injection when the application starts. Each
 * service is scoped, so one instance is shared within a scope. Configure adds nothing to the
 * request pipeline.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Infrastructure;

/// <summary>
/// Registers the plugin's services when the application starts.
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPaytrailApiClient, PaytrailApiClient>();
        services.AddScoped<IPaytrailTransactionService, PaytrailTransactionService>();
        services.AddScoped<IPaytrailPaymentManager, PaytrailPaymentManager>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startup classes are run in order of this value, so 3000 places this one after startups with
    /// lower values.
    /// </summary>
    public int Order => 3000;
}
