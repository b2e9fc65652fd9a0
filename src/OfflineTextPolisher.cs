/*
 * Tidies a reading text without a model by normalizing line breaks, capping blank lines, softening
 * firm phrasing with fixed replacements and appending the trailer sentence once. Every result
 * reports that no model was used.
 */
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>
/// 文章整形エンジン（本命＝仕上げ）のオフライン実装。軽量ルールベース。
/// 機能を止めないための既定挙動で、AIを使わないため致命的な隔離要件は無い。
/// </summary>
/// <param name="trailerSentence">
/// 断定回避の注記として末尾に補う文。専門家のいない端末では「オーナー確認」の注記を、
/// 専門業態では専門家確認の注記を渡す。
/// </param>
public sealed partial class OfflineTextPolisher(
    string trailerSentence)
    : ILocalTextPolisher
{
    public Task<LocalTextPolishResultDto> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult(new LocalTextPolishResultDto(
                string.Empty,
                false,
                "ローカルAI未検出: 空本文",
                new List<string> { "鑑定文が空のため仕上げ処理を行いませんでした。" }));
        }

        // Line endings become \n first so the blank-line cap below also handles CRLF text; runs of
        // three or more newlines then shrink to one blank line.
        string polished = NewlineRegex().Replace(
            text.Trim(),
            "\n");

        polished = ExcessBlankLineRegex().Replace(polished, "\n\n");
        // Replacements run in order on plain substrings, so they also hit these words inside
        // longer phrases.
        polished = polished
            .Replace("断定します。", "傾向があります。", StringComparison.Ordinal)
            .Replace("必ず", "可能性として", StringComparison.Ordinal)
            .Replace("絶対", "強く出る場合", StringComparison.Ordinal);

        // The ordinal check runs after the replacements, so a text that already contains the
        // trailer gets no second copy.
        if (!polished.Contains(trailerSentence, StringComparison.Ordinal))
        {
            polished = $"{polished}\n\n補足: {trailerSentence}";
        }

        return Task.FromResult(new LocalTextPolishResultDto(
            polished,
            false,
            "ローカルAI未検出: オフライン文章整形モード",
            new List<string>
            {
                "無料ローカルAIモデルが見つからない場合でも鑑定業務を止めないための整形モードです。",
                "専門判断の代替になる断定表現を弱める置換を行いました。",
            }));
    }

    [GeneratedRegex(@"\r\n|\r")]
    private static partial Regex NewlineRegex();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ExcessBlankLineRegex();
}
