/*
 * Checks whether a usable model exists and, when asked, downloads one into the shared models
 * folder that LocalModelLocator searches, so a finished download is found there with no copy step.
 * Presence is judged by the locator's Resolve, which can itself move or copy model files.
 * DownloadAsync streams into a .part file beside the target, verifies it with VerifyAsync, and
 * only then moves it onto the final name. Every failure path deletes the .part, so the target name
 * only ever receives a file that passed verification.
 */
using System.Security.Cryptography;

namespace FortuneKit.LocalAi;

/// <summary>
/// ローカルモデルの配置確認とダウンロードを担当する。
/// 利用者の初回クリック時にのみ <see cref="DownloadAsync"/> が呼ばれる想定で、
/// 自動ダウンロードは行わない。
/// </summary>
public sealed class LocalModelDownloader
{
    // 既定は共有モデルフォルダへ直に落とす（OSネイティブ上書きを反映済み）。
    // 落とした先に解決器がそのまま見つけるので、コピーも消去も不要
    // （macOS 版の「専用フォルダへ落として解決器経由でスイッチ状態化」を、
    //  実体を分けずに等価な共有モデルで実現する）。
    // ModelEnvVarName で任意のパスに上書き可能（LocalAiOptions の方針）。
    private readonly LocalAiOptions _options;
    /// <summary>
    /// Built from the same options, so ModelsDirectory, TargetPath and the presence checks agree
    /// with what Resolve finds.
    /// </summary>
    private readonly LocalModelLocator _locator;

    public LocalModelDownloader(LocalAiOptions options)
    {
        _options = options;
        _locator = new LocalModelLocator(_options);
    }

    /// <summary>モデルを保存するディレクトリ（解決器が見るのと同じ場所）。</summary>
    public string ModelsDirectory => _locator.EffectiveSharedModelsDirectory;

    /// <summary>ダウンロード時の保存ファイルパス。</summary>
    public string? TargetPath =>
        string.IsNullOrWhiteSpace(_options.ModelFileName)
            ? null
            : Path.Combine(ModelsDirectory, _options.ModelFileName);

    /// <summary>現在の端末でローカルAIが利用可能か（解決器と同一の判定）。</summary>
    public bool IsModelPresent() => _locator.Resolve() is not null;

    /// <summary>今すぐダウンロードを開始できるか（未配置かつURLが設定済み）。</summary>
    public bool NeedsDownload() =>
        !IsModelPresent()
        && !string.IsNullOrWhiteSpace(_options.ModelDownloadUrl)
        && !string.IsNullOrWhiteSpace(_options.ModelFileName);

    /// <summary>
    /// 利用者操作で呼ばれる。<c>.part</c>へ保存し、ヘッダーのサイズ（無ければ
    /// 期待値）で進捗を報告し、検証成功時のみ正規の場所へ移動する。
    /// 失敗・キャンセル時は部分ファイルを掃除する。
    /// </summary>
    public async Task<bool> DownloadAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Without a file name or URL there is nothing to fetch; false here means no download
        // happened, not that verification failed.
        if (TargetPath is null || string.IsNullOrWhiteSpace(_options.ModelDownloadUrl))
        {
            return false;
        }

        // Any model Resolve finds counts, including one from the environment variable or a
        // differently named .gguf, so an existing model skips the network entirely.
        if (IsModelPresent())
        {
            return true;
        }

        string tempPath = TargetPath + ".part";

        try
        {
            Directory.CreateDirectory(ModelsDirectory);

            // 途中停止した .part は再開（Range）せず削除して新規に落とす。
            // 再開は部分ファイルの検証状態を複雑にするうえ、検証済み移動の
            // 前提（<TargetPath> には常に検証済みの完成ファイルしか置かない）
            // をより脆くするため、本アプリでは採用しない。
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            using HttpClient http = new()
            {
                // 4.5GBを超えうる転送のため全体のタイムアウトでは切らない
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };
            using HttpResponseMessage response = await http
                .GetAsync(_options.ModelDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // Falls back to ModelSizeBytes when the server sends no length; with neither, total is
            // 0 and no progress is reported at all.
            long? total = response.Content.Headers.ContentLength
                          ?? (_options.ModelSizeBytes > 0 ? _options.ModelSizeBytes : 0);

            await using Stream src = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // FileShare.None keeps other processes from opening the .part while it is being
            // written.
            await using FileStream dst = new(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                useAsync: true);

            byte[] buffer = new byte[1024 * 1024];
            long read = 0;
            int n;

            while ((n = await src.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
                read += n;

                if (total is > 0)
                {
                    // Clamped to 1.0 because the header or expected size can be smaller than the
                    // bytes actually received; e.g. 600 MB read against a 500 MB total reports
                    // 1.0.
                    progress?.Report(Math.Min(1.0, (double)read / total.Value));
                }
            }

            // The .part must be flushed and closed before it is hashed and moved.
            await dst.DisposeAsync().ConfigureAwait(false);

            // 整合検証：SHA-256が指定されていればそれで、なければ期待サイズで。
            // どちらも無い場合は「存在する非空ファイル」で良しとする
            // （隔離最優先・過剰な厳格さを避ける）。
            if (!await VerifyAsync(tempPath, cancellationToken).ConfigureAwait(false))
            {
                TryDelete(tempPath);
                return false;
            }

            // 検証済みの完成ファイルだけを指し先へ入れる（置換手順は macOS 版と
            // 同型：上書き＋保証付き移動。.part は移動で消え、失敗時は上のcatchで掃除）。
            if (File.Exists(TargetPath))
            {
                // File.Move without overwrite throws when the destination exists, so a leftover
                // file at the target is removed first.
                File.Delete(TargetPath);
            }

            File.Move(tempPath, TargetPath);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown after cleanup so callers can tell it apart from an ordinary
            // failure, which returns false.
            TryDelete(tempPath);
            throw;
        }
        catch (Exception)
        {
            // Network, HTTP status and I/O errors all collapse into false, so the caller gets no
            // detail about the cause.
            TryDelete(tempPath);
            return false;
        }
    }

    /// <summary>
    /// 検証系：SHA-256 があればそれで照合し、無ければ期待サイズとの一致を見る。
    /// どちらも無い場合は非空ならpass。
    /// </summary>
    private async Task<bool> VerifyAsync(string path, CancellationToken cancellationToken)
    {
        // The hash check takes priority; when a hash is configured, the size is not checked
        // separately.
        if (!string.IsNullOrWhiteSpace(_options.ModelSha256))
        {
            await using FileStream s = File.OpenRead(path);
            using SHA256 sha = SHA256.Create();
            byte[] hash = await sha.ComputeHashAsync(s, cancellationToken).ConfigureAwait(false);
            string hex = Convert.ToHexString(hash);
            // Convert.ToHexString yields upper-case hex, so the case-insensitive compare also
            // accepts a lower-case configured hash, and surrounding spaces are trimmed off.
            return string.Equals(hex, _options.ModelSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        if (_options.ModelSizeBytes > 0)
        {
            return new FileInfo(path).Length == _options.ModelSizeBytes;
        }

        // With neither hash nor size configured, any non-empty file passes.
        return new FileInfo(path).Length > 0;
    }

    /// <summary>
    /// Used on failure paths where a second exception would hide the original outcome, so all
    /// errors are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 掃除は尽力ベース
        }
    }
}
