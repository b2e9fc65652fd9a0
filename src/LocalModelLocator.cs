/*
 * Finds a local .gguf model and gathers it into the shared per-user models folder. Resolve returns
 * the environment-variable path first, then moves a legacy per-user copy into the shared folder,
 * then scans candidate folders in order and copies the first hit into the shared folder. Because
 * of these moves and copies, every call to Resolve or IsAvailable can change files on disk. All of
 * that file work is best-effort and never stops resolution.
 */
namespace FortuneKit.LocalAi;

/// <summary>
/// 端末に配置済みの <c>.gguf</c> モデルファイルを探す機能。各ファイルを探す。
/// 既定では <see cref="SharedModelsDirectory"/>（全オフラインPCで共有）と、
/// この端末にしか無い旧既定の <c>&lt;LocalAppData&gt;/&lt;AppDataFolder&gt;/models</c>
/// を見る。無ければ <c>null</c>（非致命）。
/// </summary>
public sealed class LocalModelLocator
{
    private readonly LocalAiOptions _options;

    public LocalModelLocator(LocalAiOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// 利用可能なモデルのフルパスを返す。走査順:
    /// <c>ModelEnvVarName</c> → <c>AppContext.BaseDirectory/resources/models</c>
    /// → 共有モデルフォルダ
    /// → <c>&lt;LocalAppData&gt;/&lt;AppDataFolderName&gt;/models</c>。
    /// 共有は「1台で落として全台の鑑定PCに行き渡らせる」ための既定なので、
    /// 実機配置も共有フォルダへ集める（レガシーの既存モデルは
    /// 解決時に移送して使い続ける）。
    /// </summary>
    public string? Resolve()
    {
        // An environment-variable path is returned as is, with no extension or size check and no
        // copy into the shared folder.
        string? envPath = Environment.GetEnvironmentVariable(_options.ModelEnvVarName);

        if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
        {
            return envPath;
        }

        // 以前の既定アプリデータ場所のモデルが「切替済み」のユーザーセットを
        // 壊さないよう、共有フォルダへ移送して状態を残す（旧版の改善は共有側へ）。
        TryConsolidateLegacyModel();

        // The legacy move runs before this scan, so a model moved there is found in the
        // shared-folder step rather than the legacy folder.
        foreach (string directory in CandidateDirectories())
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            // ディレクトリ直下の .gguf のみを対象とする（非再帰）。
            string? found = Directory.EnumerateFiles(directory, "*.gguf", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => string.Equals(
                    Path.GetFileName(f), _options.ModelFileName, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(f => new FileInfo(f).Length)
                .FirstOrDefault();

            // found is the configured ModelFileName if present, else the largest .gguf in this
            // folder; the first folder with any match wins, even if a later folder holds a larger file.
            if (found is not null)
            {
                // 見つかったモデルを共有フォルダへ移送（非致命）。
                TrySeedSharedModel(found);
                // The original path is returned even when seeding copied it, so the caller uses
                // the file where it was found.
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// 以前の既定置き場（<c>&lt;LocalAppData&gt;/&lt;AppDataFolderName&gt;/models</c>）に
    /// モデルがあり、現在の解決先がそこでなければ共有フォルダへ移送する。
    /// </summary>
    /// <remarks>
    /// 共有フォルダに同名ファイルがある場合は旧コピーだけ片付ける（共有側を優先）。
    /// </remarks>
    private void TryConsolidateLegacyModel()
    {
        // Only the configured file name is moved; other .gguf files in the legacy folder are left
        // for the scan to find.
        if (string.IsNullOrWhiteSpace(_options.ModelFileName))
        {
            return;
        }

        try
        {
            string legacyDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                _options.AppDataFolderName,
                "models");
            string legacyPath = Path.Combine(legacyDirectory, _options.ModelFileName);

            if (!File.Exists(legacyPath))
            {
                return;
            }

            string sharedDirectory = EffectiveSharedModelsDirectory;

            // Nothing to move when the override or default makes the shared folder the same as the
            // legacy one; the compare ignores case.
            if (string.Equals(legacyDirectory, sharedDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string sharedPath = Path.Combine(sharedDirectory, _options.ModelFileName);

            if (File.Exists(sharedPath))
            {
                // 既に共有にあるなら、旧アプリデータのコピーは不要。
                File.Delete(legacyPath);
            }
            else
            {
                // File.Move removes the legacy copy, so only the shared copy remains afterwards.
                Directory.CreateDirectory(sharedDirectory);
                File.Move(legacyPath, sharedPath);
            }
        }
        catch
        {
            // 尽力ベース（解決自体は共有フォルダを走査して続行）
        }
    }

    /// <summary>
    /// ユーザー共有フォルダへの移送（利用者操作や別アプリが DL した実体が
    /// この端末にまだ無い場合に、各アプリの解決器から呼ばれる）。
    /// 旧版配布時代のあるDeviceを共有モデルへ「シード（種まき）」する操作でもある。
    /// </summary>
    public void TrySeedSharedModel(string bundledGguf)
    {
        try
        {
            string sharedDir = EffectiveSharedModelsDirectory;

            // A model already inside the shared folder needs no copy.
            if (string.Equals(
                    Path.GetDirectoryName(bundledGguf),
                    sharedDir,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string dest = Path.Combine(sharedDir, Path.GetFileName(bundledGguf));

            // An existing file with the same name is kept even if its content differs.
            if (File.Exists(dest))
            {
                return;
            }

            Directory.CreateDirectory(sharedDir);

            // A leftover .part from an interrupted copy is simply overwritten by File.Copy.
            string temp = dest + ".part";

            // 一時ファイル（.part）へ複製してから移動し、複製を終えたファイルだけを移送先へ置く。
            File.Copy(bundledGguf, temp, overwrite: true);
            File.Move(temp, dest, overwrite: true);
        }
        catch
        {
            // Best-effort：移動・複製中の削除・権限で失敗しても解決器の責務（直接パスの返却）
            // は変わらない。
        }
    }

    /// <summary>利用可能なモデルが1つでも見つかったか。</summary>
    public bool IsAvailable() => Resolve() is not null;

    /// <summary>
    /// The order sets priority: bundled resources, then the shared folder, then the legacy per-user
    /// folder, which is the same path TryConsolidateLegacyModel empties.
    /// </summary>
    private IEnumerable<string> CandidateDirectories()
    {
        // ポータブル配布物の同梱物（配置されていれば最優先）。
        yield return Path.Combine(AppContext.BaseDirectory, "resources", "models");
        yield return EffectiveSharedModelsDirectory;
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            _options.AppDataFolderName,
            "models");
    }

    /// <summary>
    /// このロケーターで実際に使う共有モデルフォルダ
    /// （既定は <see cref="SharedModelsDirectory"/>。製品側がOSネイティブ定義で上書きできる）。
    /// </summary>
    public string EffectiveSharedModelsDirectory =>
        _options.SharedModelsDirectoryOverride ?? SharedModelsDirectory;

    /// <summary>
    /// 全オフラインアプリで共有するユーザー単位のモデルフォルダ
    /// （<c>&lt;LocalAppData&gt;/JalrevexFortuneKit/models</c>）。モデルの
    /// ユーザー領域共有として Windows でも採用した方針に合わせた既定。
    /// OSネイティブ配置が必要な場合は、OSレイヤ（各アプリの Program.cs）で
    /// <c>SharedModelsDirectoryOverride</c> を与えて上書きする（製品定数は渡さない）。
    /// </summary>
    public static string SharedModelsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalrevexFortuneKit",
        "models");
}
