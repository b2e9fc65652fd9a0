/*
 * Tests the offline polisher. It normalizes line breaks, softens assertive phrases, appends the
 * trailer only once, and returns an empty result for blank input.
 */
using FortuneKit.LocalAi;
using Xunit;

public class OfflineTextPolisherTests
{
    private const string Trailer = "最終判断はオーナーに確認してください。";

    [Fact]
    public async Task Polish_normalizes_lines_softens_phrases_and_adds_trailer_once()
    {
        var polisher = new OfflineTextPolisher(Trailer);

        var result = await polisher.PolishAsync("  恋愛運\r\n\r\n\r\n\r\n必ず叶います。絶対です。断定します。\r仕事運  ");

        // CRLF and lone CR both become LF, four line breaks collapse to one blank line, outer
        // spaces are trimmed, and the trailer follows a blank line with a "補足: " prefix.
        Assert.Equal($"恋愛運\n\n可能性として叶います。強く出る場合です。傾向があります。\n仕事運\n\n補足: {Trailer}", result.PolishedText);
        Assert.False(result.UsedModel);
        Assert.Equal(2, result.Notes.Count);
        // Polishing its own output again must change nothing, so the trailer is not added twice.
        Assert.Equal(result.PolishedText, (await polisher.PolishAsync(result.PolishedText)).PolishedText);
    }

    [Fact]
    public async Task Polish_of_blank_text_gives_empty_result_with_note()
    {
        var result = await new OfflineTextPolisher(Trailer).PolishAsync(" \r\n ");

        Assert.Equal(string.Empty, result.PolishedText);
        Assert.Single(result.Notes);
    }
}
