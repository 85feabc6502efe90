using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Xunit.Sdk;

namespace Bridges.Tests;

/// <summary>
/// A built bridge program started as its parent application starts it: JSON lines written to its
/// standard input, JSON lines read from its standard output.
/// </summary>
internal sealed class BridgeProcess : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();

    public BridgeProcess(string program, Dictionary<string, string> environment, string? workingDirectory = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory,
        };
        foreach (var (name, value) in environment) start.Environment[name] = value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data == null) _lines.CompleteAdding(); else _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Reads lines until one of the given type (and match), skipping the others.</summary>
    public JsonElement Expect(string type, Func<JsonElement, bool>? match = null)
    {
        while (_lines.TryTake(out var line, Timeout))
        {
            var element = JsonDocument.Parse(line).RootElement;
            if (element.GetProperty("type").GetString() == type && (match == null || match(element))) return element;
        }
        throw new XunitException($"no \"{type}\" line within {Timeout}");
    }

    /// <summary>Reads lines until one of each given type has come, in any order, skipping the others.</summary>
    public Dictionary<string, JsonElement> ExpectAll(params string[] types)
    {
        var found = new Dictionary<string, JsonElement>();
        while (found.Count < types.Length && _lines.TryTake(out var line, Timeout))
        {
            var element = JsonDocument.Parse(line).RootElement;
            var type = element.GetProperty("type").GetString()!;
            if (types.Contains(type)) found.TryAdd(type, element);
        }
        if (found.Count < types.Length) throw new XunitException($"no {string.Join(", ", types.Except(found.Keys))} line within {Timeout}");
        return found;
    }

    /// <summary>Every line that comes within the given time.</summary>
    public List<JsonElement> ReadFor(TimeSpan time)
    {
        var lines = new List<JsonElement>();
        var end = DateTime.UtcNow + time;
        while (end > DateTime.UtcNow && _lines.TryTake(out var line, end - DateTime.UtcNow))
            lines.Add(JsonDocument.Parse(line).RootElement);
        return lines;
    }

    /// <summary>Closes standard input, reads every line up to the program's exit, and returns them.</summary>
    public List<JsonElement> Finish(out int exitCode)
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(Timeout), "the program did not exit");
        _process.WaitForExit();
        exitCode = _process.ExitCode;
        return _lines.GetConsumingEnumerable().Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
