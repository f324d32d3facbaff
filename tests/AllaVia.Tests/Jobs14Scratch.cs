using AllaVia.Sidecar;
namespace AllaVia.Tests;
public sealed class Jobs14Scratch
{
    [Fact]
    public void Scratch()
    {
        using var sharing = Sidecar.NewService();
        var path = Sidecar.Ok(sharing, "databaseAction", new { action = "openSample" }).GetProperty("path").GetString()!;
        using var host = new LiveViewerHost("127.0.0.1", 0, new LiveViewerProjection(path).Read, () => true);
        File.WriteAllText("/tmp/J14-inv.txt", host.Invitation.Encode());
        Thread.Sleep(90_000);
    }
}
