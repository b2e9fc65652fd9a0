namespace FortuneKit.Application.Operations;

/// <summary>投稿下書きの依頼：元になる要約、ハッシュタグの種、伏せる語句、文字数上限。</summary>
public sealed record SocialPostRequest(
    string TopicSummary,
    IReadOnlyList<string>? HashtagSeeds,
    IReadOnlyList<string>? ForbiddenTerms,
    int MaxLength);
