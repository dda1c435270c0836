/*
 * Checks the game rules against the shipped Addressables content. Each test starts from a new
 * game, loads named assets and changes the avatar, quest or dialogue state reached through
 * GlobalGameData.I. It then asserts what the rule methods report. The tests cover companion
 * override precedence, quest offering and rewards, expedition requirements, dialogue conditions,
 * story phase progress and level experience lookup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BeastBreaker.Data;
using BeastBreaker.Dialogue;
using UnityEngine.AddressableAssets;
using Xunit;

// The rules the bench's buttons rest on, on the shipped content.
public class RuleTests
{
    /// <summary>
    /// Loads every asset labelled with the type's name and returns the one whose name matches.
    /// Task.Result blocks until loading finishes, and First throws if no loaded asset has that
    /// name.
    /// </summary>
    private static T Asset<T>(string name) where T : UnityEngine.Object
    {
        return Addressables.LoadAssetsAsync<T>(typeof(T).Name, null).Task.Result
            .First(asset => asset.name == name);
    }

    public RuleTests()
    {
        // xUnit builds a new instance of the class for each test, so every test begins right after
        // a NewGame call.
        GlobalGameData.I.NewGame();
    }

    [Fact]
    public void CompanionOverridesWinOverUnlocking()
    {
        AvatarData avatar = GlobalGameData.I.avatarData;
        CompanionData brann = Asset<CompanionData>("Brann");
        CompanionData sable = Asset<CompanionData>("Sable");
        avatar.unlockedCompanions.Add(brann);
        // Brann is unlocked but hidden by the visibility override. Sable is not unlocked but is
        // usable through the usability override. The asserts show that overrides decide over the
        // unlocked list.
        avatar.companionVisibilityOverride[brann] = false;
        avatar.companionUsabilityOverride[sable] = true;

        Assert.False(avatar.GetCompanionVisibility(brann));
        Assert.True(avatar.GetCompanionUsability(brann));
        Assert.False(avatar.GetCompanionVisibility(sable));
        Assert.True(avatar.GetCompanionUsability(sable));
    }

    [Fact]
    public async Task QuestsAreOfferedOnceInOpenBiomesAndRewardsOpenBiomes()
    {
        AvatarData avatar = GlobalGameData.I.avatarData;
        QuestManager quests = GlobalGameData.I.questManager;
        var completed = new List<string>();
        // Records each completion as the quest name plus the rewards flag, so completing Q1_Meadow
        // without rewards adds "Q1_MeadowFalse".
        quests.onQuestCompleted += (quest, gotRewards) => completed.Add(quest.name + gotRewards);
        avatar.currentBiomes.Add(Asset<BiomeData>("Meadow"));
        await quests.SetupNewQuests();
        await quests.SetupNewQuests();
        // The second setup call adds no duplicates, so the list still holds only these four quests
        // for the open Meadow biome.
        Assert.Equal(new[] { "Q1_Meadow", "Q3_LockedClues", "Side_Herbs", "Upgrade_Forge" },
            avatar.availableExpeditions.Select(e => e.quest.name));

        // Without rewards the biome stays shut, and a done quest is not offered again
        quests.CompleteQuest(Asset<QuestData>("Q1_Meadow"), false);
        // After the rewardless completion, Q1_Meadow is no longer offered, which leaves three
        // expeditions.
        await quests.SetupNewQuests();
        Assert.Equal(3, avatar.availableExpeditions.Count);
        Assert.False(avatar.IsBiomeUnlocked("Mountain"));

        // Completing the same quest again, now with rewards, opens Mountain, and the next setup
        // appends its boss quest at the end.
        quests.CompleteQuest(Asset<QuestData>("Q1_Meadow"), true);
        await quests.SetupNewQuests();
        Assert.True(avatar.IsBiomeUnlocked("Mountain"));
        Assert.Equal("Q4_MountainBoss", avatar.availableExpeditions.Last().quest.name);
        Assert.Equal(new[] { "Q1_MeadowFalse", "Q1_MeadowTrue" }, completed);
    }

    [Fact]
    public void ExpeditionsNeedTheirQuestsRenownAndClues()
    {
        var expedition = new ExpeditionData { quest = Asset<QuestData>("Q2_Clues"), cluesFound = 1 };
        // One clue is too few for Q2_Clues, while two suffice.
        Assert.False(expedition.HasFoundEnoughClues());
        expedition.cluesFound = 2;
        Assert.True(expedition.HasFoundEnoughClues());
        GlobalGameData.I.avatarData.renownLevel = 3;
        // Renown level 3 does not meet what Q5_FinalBoss asks for.
        Assert.False(new ExpeditionData { quest = Asset<QuestData>("Q5_FinalBoss") }
            .HasEnoughRenown(GlobalGameData.I.avatarData));
        // An expedition with no quest passes the clue check.
        Assert.True(new ExpeditionData().HasFoundEnoughClues());
    }

    [Fact]
    public void ConditionsOfEachKind()
    {
        DialogueManager dialogue = GlobalGameData.I.dialogueManager;
        var renown = new[] { new DialogueCondition { type = DialogueConditionType.RenownLevel, value = "2" } };
        var accessPoint = new[] { new DialogueCondition { type = DialogueConditionType.AccessPoint, value = "Brann" } };
        var biome = new[] { new DialogueCondition { type = DialogueConditionType.ExpeditionBiome, value = "Meadow" } };
        // Before any state is set, each condition kind fails on its own.
        Assert.False(dialogue.AreConditionsFulfilled(renown));
        Assert.False(dialogue.AreConditionsFulfilled(accessPoint));
        Assert.False(dialogue.AreConditionsFulfilled(biome));

        GlobalGameData.I.avatarData.renownLevel = 2;
        dialogue.EnableAccessPoint("Brann");
        GlobalGameData.I.selectedExpedition = new ExpeditionData { biome = Asset<BiomeData>("Meadow") };
        // With renown 2, the Brann access point enabled and a Meadow expedition selected, all
        // three conditions pass together.
        Assert.True(dialogue.AreConditionsFulfilled(renown.Concat(accessPoint).Concat(biome).ToArray()));
        dialogue.DisableAllAccessPoints();
        Assert.False(dialogue.AreConditionsFulfilled(accessPoint));
    }

    [Fact]
    public void StoriesMoveOnOnlyWhenTheirPhaseIsComplete()
    {
        DialogueManager dialogue = GlobalGameData.I.dialogueManager;
        dialogue.stories.Add(Asset<DialogueStory>("Companions"));
        dialogue.storyProgress["Companions"] = 0;
        // Phase 0 of the Companions story activates three events, and of these AmbushWarning is
        // checked to be required.
        dialogue.ReevaluateStoryPhases();
        Assert.Equal(new[] { "BrannCamp", "CampCheer", "AmbushWarning" }, dialogue.activeEvents.Select(e => e.id));
        Assert.True(dialogue.IsEventRequired("AmbushWarning"));

        dialogue.CompleteEvent("BrannCamp");
        dialogue.CompleteEvent("CampCheer");
        // Completing the other two events does not advance the phase while AmbushWarning is still
        // open.
        dialogue.ReevaluateStoryPhases();
        Assert.Equal(0, dialogue.storyProgress["Companions"]);

        // Once the required event is done, the story moves to phase 1, whose single event is
        // AmbushTale.
        dialogue.CompleteEvent("AmbushWarning");
        dialogue.ReevaluateStoryPhases();
        Assert.Equal(1, dialogue.storyProgress["Companions"]);
        Assert.Equal("AmbushTale", dialogue.activeEvents.Single().id);

        dialogue.CompleteEvent("AmbushTale");
        dialogue.ReevaluateStoryPhases();
        // Finishing AmbushTale moves progress to 2 and leaves no events active.
        Assert.Equal(2, dialogue.storyProgress["Companions"]);
        Assert.Empty(dialogue.activeEvents);
    }

    [Fact]
    public void LevelExperienceIsReadLinearlyFromTheTable()
    {
        LinearTable table = Asset<LinearTable>("LevelUp");
        // These are the expected experience totals per level from the LevelUp table: level 1 needs
        // none, and level 30 reaches 9000.
        Assert.Equal(0, LevelUpValues.CalculateXPForLevel(1, table));
        Assert.Equal(300, LevelUpValues.CalculateXPForLevel(4, table));
        Assert.Equal(830, LevelUpValues.CalculateXPForLevel(6, table));
        Assert.Equal(9000, LevelUpValues.CalculateXPForLevel(30, table));
    }
}
