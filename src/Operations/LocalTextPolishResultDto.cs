namespace FortuneKit.Application.Operations;

/// <summary>整形後の本文と、モデル使用の有無・要約・注記。</summary>
public sealed record LocalTextPolishResultDto(
    string PolishedText,
    bool UsedModel,
    string Summary,
    IReadOnlyList<string> Notes);
