/*
 * Builds social-media post drafts from a reading summary without a model, and checks drafts a
 * model wrote. GenerateAsync collapses whitespace, masks forbidden terms with ○ and hands the text
 * to Compose, while EnforceSafety rejects any draft that contains a forbidden term. Compose keeps
 * hashtags first and drops them from the end only when they alone overflow, then cuts the body to
 * the space left, so the result never exceeds the length limit.
 */
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>
/// 文章整形エンジン（SocialPostGenerator）のオフライン実装。
/// AIが無い・出力が破綻した場合でも SNS投稿下書き画面を止めないためのフォールバック。
/// 鑑定結果（SocialPostTopicBuilder が作った要約）を機械的に組み立てるだけで、
/// 新しい文章の生成は行わない。
/// </summary>
public sealed partial class OfflineSocialPostComposer : ISocialPostGenerator
{
    /// <summary>
    /// AI出力の安全検査。空または指定語句を含む場合は <c>null</c> を返し、
    /// それ以外はハッシュタグを付けて文字数上限内に収める。
    /// </summary>
    internal static string? EnforceSafety(string? aiGeneratedText, SocialPostRequest request)
    {
        // Null input becomes empty and is rejected just like blank output.
        string body = NormalizeWhitespace(aiGeneratedText ?? string.Empty);
        if (body.Length == 0)
        {
            return null;
        }

        // AIが生成したテキストは伏せ字にせず、指定語を含めば丸ごと不採用にする。
        if (ContainsForbiddenTerm(body, request.ForbiddenTerms))
        {
            return null;
        }

        // A limit of zero or below is raised to 1, so Compose always has room for at least one
        // character.
        return Compose(body, request.HashtagSeeds, Math.Max(1, request.MaxLength));
    }

    private const string HashtagSeparator = "\n\n";

    public Task<SocialPostResult> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        // A blank summary returns an empty draft with a warning instead of throwing.
        if (string.IsNullOrWhiteSpace(request.TopicSummary))
        {
            return Task.FromResult(new SocialPostResult(
                string.Empty,
                UsedModel: false,
                Summary: "オフライン組み立てモード: 鑑定結果なし",
                Warnings: ["下書きの元になる鑑定結果の要約が空のため、投稿文を作成できませんでした。先に鑑定を実行してください。"]));
        }

        int maxLength = Math.Max(1, request.MaxLength);
        // Masking keeps each term's length, so it never changes how much Compose must trim.
        string body = MaskForbiddenTerms(
            NormalizeWhitespace(request.TopicSummary),
            request.ForbiddenTerms,
            out bool maskedAny);
        string composed = Compose(body, request.HashtagSeeds, maxLength);

        List<string> warnings =
        [
            "AIを使わず、鑑定結果の要約を文字数上限内に収めてハッシュタグを付けただけの機械的な組み立てです（新しい文章の生成は行っていません）。",
        ];
        if (maskedAny)
        {
            warnings.Add("防御的に、指定された語句（顧客名など）を伏せ字に置き換えました。");
        }

        return Task.FromResult(new SocialPostResult(
            composed,
            UsedModel: false,
            Summary: "オフライン組み立てモード",
            Warnings: warnings));
    }

    /// <summary>
    /// ハッシュタグを必ず付ける（SNS宣伝が主目的のため下書きに載せ続ける）。
    /// 本文＋緩衝の合計が上限を超えるときは本文を切り詰め、それでも合わなければ
    /// ハッシュタグを末尾から落とす。最後に合計長がこの関数内で保証される。
    /// </summary>
    private static string Compose(string baseText, IReadOnlyList<string>? hashtagSeeds, int maxLength)
    {
        string suffix = BuildHashtagSuffix(hashtagSeeds);
        if (suffix.Length == 0)
        {
            return Truncate(baseText, maxLength);
        }

        // Tags hold no whitespace after BuildHashtagSuffix, so splitting on spaces restores the
        // tag list.
        List<string> tags = suffix.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        // Drops tags from the end until the separator plus the tags fit; e.g. limit 10 with '#aaa
        // #bbbb' (10 chars) needs 12, so '#bbbb' goes and '#aaa' (4+2=6) stays.
        while (tags.Count > 0 && HashtagSeparator.Length + string.Join(' ', tags).Length > maxLength)
        {
            tags.RemoveAt(tags.Count - 1);
        }

        if (tags.Count == 0)
        {
            // If not even one tag fits with the separator, the post is body only.
            return Truncate(baseText, maxLength);
        }

        suffix = string.Join(' ', tags);

        // Worked example: limit 20 and suffix '#a #bb' (6 chars) leave 20-2-6=12 for the body; a
        // 30-char body becomes 11 chars plus '…', for a total of 12+2+6=20.
        int baseBudget = Math.Max(0, maxLength - HashtagSeparator.Length - suffix.Length);
        string baseTrimmed = Truncate(baseText, baseBudget);

        // A budget of 0 occurs when the separator plus the tags use the whole limit; then the tags
        // are returned alone, without the separator.
        if (baseTrimmed.Length == 0)
        {
            return Truncate(suffix, maxLength);
        }

        return baseTrimmed + HashtagSeparator + suffix;
    }

    /// <summary>'#' を補い、空白を除去して Ordinal で重複除去したスペース区切りのハッシュタグ列を作る。</summary>
    private static string BuildHashtagSuffix(IReadOnlyList<string>? seeds)
    {
        if (seeds is null || seeds.Count == 0)
        {
            return string.Empty;
        }

        List<string> tags = [];
        foreach (string? seed in seeds)
        {
            if (string.IsNullOrWhiteSpace(seed))
            {
                continue;
            }

            // Inner spaces would split one tag into several, so all whitespace is removed; e.g.
            // 'tarot reading' becomes '#tarotreading'.
            string sanitized = new string(seed.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (sanitized.Length == 0)
            {
                continue;
            }

            if (!sanitized.StartsWith('#'))
            {
                sanitized = "#" + sanitized;
            }

            // The compare is ordinal: 'a' and '#a' merge into one '#a', but '#A' and '#a' both
            // stay.
            if (!tags.Contains(sanitized, StringComparer.Ordinal))
            {
                tags.Add(sanitized);
            }
        }

        return string.Join(' ', tags);
    }

    private static string MaskForbiddenTerms(string text, IReadOnlyList<string>? forbiddenTerms, out bool maskedAny)
    {
        maskedAny = false;
        if (forbiddenTerms is null || forbiddenTerms.Count == 0 || text.Length == 0)
        {
            return text;
        }

        string result = text;
        foreach (string? term in forbiddenTerms)
        {
            string? normalizedTerm = term is null ? null : NormalizeWhitespace(term);
            // Terms are normalized like the text and matched case-sensitively, and blank terms are
            // ignored.
            if (string.IsNullOrEmpty(normalizedTerm) || !result.Contains(normalizedTerm, StringComparison.Ordinal))
            {
                continue;
            }

            // Each term is applied to the already masked text, in list order.
            result = result.Replace(normalizedTerm, new string('○', normalizedTerm.Length), StringComparison.Ordinal);
            maskedAny = true;
        }

        return result;
    }

    private static bool ContainsForbiddenTerm(string text, IReadOnlyList<string>? forbiddenTerms)
    {
        if (forbiddenTerms is null)
        {
            return false;
        }

        foreach (string? term in forbiddenTerms)
        {
            string? normalizedTerm = term is null ? null : NormalizeWhitespace(term);
            if (!string.IsNullOrEmpty(normalizedTerm) && text.Contains(normalizedTerm, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Unicode Ordinal で上限文字数に収める。1を超える上限なら末尾に「…」を置いてちょうど上限に収める。</summary>
    private static string Truncate(string text, int maxLength)
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        if (text.Length <= maxLength)
        {
            return text;
        }

        // A limit of 1 leaves no room for text plus '…', so a single character is kept.
        if (maxLength == 1)
        {
            return text[..1];
        }

        // Example: limit 5 turns 'abcdefg' into 'abcd…', exactly 5 characters.
        return text[..(maxLength - 1)] + "…";
    }

    /// <summary>
    /// Newlines collapse too, so a draft body is always a single line before the tags are added.
    /// </summary>
    private static string NormalizeWhitespace(string text) => WhitespaceRunRegex().Replace(text.Trim(), " ");

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRunRegex();
}
