using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using AllaVia.Sidecar;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AllaVia.Tests;

/// <summary>
/// Sends requests through the sidecar's own request handling (Program.HandleRequestAsync:
/// protocol check, AuthorizeRequest, dispatch, typed errors, framing), as the server loop does.
/// </summary>
internal static class Sidecar
{
    private static readonly MethodInfo Handle = typeof(AppService).Assembly
        .GetType("AllaVia.Sidecar.Program")!
        .GetMethod("HandleRequestAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static int nextId;

    static Sidecar()
    {
        // The sidecar keeps its per-user state under LocalApplicationData; tests keep theirs apart.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("allavia-userdata-").FullName);
    }

    /// <summary>A service with its own backup state folder.</summary>
    internal static AppService NewService() =>
        new(backupStateDirectory: Directory.CreateTempSubdirectory("allavia-state-").FullName);

    /// <summary>The whole response frame of one request.</summary>
    internal static JsonElement Send(AppService service, string method, object? parameters = null)
    {
        var request = JsonSerializer.SerializeToElement(new
        {
            id = Interlocked.Increment(ref nextId).ToString(),
            protocolMajor = 1,
            method,
            @params = parameters ?? new { }
        });
        using var output = new MemoryStream();
        ((Task)Handle.Invoke(null, [request, service, output, CancellationToken.None])!).GetAwaiter().GetResult();
        output.Position = 0;
        return ReadFrame(output)!.Value;
    }

    /// <summary>The result of a request that must succeed.</summary>
    internal static JsonElement Ok(AppService service, string method, object? parameters = null)
    {
        var response = Send(service, method, parameters);
        Assert.True(response.GetProperty("ok").GetBoolean(), response.ToString());
        return response.GetProperty("result");
    }

    /// <summary>The error code of a request that must fail.</summary>
    internal static string Error(AppService service, string method, object? parameters = null)
    {
        var response = Send(service, method, parameters);
        Assert.False(response.GetProperty("ok").GetBoolean(), response.ToString());
        return response.GetProperty("error").GetProperty("code").GetString()!;
    }

    /// <summary>Reads one frame: a 4-byte big-endian length, then UTF-8 JSON; null at the end.</summary>
    internal static JsonElement? ReadFrame(Stream input)
    {
        var header = new byte[4];
        if (input.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4) return null;
        var body = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header)];
        input.ReadExactly(body);
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>Starts the built sidecar program with its standard streams redirected.</summary>
    internal static Process StartProcess(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AllaVia.Sidecar.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }
}
