// Stand-in for the host SDK's endpoint directory (SDM.Equipment.Abstractions), which no registry serves here.
using SDM.Core.Models;

namespace SDM.Equipment.Abstractions;

/// <summary>
/// The host's IO endpoints by key; an unknown key throws <see cref="InvalidOperationException"/>.
/// </summary>
public interface IEndpointDirectory
{
    IDigitalInput Di(string key);

    IDigitalOutput Do(string key);

    IHardwareHandle Ai(string key);

    IHardwareHandle Ao(string key);
}
