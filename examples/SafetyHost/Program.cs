/*
 * Reads the machine file named by the one argument, loads the built-in safety rules module over it
 * and starts each resolved rule. Each check then goes through every rule, printing one line per
 * refusal or a single Allow line. The rules are stopped and disposed at the end.
 */
using Plugin.SafetyRule.Builtin;
using SDM.Core.Models;
using SDM.Host;

namespace SafetyHost;

/// <summary>
/// Does the host's part: loads the plug-in over a machine file and runs the file's checks.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: SafetyHost <machine.json>");
            // Exit code 2 marks a wrong argument count, while a finished run returns 0.
            return 2;
        }

        var machine = JsonMachine.ReadFile(args[0]);
        var rules = ModuleHost.Load(new BuiltinSafetyRulesModule(), machine).ResolveRules();
        foreach (var rule in rules)
            await rule.StartAsync(CancellationToken.None);

        for (var i = 0; i < machine.Checks.Count; i++)
        {
            var refused = new List<SafetyCheckResult>();
            foreach (var rule in rules)
            {
                // Every rule is asked even after another has refused, so one check can print
                // several lines.
                var result = await rule.EvaluateAsync(machine.Checks[i], CancellationToken.None);
                if (!result.IsAllowed)
                    refused.Add(result);
            }

            if (refused.Count == 0)
                Console.WriteLine($"check {i + 1}: Allow");
            foreach (var result in refused)
                Console.WriteLine($"check {i + 1}: {result.Decision} {result.RuleId} {result.Message}");
        }

        foreach (var rule in rules)
        {
            await rule.StopAsync(CancellationToken.None);
            rule.Dispose();
        }

        return 0;
    }
}
