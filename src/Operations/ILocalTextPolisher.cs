/*
 * Declares one async operation that polishes reading text into a result record with notes.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定文を仕上げる文章整形エンジン。</summary>
public interface ILocalTextPolisher
{
    Task<LocalTextPolishResultDto> PolishAsync(string text, CancellationToken cancellationToken = default);
}
