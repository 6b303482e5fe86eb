using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace CytaVex.Apps.MVVM.Services.Application;

/// <summary>The program's service container, set once at start.</summary>
public static class ApplicationServiceProvider
{
    public static IServiceProvider Services { get; set; } = new ServiceCollection().BuildServiceProvider();

    public static T ResolveService<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Extra arguments fill the matching constructor parameters; the rest come from the container.</summary>
    public static object CreateInstance(Type type, params object[] args) =>
        ActivatorUtilities.CreateInstance(Services, type, args);

    /// <summary>Hands on only the arguments that the widest constructor takes.</summary>
    public static object CreateInstanceWithOptionalArguments(Type type, params object[] args)
    {
        var parameters = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
            .FirstOrDefault()?.GetParameters() ?? [];
        var taken = args.Where(a => parameters.Any(p => p.ParameterType.IsInstanceOfType(a))).ToArray();
        return ActivatorUtilities.CreateInstance(Services, type, taken);
    }
}
