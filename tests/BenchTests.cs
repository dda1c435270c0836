/*
 * Drives the bench through BenchHost as a user would: it sends button, key, menu and prompt lines
 * and checks the printed screen and the captured console log. xUnit builds a fresh host for each
 * test, but the singletons and the console are static and shared, so tests run one at a time.
 * Assertions match exact text. A trailing newline tells a plain row apart from a coloured one or
 * from a longer id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BeastBreaker.Data;
using BeastBreaker.Dialogue;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A test for each thing the bench does, each clicking through the same host as the start command.
public class BenchTests
{
    private readonly StringWriter log = new StringWriter();
    private readonly BenchHost host;

    public BenchTests()
    {
        // Console output is redirected before the host is built, so the log includes what start-up
        // prints, such as the watched-conversation count.
        Console.SetOut(log);
        host = new BenchHost();
    }

    private string Send(params string[] lines)
    {
        foreach (string line in lines)
        {
            // host.Send runs frames until nothing changes, so each line's effects are finished
            // before the next line is sent.
            host.Send(line);
        }
        return host.Screen();
    }

    private static void PlanExpedition()
    {
        // Adds an Action event straight to activeEvents, with no story or script behind it, to put
        // the bench into planning.
        GlobalGameData.I.dialogueManager.activeEvents.Add(
            new DialogueEvent { id = "PlanExpedition", type = DialogueEventType.Action });
    }

    [Fact]
    public void StartShowsTheNewGame()
    {
        string screen = host.Screen();
        Assert.Contains("Watching 16 conversations.", log.ToString());
        // The newline ends the match at the row's end, so Meadow/Q1_MeadowEnd or a coloured row
        // does not satisfy it.
        Assert.Contains("Meadow/Q1_Meadow\n", screen);
        Assert.Contains("<color=yellow>BrannCamp</color>", screen);
        Assert.Contains("<color=grey>Sable - V:False U:True Up:False</color>", screen);
        Assert.Contains("Forge Music Level: 2", screen);
        Assert.Contains("Renown: 1", screen);
    }

    [Fact]
    public void RoomsShowTheirConversationsOnce()
    {
        Assert.Contains("Keeper: The fire is lit. Welcome home.", Send("hearthButton"));
        Assert.Contains("Cook: Stew again.", Send("kitchenButton"));
        string forge = Send("forgeButton");
        Assert.Contains("EnterForge/ForgeSparks (Story)", forge);
        Assert.Contains("GrindExit/ForgeGrind (Story)", forge);
        string cellar = Send("cellarButton");
        Assert.Contains("Keeper: The old maps are down here.", cellar);
        Assert.Contains("<color=grey>HearthWelcome</color>", cellar);
        Assert.DoesNotContain("Welcome home", Send("hearthButton"));
    }

    [Fact]
    public void MapIsRefusedWhilePlanning()
    {
        PlanExpedition();
        Assert.DoesNotContain("MapFirstLook (Story)", Send("mapButton"));
        // CompleteEvent moves the planning event to frozenEvents, and after that the map opens.
        GlobalGameData.I.dialogueManager.CompleteEvent("PlanExpedition");
        Assert.Contains("Brann: So much ground to cover.", Send("mapButton"));
    }

    [Fact]
    public void StartQuestPromptsGrindsAndFollowsTheChain()
    {
        string prompt = Send("startQuestButton");
        Assert.Contains("Which Quest? Select a Quest", prompt);
        Assert.Contains("  3: Upgrade_Forge", prompt);

        // Screen numbers the prompt's options from 0, so "0" picks the first listed quest.
        string screen = Send("0");
        Assert.Contains("Q1_Meadow requires level 2 renown, but we are only level 1. Grinding.", log.ToString());
        Assert.Contains("<color=white>Meadow/Q1_MeadowEnd</color>", screen);
        Assert.Contains("Mountain/Q2_Clues", screen);
        Assert.Contains("Renown: 2", screen);

        // The locked clue biome stops the clue grind
        Send("startQuestButton", "0");
        Assert.Contains("Need to search for clues, but biome 'Summit'' is locked!", log.ToString());

        // Q2_Clues grinds two clues in the meadow first
        Assert.Contains("  2: Q2_Clues", Send("startQuestButton"));
        // Answering 2 picks the third option, which the prompt above lists as Q2_Clues.
        Assert.Contains("<color=white>Mountain/Q2_Clues</color>", Send("2"));
    }

    [Fact]
    public void GainRenownGainsOneLevelUnlessPlanning()
    {
        Send("hearthButton");
        Assert.Contains("Renown: 2", Send("gainRenownButton"));
        Assert.Equal(100, GlobalGameData.I.avatarData.renownExp);
        PlanExpedition();
        // Renown stays at 2 after a second press because the planning event added above is active.
        Assert.Contains("Renown: 2", Send("gainRenownButton"));
    }

    [Fact]
    public void AutoAdvanceButtonPlaysOneQuestAndTheKeyPlaysToTheEnd()
    {
        string screen = Send("autoAdvanceButton");
        Assert.Contains("<color=white>Meadow/Upgrade_Forge</color>", screen);
        Assert.Contains("Meadow/Side_Herbs\n", screen);

        // Every quest is played, the final boss last, and then planning stops the advance
        screen = Send("advanceKey");
        // (?m) makes ^ and $ match at each line, so any remaining plain Word/Word row fails the
        // test.
        Assert.DoesNotMatch(@"(?m)^\w+/\w+$", screen);
        Assert.Contains("<color=white>Summit/Q5_FinalBoss</color>", screen);
        Assert.Contains("<color=white>Action(PlanExpedition)</color>", screen);
        Assert.Contains("<color=red>LostLetter</color>", screen);
        Assert.Contains("<color=white>Companions Phase: 3</color>", screen);
    }

    [Theory]
    [InlineData("speedrunToggle", "Meadow/Side_Herbs\n")]
    [InlineData("skipUpgradesToggle", "Meadow/Upgrade_Forge\n")]
    [InlineData("stopAtMountainBossToggle", "Mountain/Q4_MountainBoss\n")]
    [InlineData("stopAtFinalBossToggle", "Summit/Q5_FinalBoss\n")]
    public void TogglesHoldTheirQuestsBack(string toggle, string heldBack)
    {
        // The toggle is set before the key is pressed; the held-back quest must still show as a
        // plain row while Q2_Clues shows in white.
        string screen = Send(toggle, "advanceKey");
        Assert.Contains(heldBack, screen);
        Assert.Contains("<color=white>Mountain/Q2_Clues</color>", screen);
        // The log is checked for exceptions because RunFrames logs errors from queued work instead
        // of letting them escape.
        Assert.DoesNotContain("Exception", log.ToString());
    }

    [Fact]
    public void SpeedrunShowsOnlyForcedTransientScripts()
    {
        string screen = Send("speedrunToggle", "autoAdvanceButton");
        Assert.Contains("<color=grey>AmbushWarning</color>", screen);
        Assert.Contains("CampCheer\n", screen);
    }

    [Fact]
    public void GrindGainsALevelBeforeEachAdvance()
    {
        Assert.Contains("Renown: 2", Send("grindToggle", "autoAdvanceButton"));
    }

    [Fact]
    public void AuditPlaysEveryQuestThenListsTheUnseen()
    {
        string screen = Send("auditButton");
        Assert.Contains("Quests done. Running random expeditions.", log.ToString());
        Assert.Contains("<color=white>Summit/Q5_FinalBoss</color>", screen);
        Assert.Contains("<color=red>UnusedRumor</color>", screen);
        Assert.DoesNotContain("<color=red>HearthWelcome</color>", screen);

        // The summit's run in the sweep raises a meadow convo, so the sweep goes round again
        BenchHost sweep = new BenchHost();
        sweep.Send("stopAtMountainBossToggle");
        sweep.Send("auditButton");
        Assert.Contains("<color=grey>MeadowScout</color>", sweep.Screen());
    }

    [Fact]
    public void CreateSaveWritesTheRunningState()
    {
        Send("startQuestButton", "0", "createSaveButton");
        // Takes the last save line in the log and cuts off its 19-character prefix to get the file
        // path.
        string path = log.ToString().Split('\n').Last(l => l.StartsWith("Home base saved to ")).Substring(19).Trim();
        JObject save = JObject.Parse(File.ReadAllText(path));
        Assert.Equal(2, (int)save["renownLevel"]);
        Assert.Equal(new[] { "Meadow", "Mountain" }, save["currentBiomes"].Select(b => (string)b));
        // Overrides are saved under the companion's name, so Sable's false visibility appears
        // under that key.
        Assert.False((bool)save["companionVisibilityOverride"]["Sable"]);
    }

    [Fact]
    public void SaveFullRecapWritesUtf16()
    {
        // "Save Full Recap" matches no field, so Send runs the context-menu method with that name.
        Send("kitchenButton", "Save Full Recap");
        byte[] recap = File.ReadAllBytes(Application.dataPath + "/../FullRecap.html");
        // 0xFF 0xFE is the UTF-16 little-endian byte order mark.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, recap.Take(2));
        Assert.Contains("<small>Brann: Stew is fine.</small><br>", Encoding.Unicode.GetString(recap));
    }
}
