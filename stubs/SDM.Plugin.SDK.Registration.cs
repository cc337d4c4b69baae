// Stand-in for the host SDK's registration markers (SDM.Plugin.SDK.Registration), which no registry serves here.
namespace SDM.Plugin.SDK.Registration;

/// <summary>
/// Marks a module that the host discovers and loads.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute
{
}

/// <summary>
/// Marks a class registered as a singleton of <typeparamref name="T"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute<T> : Attribute
{
}
