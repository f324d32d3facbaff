/*
 * Runs the built sidecar as a separate dotnet process and talks to it over its redirected standard
 * streams in length-prefixed JSON frames. One test reads the ready frame, sends requests that the
 * server loop answers with errors, and then ends the loop. The other runs the sample-shop build
 * mode and then opens the database it wrote through the in-process harness.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace AllaVia.Tests;

/// <summary>The sidecar program as the desktop app starts it, and its sample-shop mode.</summary>
public sealed class SidecarServerTests
{
    /// <summary>
    /// Writes one frame in the format Sidecar.ReadFrame reads: a 4-byte big-endian length, then the
    /// body, flushed so the child gets the whole frame before the test blocks on the reply.
    /// </summary>
    private static void WriteFrame(Stream output, string json)
    {
        // The header holds the byte count of the UTF-8 body, not the character count: "é" is one
        // char but two bytes.
        var body = Encoding.UTF8.GetBytes(json);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        output.Write(header);
        output.Write(body);
        output.Flush();
    }

    [Fact]
    public void ServerLoopAnswersFramedRequestsAndStopsOnARequestWithoutId()
    {
        using var process = Sidecar.StartProcess();
        var input = process.StandardInput.BaseStream;
        var output = process.StandardOutput.BaseStream;

        // The child announces itself with a ready frame before it reads any request.
        var ready = Sidecar.ReadFrame(output)!.Value;
        Assert.Equal("ready", ready.GetProperty("type").GetString());
        Assert.Equal(1, ready.GetProperty("protocolMajor").GetInt32());
        Assert.Equal(33, ready.GetProperty("schemaMax").GetInt32());

        // The licence gate runs before dispatch, so without a licence an unknown method is refused
        // there; the loop answers it and goes on.
        WriteFrame(input, """{"id":"a","protocolMajor":1,"method":"noSuchMethod","params":{}}""");
        var unknown = Sidecar.ReadFrame(output)!.Value;
        Assert.Equal("a", unknown.GetProperty("id").GetString());
        Assert.Equal("License.Required", unknown.GetProperty("error").GetProperty("code").GetString());

        // Major version 2 does not match the 1 announced in the ready frame, so this request gets
        // ProtocolMismatch and not the licence error.
        WriteFrame(input, """{"id":"b","protocolMajor":2,"method":"getDueBoard","params":{}}""");
        Assert.Equal("ProtocolMismatch", Sidecar.ReadFrame(output)!.Value.GetProperty("error").GetProperty("code").GetString());

        // A request without an id ends the loop, and the process exits with code 1 without
        // answering it.
        WriteFrame(input, """{"protocolMajor":1,"method":"getDueBoard","params":{}}""");
        Assert.True(process.WaitForExit(60_000));
        Assert.Equal(1, process.ExitCode);
        // No further frame exists, so ReadFrame finds fewer than 4 header bytes and returns null.
        Assert.Null(Sidecar.ReadFrame(output));
    }

    [Fact]
    public void BuildSampleShopWritesABundleWhoseDatabaseOpens()
    {
        // The bundle folder sits inside a fresh temp directory and does not exist yet, so the
        // build run has to create it.
        var root = Path.Combine(Directory.CreateTempSubdirectory("allavia-sample-").FullName, "bundle");
        using (var process = Sidecar.StartProcess("--build-sample-shop", root))
        {
            Assert.True(process.WaitForExit(120_000));
            Assert.Equal(0, process.ExitCode);
        }
        var database = Path.Combine(root, "sample-shop.gkdb");
        Assert.True(File.Exists(Path.Combine(root, "sample-manifest.json")));

        // The child has already exited, so the in-process harness checks the bundle with a fresh
        // service.
        using var service = Sidecar.NewService();
        var opened = Sidecar.Ok(service, "openStore", new { path = database });
        Assert.Equal(33, opened.GetProperty("schemaVersion").GetInt32());
        var register = Sidecar.Ok(service, "getGageRegister");
        Assert.Contains(register.GetProperty("rows").EnumerateArray(), row => row.GetProperty("humanGageId").GetString() == "CAL-001");
    }
}
