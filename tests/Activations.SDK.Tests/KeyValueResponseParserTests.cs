/*
 * Checks how key=value reply text becomes a licence reply: key case, line endings, skipped lines
 * and the fallbacks.
 */
using Activations.SDK.Helpers;

namespace Activations.SDK.Tests;

public class KeyValueResponseParserTests
{
    [Fact]
    public void Parse_KeysIgnoreCaseAndValuesSplitAtFirstEquals()
    {
        var reply = KeyValueResponseParser.Parse("success=1\r\nUNLOCKCODE=a=b\nno equals here\nSubscriptionRank=4");
        Assert.True(reply.Success);
        Assert.Equal("a=b", reply.UnlockCode);
        Assert.Equal(4, reply.SubscriptionRank);
    }

    /// <summary>
    /// Success holds only for the exact value 1, so true and 01 fail, and a rank that is not a
    /// number, or absent, reads as 0.
    /// </summary>
    [Theory]
    [InlineData("Success=true\nSubscriptionRank=high")]
    [InlineData("Success=01")]
    [InlineData("")]
    public void Parse_SuccessOnlyForOneAndRankZeroWhenNotANumber(string text)
    {
        var reply = KeyValueResponseParser.Parse(text);
        Assert.False(reply.Success);
        Assert.Equal(0, reply.SubscriptionRank);
    }
}
