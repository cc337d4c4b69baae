// Stand-in for the host SDK's motion interfaces (SDM.Motion.Abstractions), which no registry serves here.
using SDM.Core.Models;
using SDM.Core.Resources;

namespace SDM.Motion.Abstractions;

/// <summary>
/// A motion axis.
/// </summary>
public interface IMotionAxis : IHardwareHandle
{
    double PositionMm { get; }
}

/// <summary>
/// The host's table of axes; an unknown axis throws <see cref="InvalidOperationException"/>.
/// </summary>
public interface IHardwareHandleTable
{
    IMotionAxis GetAxis(string path);

    IMotionAxis GetAxis(ResourceRef resource);
}
