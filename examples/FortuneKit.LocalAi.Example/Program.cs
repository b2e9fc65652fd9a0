// Wires the library the way the app's composition root does: product constants go into
// LocalAiOptions, then the real classes run on the reading text given on the command line.
// Usage: <reading text> [model download URL] [model SHA-256]
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: <reading text> [model download URL] [model SHA-256]");
    return 1;
}

var options = new LocalAiOptions(
    AppDataFolderName: "FortuneKitExample",
    DisableEnvVarName: "FORTUNEKIT_EXAMPLE_LOCALAI_DISABLE",
    ModelEnvVarName: "FORTUNEKIT_EXAMPLE_MODEL",
    ModelFileName: "fortune-model.gguf",
    ModelDownloadUrl: args.ElementAtOrDefault(1),
    ModelSha256: args.ElementAtOrDefault(2));

var locator = new LocalModelLocator(options);
Console.WriteLine($"Model: {locator.Resolve() ?? "(none)"}");

var downloader = new LocalModelDownloader(options);
if (downloader.NeedsDownload())
{
    Console.WriteLine($"Downloading {options.ModelDownloadUrl} to {downloader.TargetPath}");
    var progress = new Progress<double>(p => Console.WriteLine($"  {p:P0}"));
    bool ok = await downloader.DownloadAsync(progress);
    Console.WriteLine(ok ? "Download succeeded." : "Download failed.");
    Console.WriteLine($"Model: {locator.Resolve() ?? "(none)"}");
}

ILocalTextPolisher polisher = new OfflineTextPolisher("最終的な判断はオーナーにご確認ください。");
LocalTextPolishResultDto polished = await polisher.PolishAsync(args[0]);
Console.WriteLine($"\n[{polished.Summary}]\n{polished.PolishedText}");
foreach (string note in polished.Notes)
{
    Console.WriteLine($"- {note}");
}

ISocialPostGenerator composer = new OfflineSocialPostComposer();
SocialPostResult post = await composer.GenerateAsync(new SocialPostRequest(args[0], ["占い", "今日の運勢"], null, 140));
Console.WriteLine($"\n[{post.Summary}]\n{post.Draft}");
foreach (string warning in post.Warnings)
{
    Console.WriteLine($"- {warning}");
}

return 0;
