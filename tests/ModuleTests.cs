/*
 * Drives the module through Program, one command string at a time, and checks the replies, the
 * module's static settings, its log files and the console output. Each test calls load first. load
 * builds a new game folder from the built module files, edits Settings.xml and makes the folder
 * the current directory. Program and the module read their paths relative to that directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using WarCooldown;
using WarCooldown.Example;
using Xunit;

// The module's state is static, so one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModuleTests
{
    static readonly string moduleFolder = Path.Combine("Modules", "WarCooldown");

    // Loads the module, as the example does, in a new game folder whose Settings.xml has the given
    // fields changed.
    static Program load(params (string field, string value)[] settings)
    {
        // A new folder on each call, so log files from earlier loads are not counted.
        var root = Directory.CreateTempSubdirectory().FullName;
        var module = Path.Combine(root, moduleFolder);
        Directory.CreateDirectory(module);
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, moduleFolder)))
            File.Copy(file, Path.Combine(module, Path.GetFileName(file)));
        var path = Path.Combine(module, "Settings.xml");
        var xml = XDocument.Load(path);
        foreach (var (field, value) in settings)
            xml.Root.Element(field).Value = value;
        xml.Save(path);
        Environment.CurrentDirectory = root;
        // A new game process has no game running yet.
        SubModule.currentGame = null;
        return new Program();
    }

    /// <summary>
    /// Commands run in order on the same game, and the replies come back in that order.
    /// </summary>
    static string[] play(Program game, params string[] commands) => commands.Select(game.run).ToArray();

    /// <summary>
    /// Relative to the current directory, so it lists the logs of the folder made by the most
    /// recent load.
    /// </summary>
    static string[] logs() => Directory.GetFiles(Path.Combine(moduleFolder, "logs")).Select(Path.GetFileName).ToArray();

    [Fact]
    public void moduleLoadReadsSettingsOrFallsBackToDefaults()
    {
        load(("warCooldownInDays", "7"));
        Assert.Equal(7, SubModule.settings.warCooldownInDays);

        // Truncated XML; the test expects the default of 30, the same value it expects when the
        // file is missing.
        File.WriteAllText(Path.Combine(moduleFolder, "Settings.xml"), "<Settings><warCooldownInDays>");
        new Program();
        Assert.Equal(30, SubModule.settings.warCooldownInDays);

        File.Delete(Path.Combine(moduleFolder, "Settings.xml"));
        new Program();
        Assert.Equal(30, SubModule.settings.warCooldownInDays);
        // Three loads in one folder, so the test expects three numbered log files.
        Assert.Equal(new[] { "log1.txt", "log2.txt", "log3.txt" }, logs().OrderBy(name => name));
    }

    [Fact]
    public void peaceStartsCooldownThatUndoesWarsUntilItRunsOut()
    {
        var game = load(("warCooldownInDays", "2"));
        play(game, "kingdom A", "kingdom B", "kingdom C", "start", "peace A B", "peace A C", "day 1");
        // Undoing the war makes peace again, which must not restart the countdown.
        Assert.Equal(new[] { "B and A are at peace", "1 days passed", "A and B are at war", "A and C are at war" },
            play(game, "war B A", "day 1", "war A B", "war A C"));
    }

    [Fact]
    public void onlyPlayerKingdomGetsCooldownWhenSetSo()
    {
        var game = load(("doOnlyApplyCooldownToPlayerKingdom", "true"));
        play(game, "kingdom A", "kingdom B", "kingdom C", "start", "peace B C", "peace A C");
        // A is the player's kingdom because it was added first, so only the A–C peace holds.
        Assert.Equal(new[] { "B and C are at war", "A and C are at peace" }, play(game, "war B C", "war A C"));
    }

    [Fact]
    public void raidIsOfferedOnlyAgainstKingdomsWithoutCooldown()
    {
        var game = load();
        play(game, "kingdom A", "kingdom B", "kingdom C", "start", "peace A B");
        // The hero's faction is A; B is still in cooldown with A, while C has no cooldown.
        Assert.Equal(new[] { "no hostile action", "hostile action offered" }, play(game, "raid B", "raid C"));
    }

    [Fact]
    public void oldCampaignGetsCooldownsOnceWhenSetSo()
    {
        var game = load(("doStartWarCooldownsForOldSaves", "true"), ("warCooldownInDays", "1"));
        // The war is declared before start, which is how this test stands for an existing
        // campaign.
        play(game, "kingdom A", "kingdom B", "kingdom C", "war A B", "start");
        Assert.Contains("A made peace with B", File.ReadAllText(Path.Combine(moduleFolder, "logs", "log1.txt")));
        // The test expects the B–C pair to be held in peace too, although it was never at war.
        Assert.Equal(new[] { "A and B are at peace", "B and C are at peace" }, play(game, "war A B", "war B C"));
        // Once the cooldowns are gone, a loaded campaign gets none again.
        play(game, "day 1", "save", "load");
        Assert.Equal("A and B are at war", game.run("war A B"));

        game = load();
        play(game, "kingdom A", "kingdom B", "kingdom C", "war A B", "start");
        Assert.Equal(new[] { "A and B are at war", "B and C are at war" }, play(game, "war A B", "war B C"));
    }

    [Fact]
    public void saveAndLoadKeepCooldownsAndTheirDays()
    {
        var game = load(("warCooldownInDays", "2"));
        // The save is made after 1 of 2 days; loading throws away the day that followed, so one
        // more day is needed before war goes through.
        play(game, "kingdom A", "kingdom B", "start", "peace A B", "day 1", "save", "day 1", "load");
        Assert.Equal(new[] { "A and B are at peace", "1 days passed", "A and B are at war" }, play(game, "war A B", "day 1", "war A B"));
    }

    [Fact]
    public void logGoesToFileAndScreenOnlyAsSet()
    {
        var game = load(("doWriteLog", "false"));
        play(game, "kingdom A", "start");
        Assert.Empty(logs());

        var screen = new StringWriter();
        // Output stays redirected for the rest of the run.
        Console.SetOut(screen);
        game = load(("doIngameLog", "true"));
        // The test expects nothing on screen during module load itself.
        Assert.Equal("", screen.ToString());
        play(game, "kingdom A", "start");
        Assert.Contains("WarCooldown log: game started", screen.ToString());
    }

    class Mission : GameType
    {
    }

    [Fact]
    public void otherGameTypesGetNoCooldownBehavior()
    {
        load();
        var starter = new CampaignGameStarter();
        ((MBSubModuleBase)new SubModule()).OnGameStart(new Game(new Mission()), starter);
        // The game type is not a Campaign, so the starter is expected to receive no behaviours.
        Assert.Empty(starter.CampaignBehaviors);
    }
}
