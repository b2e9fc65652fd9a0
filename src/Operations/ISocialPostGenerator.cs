/*
 * Declares one async operation that turns a post request into a draft with warnings.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定結果の要約から SNS 投稿の下書きを作る。</summary>
public interface ISocialPostGenerator
{
    Task<SocialPostResult> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default);
}
