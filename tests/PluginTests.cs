/*
 * Tests run the plugin the way the loader would. They record the installed mods in Chainloader,
 * add the plugin to a GameObject, which runs Awake, and then send Start. Each test then calls the
 * boundary check directly on stub characters and counts matching lines in the console output it
 * captured. The constructor and Dispose put the static state back around every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using PastureBounds;
using PastureBoundsVfhPatch;
using UnityEngine;
using ValheimNpc;
using Xunit;

// Drives the plugin as the loader does. Its state is static, so each test runs alone, in a fresh
// working directory, and leaves no patch or recorded mod behind.
public class PluginTests : IDisposable
{
    /// <summary>
    /// This path is relative, so it resolves against the temporary directory that the constructor
    /// switches to.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/" + PastureBoundsVfhPatchPlugin.PluginGuid + ".cfg";
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    private readonly GameObject _loader = new GameObject();

    public PluginTests()
    {
        // Each test gets a new directory, so a config file written by one test cannot reach the
        // plugin in another.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // The stub logger writes to Console, so swapping the writer lets Count read everything the
        // plugin logged.
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        // Destroying the loader runs the plugin's OnDestroy, which removes the patch before the
        // next test loads the plugin again.
        UnityEngine.Object.Destroy(_loader);
        Chainloader.PluginInfos.Clear();
        Console.SetOut(_console);
    }

    private PastureBoundsVfhPatchPlugin Load(bool pastureBounds = true, bool vikingsForHire = true)
    {
        // The loader loads the mods' assembly before any plugin wakes.
        Assembly.Load("Mods");
        if (pastureBounds) Record(PastureBoundsVfhPatchPlugin.PastureBoundsGuid);
        if (vikingsForHire) Record(PastureBoundsVfhPatchPlugin.VikingsForHireGuid);
        // AddComponent runs Awake, and Start comes after it, so mods recorded beforehand are
        // already visible in both.
        var plugin = _loader.AddComponent<PastureBoundsVfhPatchPlugin>();
        _loader.SendMessage("Start");
        return plugin;
    }

    private static void Record(string guid) =>
        Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };

    private static Character Animal() => new GameObject().AddComponent<Character>();

    private static Character Npc()
    {
        var npc = Animal();
        npc.gameObject.AddComponent<VikingNpc>();
        return npc;
    }

    private static bool Blocked(Character character) => AnimalContainmentPatches.ShouldBlockCharacter(character);

    /// <summary>
    /// The argument is a regular expression, so literal parentheses must be escaped, as the
    /// exemption check does.
    /// </summary>
    private int Count(string line) => Regex.Matches(_log.ToString(), line).Count;

    [Fact]
    public void LoadedWithBothModsExemptsOnlyHiredNpcs()
    {
        Load();
        var config = File.ReadAllText(ConfigPath);
        Assert.Contains("Enabled = true", config);
        Assert.Contains("DebugLogging = false", config);
        Assert.Equal(1, Count("Patch attached"));
        Assert.False(Blocked(Npc()));
        Assert.True(Blocked(Animal()));
        // A null character counts as not blocked, because the stub check returns false for null.
        Assert.False(Blocked(null));
    }

    [Theory]
    [InlineData(true, true, true, "Disabled in config")]
    [InlineData(false, false, true, "PastureBounds is not installed")]
    [InlineData(false, true, false, "Vikings for Hire is not installed")]
    public void StaysDormantSayingWhy(bool disabled, bool pastureBounds, bool vikingsForHire, string why)
    {
        if (disabled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The stub's Bind returns this saved value instead of the default, so the plugin
            // starts disabled.
            File.WriteAllText(ConfigPath, "[General]\nEnabled = false\n");
        }
        Load(pastureBounds, vikingsForHire);
        Assert.Equal(1, Count(why));
        Assert.True(Blocked(Npc()));
    }

    [Fact]
    public void LiveSwitchesActAtOnce()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[General]\nEnabled = false\n");
        var config = Load().Config;
        var npc = Npc();
        // Binding the same key returns the plugin's own entry, so the change raises the
        // SettingChanged that the plugin listens to.
        config.Bind("General", "Enabled", true, "").Value = true;
        Assert.False(Blocked(npc));
        config.Bind("General", "DebugLogging", false, "").Value = true;
        Assert.False(Blocked(npc));
        Assert.False(Blocked(npc));
        // Two checks on the same NPC produce one exemption line, which shows the log is written
        // once per instance.
        Assert.Equal(1, Count($"Exempted .* \\(instance {npc.GetInstanceID()}\\)"));
        config.Bind("General", "Enabled", true, "").Value = false;
        Assert.True(Blocked(npc));
    }

    [Fact]
    public void DetectionErrorsAreLoggedThreeTimesThenTheExemptionTurnsOff()
    {
        Load();
        // On no GameObject, so looking up its components throws.
        var broken = new Character();
        for (var i = 0; i < 3; i++) Assert.True(Blocked(broken));
        Assert.Equal(3, Count("NPC detection failed"));
        Assert.Equal(1, Count("Too many detection errors"));
        // After the third error, even a real hired NPC is blocked.
        Assert.True(Blocked(Npc()));
    }

    [Fact]
    public void DestroyingThePluginRemovesThePatch()
    {
        Load();
        UnityEngine.Object.Destroy(_loader);
        Assert.True(Blocked(Npc()));
    }

    // Runs the example, as a user does, against a hired-NPC mod that has the component but no API.
    [Fact]
    public void FindsNpcsByTheirComponentWithoutTheApi()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // For an output folder such as tests/bin/Debug/net10.0, four parents up reach the root,
        // and the first parent gives the configuration, here Debug.
        var root = output.Parent.Parent.Parent.Parent.FullName;
        var configuration = output.Parent.Name;
        var run = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(root, "example/bin", configuration, "net10.0")))
            File.Copy(file, Path.Combine(run, Path.GetFileName(file)));
        // The build that lacks the API overwrites the example's Mods.dll.
        File.Copy(Path.Combine(root, "stubs/ModsWithoutApi/bin", configuration, "netstandard2.1/Mods.dll"),
            Path.Combine(run, "Mods.dll"), true);
        var example = Process.Start(new ProcessStartInfo("dotnet", "Example.dll")
        {
            WorkingDirectory = run,
            RedirectStandardOutput = true
        });
        // The output is read fully before waiting, so a full pipe cannot stall the child process.
        var printed = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Contains("Patch attached", printed);
        Assert.Contains("Hired viking: not blocked", printed);
        Assert.Contains("Tamed boar: blocked", printed);
    }
}
