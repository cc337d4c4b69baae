// Stand-in for the host's device, variable store and rule catalogs: one machine read from a JSON file.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Core.Resources;
using SDM.Core.Rules.Parsing;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace SDM.Host;

/// <summary>
/// The content of a machine file: property names as the members, enums by name.
/// </summary>
public sealed class MachineFile
{
    /// <summary>Axis positions in mm by reference, such as <c>Axis:motion/x</c>.</summary>
    public Dictionary<string, double> Axes { get; set; } = [];

    /// <summary>Endpoint states by key, such as <c>DO:clamp</c>.</summary>
    public Dictionary<string, object?> Endpoints { get; set; } = [];

    public Dictionary<string, object?> Variables { get; set; } = [];
    public List<MonitorRule> MonitorRules { get; set; } = [];
    public List<ConditionGroupItem> ConditionGroups { get; set; } = [];
    public List<SafetyContext> Checks { get; set; } = [];
}

/// <summary>
/// Serves the axes, endpoints, variables, monitor rules and condition groups of a <see cref="MachineFile"/>.
/// </summary>
public sealed class JsonMachine(MachineFile machine)
    : IHardwareHandleTable, IEndpointDirectory, IVariableService, IMonitorRuleCatalog, IConditionGroupCatalog
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public static MachineFile ReadFile(string path)
        => JsonSerializer.Deserialize<MachineFile>(File.ReadAllText(path), Options)
           ?? throw new InvalidDataException("Empty machine file: " + path);

    /// <summary>
    /// Registers this machine as each of the host services it stands in for.
    /// </summary>
    public IServiceCollection AddTo(IServiceCollection services)
        => services
            .AddSingleton<IHardwareHandleTable>(this)
            .AddSingleton<IEndpointDirectory>(this)
            .AddSingleton<IVariableService>(this)
            .AddSingleton<IMonitorRuleCatalog>(this)
            .AddSingleton<IConditionGroupCatalog>(this);

    public IMotionAxis GetAxis(string path)
        => machine.Axes.ContainsKey(path) ? new Axis(path, machine) : throw Missing(path);

    public IMotionAxis GetAxis(ResourceRef resource) => GetAxis(resource.ToString());

    public IDigitalInput Di(string key) => Digital("DI:" + key);

    public IDigitalOutput Do(string key) => Digital("DO:" + key);

    public IHardwareHandle Ai(string key) => Analog("AI:" + key);

    public IHardwareHandle Ao(string key) => Analog("AO:" + key);

    public VariableSnapshot? Get(string key)
        => machine.Variables.TryGetValue(key, out var value) ? new VariableSnapshot(Plain(value)) : null;

    public MonitorRuleCatalog Load() => new() { Rules = machine.MonitorRules };

    public IReadOnlyList<ConditionGroupItem> ListGroups() => machine.ConditionGroups;

    private DigitalEndpoint Digital(string key)
        => machine.Endpoints.ContainsKey(key) ? new DigitalEndpoint(key, machine) : throw Missing(key);

    private Handle Analog(string key)
        => machine.Endpoints.ContainsKey(key) ? new Handle(key) : throw Missing(key);

    private static InvalidOperationException Missing(string key) => new("No such hardware: " + key);

    private static object? Plain(object? value)
        => value is not JsonElement element
            ? value
            : element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => element.GetDouble(),
                JsonValueKind.String => element.GetString(),
                _ => null
            };

    private class Handle(string key) : IHardwareHandle
    {
        public string Name => key[(key.IndexOf(':') + 1)..];
        public string Key => key;
    }

    private sealed class DigitalEndpoint(string key, MachineFile machine) : Handle(key), IDigitalInput, IDigitalOutput
    {
        public bool Read() => ValueParser.ParseBool(Plain(machine.Endpoints[Key]), false);
    }

    private sealed class Axis(string key, MachineFile machine) : Handle(key), IMotionAxis
    {
        public double PositionMm => machine.Axes[Key];
    }
}
