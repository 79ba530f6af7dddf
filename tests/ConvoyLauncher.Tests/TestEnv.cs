using System.Text;
using ConvoyLauncher.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ConvoyLauncher.Tests;

/// <summary>
/// A temporary documents root, game folder and data folder for one test; Ets2Paths points there
/// (the data folder through XDG_DATA_HOME, which LocalApplicationData reads on Linux).
/// </summary>
public sealed class TestEnv : IDisposable
{
    public static readonly HttpClient Http = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("convoy-test-").FullName;
    public string Docs => Path.Combine(Dir, "docs");
    public string GameDir => Path.Combine(Dir, "game");
    public string Data => Path.Combine(Dir, "data");

    public TestEnv(GameInfo? game = null)
    {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Ets2Paths.Game = game ?? Games.Ets2;
        Ets2Paths.RootOverride = Docs;
        Ets2Paths.GameDirOverride = GameDir;
        Directory.CreateDirectory(Path.Combine(GameDir, "bin", "win_x64"));
        File.WriteAllText(Path.Combine(GameDir, "bin", "win_x64", Ets2Paths.Game.ExeName + ".exe"), "exe");
    }

    /// <summary>A profile folder (hex-encoded name) with a text profile.sii holding these active mods.</summary>
    public ProfileInfo Profile(string name, params string[] packages)
    {
        var dir = Path.Combine(Docs, "profiles", Convert.ToHexString(Encoding.UTF8.GetBytes(name)));
        Directory.CreateDirectory(dir);
        var sii = new StringBuilder("SiiNunit\n{\nuser_profile : _nameless.1 {\n face: 0\n");
        sii.Append($" active_mods: {packages.Length}\n");
        for (var i = 0; i < packages.Length; i++) sii.Append($" active_mods[{i}]: \"{packages[i]}|{packages[i]}\"\n");
        sii.Append(" cached_stats: 0\n}\n}\n");
        File.WriteAllText(Path.Combine(dir, "profile.sii"), sii.ToString());
        return Ets2Paths.FindProfiles().Single(p => p.Name == name);
    }

    /// <summary>A file of the given content in the temp folder, with a mod entry that names it as its source.</summary>
    public ManifestMod LocalMod(string package, string content)
    {
        var src = Path.Combine(Dir, "source", package + ".scs");
        Directory.CreateDirectory(Path.GetDirectoryName(src)!);
        File.WriteAllText(src, content);
        return new ManifestMod { Package = package, Name = package, FileName = package + ".scs", Url = src, Size = new FileInfo(src).Length, Sha256 = Sha(content) };
    }

    public static string Sha(string content) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    public void Dispose()
    {
        Ets2Paths.RootOverride = Ets2Paths.GameDirOverride = null;
        Ets2Paths.Game = Games.Ets2;
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
