using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;

namespace AllaVia.Tests;

public sealed class Jobs9Tests
{
    [Fact]
    public void Scratch()
    {
        var db = Directory.GetFiles("/tmp/J9/AllaVia/Backup/SampleShop", "sample-shop.gkdb", SearchOption.AllDirectories)[0];
        var rows = StoreReader.ReadCurrent<ShopRevision>(db);
        throw new Exception(rows.Count + " " + string.Join(",", rows.Select(r => r.EntityId + "/" + r.RevisionId)));
    }
}
