// Stand-in for the host SDK's registration helpers (SDM.Plugin.SDK), which no registry serves here.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK;

/// <summary>
/// Service collection helpers of the plug-in SDK.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Makes <typeparamref name="TService"/> resolve to the same singleton as <typeparamref name="TImpl"/>.
    /// </summary>
    public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
        where TService : class
        where TImpl : class, TService
        => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImpl>());
}
