namespace FortuneKit.Application.Operations;

/// <summary>投稿下書きと、モデル使用の有無・要約・警告。</summary>
public sealed record SocialPostResult(
    string Draft,
    bool UsedModel,
    string Summary,
    IReadOnlyList<string> Warnings);
