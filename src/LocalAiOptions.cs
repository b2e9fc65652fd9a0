namespace FortuneKit.LocalAi;

/// <summary>
/// ローカルAI（llama.cpp）を各OS向けに配線するための抽象的な設定。
/// 製品固有の定数（アプリデータのフォルダ名・環境変数名・モデル配布先）は
/// コンポジションルート（各OSのアプリの Program.cs）から注入する。
/// </summary>
/// <param name="AppDataFolderName">
/// モデル保存先の既定に使うアプリデータフォルダ名
/// （既定は共有モデル置き場。<c>&lt;LocalAppData&gt;/&lt;AppDataFolderName&gt;/models</c>）。
/// </param>
/// <param name="DisableEnvVarName">ローカルAI全体を無効化する環境変数名。</param>
/// <param name="ModelEnvVarName">利用モデルのパスを上書きする環境変数名。</param>
/// <param name="ModelFileName">同梱/ダウンロード共通のモデルファイル名。</param>
/// <param name="ModelDownloadUrl">ダウンロード時のURL（空ならダウンロード機能を無効）。</param>
/// <param name="ModelSha256">
/// ダウンロード完了後の整合検証に使うSHA-256（16進）。空なら検証を行わず、
/// <paramref name="ModelSizeBytes"/> > 0 のときはサイズ一致のみ検証する。
/// </param>
/// <param name="ModelSizeBytes">期待する正確なサイズ。0 は「不明」。</param>
/// <param name="SharedModelsDirectoryOverride">
/// 共有モデルフォルダのOSネイティブ上書き。<c>null</c> なら <see cref="LocalModelLocator.SharedModelsDirectory"/>。
/// </param>
public sealed record LocalAiOptions(
    string AppDataFolderName,
    string DisableEnvVarName,
    string ModelEnvVarName,
    string? ModelFileName = null,
    string? ModelDownloadUrl = null,
    string? ModelSha256 = null,
    long ModelSizeBytes = 0,
    string? SharedModelsDirectoryOverride = null);
