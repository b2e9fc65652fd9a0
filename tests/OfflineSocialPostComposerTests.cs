/*
 * Tests the offline post composer: whitespace folding, masking of forbidden terms, building and
 * deduplicating hashtags, fitting the length limit, and the checks in EnforceSafety.
 */
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;
using Xunit;

public class OfflineSocialPostComposerTests
{
    [Fact]
    public async Task Generate_masks_forbidden_terms_and_builds_hashtags()
    {
        // Tab, newline and double spaces fold to single spaces. The folded name then matches the
        // term with a full-width space and is masked one ○ per character, five in all. "#占い" and
        // "占い" collapse to a single tag, and the blank seed is dropped.
        var request = new SocialPostRequest("山田\t太郎様の\n運勢は  上向き", ["tarot reading", "#占い", "占い", " "], ["山田　太郎"], 140);

        var result = await new OfflineSocialPostComposer().GenerateAsync(request);

        Assert.Equal("○○○○○様の 運勢は 上向き\n\n#tarotreading #占い", result.Draft);
        Assert.False(result.UsedModel);
        Assert.Equal(2, result.Warnings.Count);
    }

    [Theory]
    [InlineData(20, "abcdefghijk…\n\n#a #bb")]
    [InlineData(8, "#a #bb")]
    [InlineData(7, "ab…\n\n#a")]
    [InlineData(3, "ab…")]
    [InlineData(0, "a")]
    public async Task Generate_keeps_the_length_limit(int maxLength, string expected)
    {
        var request = new SocialPostRequest("abcdefghijklmnopqrstuvwxyz0123", ["a", "bb"], null, maxLength);

        var result = await new OfflineSocialPostComposer().GenerateAsync(request);

        Assert.Equal(expected, result.Draft);
        // Each row produces exactly one warning, whichever way the limit was met.
        Assert.Single(result.Warnings);
    }

    [Fact]
    public async Task Generate_with_blank_summary_gives_empty_draft_with_warning()
    {
        var result = await new OfflineSocialPostComposer().GenerateAsync(new SocialPostRequest("  ", ["a"], null, 140));

        Assert.Equal(string.Empty, result.Draft);
        Assert.Single(result.Warnings);
    }

    [Fact]
    public void EnforceSafety_rejects_blank_or_forbidden_drafts_and_composes_clean_ones()
    {
        var request = new SocialPostRequest("要約", ["占い"], ["山田", "佐藤　花子"], 12);

        Assert.Null(OfflineSocialPostComposer.EnforceSafety("  \n ", request));
        Assert.Null(OfflineSocialPostComposer.EnforceSafety("山田様へ", request));
        Assert.Null(OfflineSocialPostComposer.EnforceSafety("佐藤　花子様へ", request));
        // A draft containing a forbidden term, written with the same full-width space, is
        // rejected. The clean draft fits 12 as a 7-character truncated body plus the 5-character
        // "\n\n#占い".
        Assert.Equal("今日は良い日…\n\n#占い", OfflineSocialPostComposer.EnforceSafety("今日は良い日です。\n前向きに", request));
    }
}
