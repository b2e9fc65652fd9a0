/*
 * Tests the order in which LocalModelLocator.Resolve looks for a model. An environment-variable
 * path wins first. A legacy app-data copy is moved into the shared folder. A model found elsewhere
 * is seeded into the shared folder. Null is returned when nothing is found.
 */
using FortuneKit.LocalAi;
using Xunit;

[Collection("process environment")]
public class LocalModelLocatorTests
{
    [Fact]
    public void Resolve_prefers_the_environment_variable_path()
    {
        using var sandbox = new Sandbox();
        Sandbox.WriteFile(sandbox.Shared, "model.gguf");
        string custom = Sandbox.WriteFile(sandbox.Root, "custom.bin");
        Environment.SetEnvironmentVariable(Sandbox.ModelEnvVarName, custom);

        Assert.Equal(custom, new LocalModelLocator(sandbox.Options()).Resolve());
    }

    [Fact]
    public void Resolve_moves_a_legacy_model_into_the_shared_folder()
    {
        using var sandbox = new Sandbox();
        string legacy = Sandbox.WriteFile(sandbox.Legacy, "model.gguf");
        // A larger, differently named file in the shared folder must not beat the configured model
        // name.
        File.WriteAllText(Sandbox.WriteFile(sandbox.Shared, "larger.gguf"), "a larger stray model");

        string? resolved = new LocalModelLocator(sandbox.Options()).Resolve();

        Assert.Equal(Path.Combine(sandbox.Shared, "model.gguf"), resolved);
        Assert.False(File.Exists(legacy));
    }

    [Fact]
    public void Resolve_seeds_a_model_found_elsewhere_and_returns_its_own_path()
    {
        using var sandbox = new Sandbox();
        string other = Sandbox.WriteFile(sandbox.Legacy, "other.gguf");
        // The zero-length file is there to show that an empty candidate is passed over.
        File.WriteAllText(Sandbox.WriteFile(sandbox.Legacy, "empty.gguf"), "");

        string? resolved = new LocalModelLocator(sandbox.Options()).Resolve();

        Assert.Equal(other, resolved);
        // The returned path is the original file, while a copy is placed in the shared folder.
        Assert.True(File.Exists(Path.Combine(sandbox.Shared, "other.gguf")));
    }

    [Fact]
    public void Resolve_without_any_model_gives_null()
    {
        using var sandbox = new Sandbox();

        Assert.Null(new LocalModelLocator(sandbox.Options()).Resolve());
    }
}
