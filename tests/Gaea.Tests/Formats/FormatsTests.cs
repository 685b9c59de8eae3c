using Gaea.Formats;
using Gaea2HoudiniServer.JSON;

namespace Gaea.Tests.Formats;

public class FormatsTests
{
    [Fact]
    public void ReleaseFeedReadsQuotedSizesAndWritesThemBack()
    {
        var feed = Manifest.ArrayFromJson("""[{"Version":"2.1","Size":"1234","ReleaseDate":"2024-05-01T00:00:00Z"}]""");

        Assert.Equal(1234L, feed[0].Size);
        Assert.Null(feed[0].PatchSize);
        Assert.Equal("2024-05-01T00:00:00Z", feed[0].ReleaseDate);
        Assert.Equal("""[{"Version":"2.1","Size":"1234","ReleaseDate":"2024-05-01T00:00:00Z"}]""", feed.ToJson());
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => Manifest.FromJson("""{"Size":"big"}"""));
    }

    [Fact]
    public void HoudiniInputRoundTripsAndLeavesOutUnsetValues()
    {
        var input = HoudiniInput.FromJson("""{"Label":"Erosion","$id":"1","Parms":[{"Name":"Scale"}]}""");

        Assert.Null(input.Parms[0].Value);
        Assert.Equal("""{"Label":"Erosion","Parms":[{"Name":"Scale"}]}""", input.ToJson());
    }
}
