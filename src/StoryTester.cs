/*
 * Runs a new game's dialogue and quest systems without play to test story content. It loads a
 * save, then fires dialogue triggers in the order the game flow would: home rooms, map, then each
 * expedition phase. Each step is rendered as text rows in prefab pools. Auto-advance picks a quest
 * expedition, grinds clues and renown for it and runs it; the audit repeats this until nothing
 * advances, then runs bare expeditions in every biome until no new conversation appears.
 * OnScriptsTriggered records every shown script into recentConvos, fullRecap and conversationDict,
 * and pendingLevel links GrindForLevel to the level-up at the end of ResolveSelectedExpedition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BeastBreaker.AssetManagement;
using BeastBreaker.Data;
using BeastBreaker.Dialogue;
using BeastBreaker.Save;
using TMPro;
using UnityAsync;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using Galnefen;

/// <summary>
/// Test driver attached to a scene object; the serialized pools, toggles and buttons must be
/// assigned in the inspector before Start runs.
/// </summary>
public class StoryTester : MonoBehaviour
{
    /// <summary>
    /// Supplies the save that SaveSystem.LoadNewGame starts the session from.
    /// </summary>
    public BBSaveAsset newGameSaveAsset;
    public QuestData firstQuest;
    public PrefabPool storyPool;
    public PrefabPool scriptPool;
    public PrefabPool questPool;
    public PrefabPool characterPool;
    public PrefabPool convoPool;
    public TMP_Text renownText;
    public LinearTable levelUpTable;
    public int maxRecentConvos = 20;
    public ToggleButton hearthButton;
    public ToggleButton kitchenButton;
    public ToggleButton forgeButton;
    public ToggleButton cellarButton;
    public ToggleButton mapButton;
    public ToggleButton startQuestButton;
    public ToggleButton autoAdvanceButton;
    public ToggleButton auditButton;
    public ToggleButton createSaveButton;
    public ToggleButton gainRenownButton;
    /// <summary>
    /// Pressing this key flips doAutoAdvance, and Update then keeps starting AutoAdvance runs until
    /// it is pressed again or a run reports no progress.
    /// </summary>
    public InputAction advanceKey;
    public ToggleButton skipUpgradesToggle;
    public ToggleButton stopAtMountainBossToggle;
    public ToggleButton stopAtFinalBossToggle;
    public ToggleButton speedrunToggle;
    public ToggleButton grindToggle;

    /// <summary>
    /// Text of the scripts shown during the current step, as a header followed by dialogue lines.
    /// Each room task clears it first, and RunAutoAdvance treats a non-empty list as a sign that a
    /// conversation fired.
    /// </summary>
    private List<string> recentConvos = new List<string>();
    /// <summary>
    /// Filled by the quest manager's completion event; the value is whether rewards were granted,
    /// which GetQuests shows as white (true) or yellow (false).
    /// </summary>
    private Dictionary<QuestData, bool> completedQuests = new Dictionary<QuestData, bool>();
    /// <summary>
    /// Keyed by script id. Every known script starts at false and becomes true once
    /// OnScriptsTriggered shows it, and the audit lists the ones still false in red.
    /// </summary>
    private Dictionary<string, bool> conversationDict = new Dictionary<string, bool>();
    /// <summary>
    /// HTML fragments for the whole session; this class only appends to it. The audit compares its
    /// length before and after a run to detect new conversations, and PrintFullRecap writes it out.
    /// </summary>
    private List<string> fullRecap = new List<string>();
    private bool doAutoAdvance;
    /// <summary>
    /// Set by GrindForLevel and consumed by ResolveSelectedExpedition, so each grind run grants
    /// exactly one renown level when it finishes.
    /// </summary>
    private bool pendingLevel;
    
    void Awake()
    {
        // Subscribed once here, so OnEnable and OnDisable only need to switch the action on and
        // off.
        advanceKey.started += OnKeyPressed;
    }

    void OnEnable()
    {
        advanceKey.Enable();
    }

    void OnDisable()
    {
        advanceKey.Disable();
    }
    
    /// <summary>
    /// async void, so failures in the awaited setup are not observed by any caller. The order
    /// matters: NewGame resets global data, LoadNewGame fills it, and SetupNewQuests runs last so
    /// that the first ShowState already lists the starting expeditions.
    /// </summary>
    async void Start()
    {
        // Set up buttons
        hearthButton.onConfirm += EnterHearth;
        kitchenButton.onConfirm += EnterKitchen;
        forgeButton.onConfirm += EnterForge;
        cellarButton.onConfirm += EnterCellar;
        mapButton.onConfirm += ViewMap;
        startQuestButton.onConfirm += StartQuest;
        autoAdvanceButton.onConfirm += AutoAdvance;
        gainRenownButton.onConfirm += GainRenown;
        auditButton.onConfirm += AutoAudit;
        createSaveButton.onConfirm += CreateSave;
        
        // Spawn into game
        GlobalGameData.I.NewGame();
        
        await SaveSystem.I.LoadNewGame(newGameSaveAsset.save);
        // Hooks are attached after loading, so scripts fired during the load itself are not
        // recorded in the recap or marked as seen.
        GlobalGameData.I.dialogueManager.onScriptEventsTriggered += OnScriptsTriggered;
        GlobalGameData.I.questManager.onQuestCompleted += OnQuestCompleted;

        // Track conversations we want to complete
        foreach (DialogueScriptMetadata script in GlobalGameData.I.dialogueManager.GetAllMetadata())
        {
            // Ids act as keys, so metadata entries that share an id collapse into one tracked
            // conversation.
            conversationDict[script.id] = false;
        }
        Debug.Log(string.Format("Watching {0} conversations.", conversationDict.Count));
        // Lets long auto-advance or audit runs keep going while the editor or player window is
        // unfocused.
        Application.runInBackground = true;

        // Ready
        await GlobalGameData.I.questManager.SetupNewQuests();
        ShowState();
    }
    
    void Update()
    {
        // The button's interactable flag doubles as a busy flag: AutoAdvance clears it for the
        // duration of a run, so at most one key-driven run is in flight.
        if (doAutoAdvance && autoAdvanceButton.interactable)
        {
            AutoAdvance();
        }
    }
    
    /// <summary>
    /// Rebuilds every panel from scratch: all pools are emptied first, so repeated calls never
    /// stack old rows on top of new ones.
    /// </summary>
    void ShowState()
    {
        storyPool.DespawnAll();
        scriptPool.DespawnAll();
        questPool.DespawnAll();
        characterPool.DespawnAll();
        convoPool.DespawnAll();

        foreach (string eventText in GetEvents())
        {
            var text = scriptPool.Spawn<TMP_Text>();
            text.text = eventText;
        }

        foreach (string storyText in GetStories())
        {
            var text = storyPool.Spawn<TMP_Text>();
            text.text = storyText;
        }

        foreach (string charactersText in GetCharacters())
        {
            var text = characterPool.Spawn<TMP_Text>();
            text.text = charactersText;
        }

        foreach (string questText in GetQuests())
        {
            var text = questPool.Spawn<TMP_Text>();
            text.text = questText;
        }
        
        foreach (string convoText in recentConvos)
        {
            var text = convoPool.Spawn<TMP_Text>();
            text.text = convoText;
        }

        renownText.text = string.Format("Renown: {0}", GlobalGameData.I.avatarData.renownLevel);
    }

    /// <summary>
    /// Colours the rows by state: grey for frozen events, red for a conversation with no metadata,
    /// white with the type for any other event without metadata, plain when conditions are met and
    /// yellow when they are not.
    /// </summary>
    List<string> GetEvents()
    {
        List<string> events = new List<string>();
        DialogueManager dialogueManager = GlobalGameData.I.dialogueManager;

        // Show archived events
        foreach (var archivedEvent in dialogueManager.frozenEvents)
        {
            events.Add(string.Format("<color=grey>{0}</color>", archivedEvent.id));
        }

        // Show active events
        foreach (var activeEvent in dialogueManager.activeEvents)
        {
            DialogueScriptMetadata metadata = dialogueManager.GetMetadata(activeEvent.id);

            // A null metadata counts as fulfilled here, but the null case is handled first below,
            // so this value only decides between the plain and the yellow row.
            bool conditionsFulfilled = 
                metadata == null || dialogueManager.AreConditionsFulfilled(metadata.conditions);
            
            if (metadata == null)
            {
                if (activeEvent.type == DialogueEventType.Conversation)
                {
                    events.Add(string.Format("<color=red>{0}</color>", activeEvent.id));
                }
                else
                {
                    events.Add(
                        string.Format("<color=white>{0}({1})</color>", activeEvent.type, activeEvent.id)
                        );
                }
            }
            else if (conditionsFulfilled)
            {
                // A null id becomes an empty row rather than being passed to Add as null.
                events.Add(activeEvent.id ?? "");
            }
            else
            {
                events.Add(string.Format("<color=yellow>{0}</color>", activeEvent.id));
            }
        }

        return events;
    }

    List<string> GetCharacters()
    {
        List<string> characters = new List<string>();
        GlobalGameData gd = GlobalGameData.I;
        
        // Show unlocked companions
        IEnumerable<CompanionData> unlocked = gd.avatarData.unlockedCompanions
            .Union(gd.avatarData.companionVisibilityOverride.Keys)
            .Union(gd.avatarData.companionUsabilityOverride.Keys);
        foreach (var companion in unlocked)
        {
            bool isVisible = gd.avatarData.GetCompanionVisibility(companion);
            bool isUsable = gd.avatarData.GetCompanionUsability(companion);
            bool isUpgraded = gd.avatarData.upgradedCompanions.Contains(companion);
            string text = string.Format("{0} - V:{1} U:{2} Up:{3}", 
                companion.id, 
                isVisible, 
                isUsable, 
                isUpgraded
            );
            // Hidden companions are grey, visible ones are plain, and upgraded visible ones are
            // white.
            if (!isVisible)
            {
                characters.Add(string.Format("<color=grey>{0}</color>", text));
            }
            else if (!isUpgraded)
            {
                characters.Add(text);
            }
            else
            {
                characters.Add(string.Format("<color=white>{0}</color>", text));
            }
        }

        characters.Add(" ");

        // Show music
        characters.Add(string.Format("Hearth Music Level: {0}", gd.avatarData.roomMusicLevels[HomeBaseRoom.Hearth]));
        characters.Add(string.Format("Kitchen Music Level: {0}", gd.avatarData.roomMusicLevels[HomeBaseRoom.Kitchen]));
        characters.Add(string.Format("Forge Music Level: {0}", gd.avatarData.roomMusicLevels[HomeBaseRoom.Forge]));
        characters.Add(string.Format("Cellar Music Level: {0}", gd.avatarData.roomMusicLevels[HomeBaseRoom.Cellar]));
        
        return characters;
    }
    
    /// <summary>
    /// Lists every story with its progress, shown one-based, in the order the dialogue manager's
    /// storyProgress yields them.
    /// </summary>
    List<string> GetStories()
    {
        List<string> stories = new List<string>();
        
        // Show all story progress
        foreach (var storyProgress in GlobalGameData.I.dialogueManager.storyProgress)
        {
            DialogueStory story = GlobalGameData.I.dialogueManager.GetStory(storyProgress.Key);
            int phase = storyProgress.Value;
            // The stored phase is a zero-based index. For a story with 3 phases, a value of 2
            // shows plain as "Phase: 3", while a value of 3 is past the last phase and shows white
            // as "Phase: 4".
            if (phase >= story.phases.Length)
            {
                stories.Add(string.Format("<color=white>{0} Phase: {1}</color>", story.id, phase + 1));
            }
            else
            {
                stories.Add(string.Format("{0} Phase: {1}", story.id, phase + 1));
            }
        }

        return stories;
    }
    
    /// <summary>
    /// Completed quests come first, followed by every offered expedition, including those without a
    /// biome or quest, which get placeholder names.
    /// </summary>
    List<string> GetQuests()
    {
        List<string> quests = new List<string>();
        
        // Show completed quests
        foreach (var quest in completedQuests)
        {
            QuestData questData = quest.Key;
            bool gotRewards = quest.Value;
            if (gotRewards)
            {
                quests.Add(string.Format("<color=white>{0}/{1}</color>", 
                    questData.biome.name,
                    questData.name
                ));
            }
            else
            {
                quests.Add(string.Format("<color=yellow>{0}/{1}</color>", 
                    questData.biome.name,
                    questData.name
                ));
            }
        }

        // Show expeditions
        foreach (var expedition in GlobalGameData.I.avatarData.availableExpeditions)
        {
            quests.Add(string.Format("{0}/{1}", 
                expedition.biome?.name ?? "No biome!",
                expedition.quest?.name ?? "No quest!"
            ));
        }
        
        return quests;
    }
    
    void OnKeyPressed(InputAction.CallbackContext context)
    {
        doAutoAdvance = !doAutoAdvance;
    }

    /// <summary>
    /// async void entry point for the button and Update. A false result means nothing could be
    /// advanced, so the key-driven loop stops instead of retrying every frame.
    /// </summary>
    async void AutoAdvance()
    {
        autoAdvanceButton.interactable = false;
        
        bool advanceResult = await RunAutoAdvance();
        autoAdvanceButton.interactable = true;
        if (!advanceResult)
        {
            doAutoAdvance = false;
        }
    }

    /// <summary>
    /// With no expedition given, it plays a full home-base cycle and then chooses a quest
    /// expedition itself. Clue and grind runs pass a bare expedition and skip straight to running
    /// it. It returns true when something happened (a conversation, planning started, or an
    /// expedition ran) and false when stuck.
    /// </summary>
    private async Task<bool> RunAutoAdvance(ExpeditionData expedition = null, ExpeditionData clueExpedition = null)
    {
        // Do the hearth events
        if (expedition == null && !speedrunToggle.isOn)
        {
            await EnterHearthTask();
            if (recentConvos.Count > 0)
            {
                recentConvos.Clear();
                // After a room that produced conversations, the list is emptied and one frame is
                // awaited before the next room is visited.
                await UnityAsync.Await.NextUpdate();
            }
            
            await EnterKitchenTask();
            if (recentConvos.Count > 0)
            {
                recentConvos.Clear();
                await UnityAsync.Await.NextUpdate();
            }
            
            await EnterForgeTask();
            if (recentConvos.Count > 0)
            {
                recentConvos.Clear();
                await UnityAsync.Await.NextUpdate();
            }

            await EnterCellarTask();
            if (recentConvos.Count > 0)
            {
                recentConvos.Clear();
                await UnityAsync.Await.NextUpdate();
            }

            await ViewMapTask();
            if (recentConvos.Count > 0)
            {
                recentConvos.Clear();
                await UnityAsync.Await.NextUpdate();
            }
        }
        
        // If you got some cool event, keep going
        if (recentConvos.Count > 0)
        {
            return true;
        }

        // If we don't have an expedition, find one
        if (expedition == null)
        {
            // A pending PlanExpedition event means the game is mid-planning; starting another
            // expedition now would skip it, so the run reports no progress.
            if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
            {
                return false;
            }
            
            // GrindForLevel reads currentBiomes[0], so grinding needs at least one current biome,
            // and it stops at renown level 25.
            if (grindToggle.isOn && 
                GlobalGameData.I.avatarData.currentBiomes.Count > 0 && 
                GlobalGameData.I.avatarData.renownLevel < 25)
            {
                await GrindForLevel();
                if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
                {
                    return true;
                }
                
                // Loop it if we still have working levels
                while (AvailableExpeditions() == 0 && GlobalGameData.I.avatarData.renownLevel < 25)
                {
                    await GrindForLevel();

                    if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
                    {
                        return true;
                    }
                }
            }
            
            // Stop only when nothing is offered; IgnoreExpedition applies the toggles and the final
            // boss rule below.
            if (GlobalGameData.I.avatarData.availableExpeditions.Count == 0)
            {
                return false;
            }

            // Find an expedition we haven't done
            int i = GlobalGameData.I.avatarData.availableExpeditions.Count - 1;
            expedition = GlobalGameData.I.avatarData.availableExpeditions[i];
            while (IgnoreExpedition(expedition))
            {
                i = i - 1;
                if (i < 0)
                {
                    return false;
                }

                expedition = GlobalGameData.I.avatarData.availableExpeditions[i];
            }
        }
        
        // Complete the expedition
        await GrindRequirements(expedition);
        if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
        {
            return true;
        }

        await StartExpedition(expedition, clueExpedition);

        if (recentConvos.Count > 0)
        {
            recentConvos.Clear();
            await UnityAsync.Await.NextUpdate();
        }
        
        return true;
    }

    /// <summary>
    /// Meets a quest's prerequisites before it is started. Each clue iteration runs a bare
    /// expedition in the clue biome and passes the quest expedition along, so
    /// ResolveSelectedExpedition adds one to its cluesFound. A quest needing 3 clues with 1 found
    /// takes two clue runs.
    /// </summary>
    async Task GrindRequirements(ExpeditionData expedition)
    {
        // Grind clues
        while (!expedition.HasFoundEnoughClues())
        {
            // A locked clue biome can never yield clues, so the state is autosaved for inspection
            // and the method returns without grinding renown.
            if (!GlobalGameData.I.avatarData.IsBiomeUnlocked(expedition.clueBiome.name))
            {
                await SaveSystem.I.AutosaveHomeBase(false);
                Debug.LogError(
                    string.Format("Need to search for clues, but biome '{0}'' is locked!", 
                        expedition.clueBiome.name
                    )
                );
                return;
            }
            
            var clueExpedition = new ExpeditionData
            {
                biome = expedition.clueBiome,
            };
            await RunAutoAdvance(clueExpedition, expedition);
        }
        
        // Grind for Renown - accelerated mode works also on Active Mode
        while (!expedition.HasEnoughRenown(GlobalGameData.I.avatarData))
        {
            Debug.Log(string.Format(
                "{0} requires level {1} renown, but we are only level {2}. Grinding.",
                expedition.quest.name,
                expedition.quest.renownRequired,
                GlobalGameData.I.avatarData.renownLevel
            ));
            
            await GrindForLevel();
        }
    }

    /// <summary>
    /// Flags the level-up before running a bare expedition in the first current biome;
    /// ResolveSelectedExpedition performs and clears it at the end.
    /// </summary>
    async Task GrindForLevel()
    {
        pendingLevel = true;
        var grindExpedition = new ExpeditionData
        {
            biome = GlobalGameData.I.avatarData.currentBiomes[0],
        };
        await RunAutoAdvance(grindExpedition);
    }

    /// <summary>
    /// Disables every control except save creation, then works in two phases. First, quest
    /// auto-advance runs until it reports no progress. Then a bare expedition is run in each loaded
    /// biome, and all biomes are repeated while any run showed a new conversation. Finally, the
    /// conversations never shown are listed in red.
    /// </summary>
    async void AutoAudit()
    {
        // Disable controls
        hearthButton.interactable = false;
        kitchenButton.interactable = false;
        forgeButton.interactable = false;
        cellarButton.interactable = false;
        mapButton.interactable = false;
        startQuestButton.interactable = false;
        autoAdvanceButton.interactable = false;
        auditButton.interactable = false;
        gainRenownButton.interactable = false;
        
        // Run quests until completion
        bool doIt = true;
        Debug.Log("<color=yellow>Running quest audit.</color>");
        while (doIt)
        {
            doIt = await RunAutoAdvance();
        }
        Debug.Log("<color=yellow>Quests done. Running random expeditions.</color>");

        // Go ham on random content
        IList<BiomeData> allBiomes = await Addressables.LoadAssetsAsync<BiomeData>("BiomeData", null).Task;
        bool didShowConvo;
        do
        {
            // Don't stop partway through planning
            if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
            {
                break;
            }

            didShowConvo = false;
            foreach (var biome in allBiomes)
            {
                var expedition = new ExpeditionData
                {
                    biome = biome,
                };
                // RunAutoAdvance clears the recent convos, but each shown convo stays in the recap
                int recapCount = fullRecap.Count;
                await RunAutoAdvance(expedition);
                
                // If we saw a convo, we need to check all quests again
                if (fullRecap.Count > recapCount)
                {
                    didShowConvo = true;
                }
            }
        } while (didShowConvo);
        
        // Show the unseen convos
        recentConvos.Clear();
        foreach (var convo in conversationDict)
        {
            if (!convo.Value)
            {
                recentConvos.Add(string.Format("<color=red>{0}</color>", convo.Key));
            }
        }

        // Reset display
        ShowState();

        // Reable controls
        hearthButton.interactable = true;
        kitchenButton.interactable = true;
        forgeButton.interactable = true;
        cellarButton.interactable = true;
        mapButton.interactable = true;
        startQuestButton.interactable = true;
        autoAdvanceButton.interactable = true;
        auditButton.interactable = true;
        gainRenownButton.interactable = true;
    }

    /// <summary>
    /// Saves the current home base state through the save system; the false argument is passed
    /// through unchanged.
    /// </summary>
    public async void CreateSave()
    {
        await SaveSystem.I.AutosaveHomeBase(false);
    }
    
    public async void EnterHearth()
    {
        await EnterHearthTask();
    }
    
    /// <summary>
    /// Awaitable form used by RunAutoAdvance; the async void EnterHearth wraps it for the button.
    /// </summary>
    public async Task EnterHearthTask()
    {
        recentConvos.Clear();

        // Enter hearth
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterHearth);
        ShowState();
    }

    public async void EnterKitchen()
    {
        await EnterKitchenTask();
    }

    /// <summary>
    /// Kitchen step: resets the recent list, fires the kitchen entry trigger, then redraws.
    /// </summary>
    public async Task EnterKitchenTask()
    {
        recentConvos.Clear();

        // Enter kitchen
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterKitchen);
        ShowState();
    }

    public async void EnterForge()
    {
        await EnterForgeTask();
    }
    
    /// <summary>
    /// Besides entering the forge, it fires the grind enter and exit triggers so scripts bound to a
    /// forge grind session also get a chance to run.
    /// </summary>
    public async Task EnterForgeTask()
    {
        recentConvos.Clear();

        // Enter forge
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterForge);
        
        // Grind!
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.GrindEnter);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.GrindExit);

        ShowState();
    }
    
    public async void EnterCellar()
    {
        await EnterCellarTask();
    }

    /// <summary>
    /// Cellar step: resets the recent list, fires the cellar entry trigger, then redraws.
    /// </summary>
    public async Task EnterCellarTask()
    {
        recentConvos.Clear();

        // Enter cellar
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterCellar);
        ShowState();
    }

    public async void ViewMap()
    {
        await ViewMapTask();
    }

    /// <summary>
    /// Shares the planning guard with the other map entry points; when it returns early, neither
    /// recentConvos nor the display is touched.
    /// </summary>
    public async Task ViewMapTask()
    {
        // Can't re-enter map after planning expedition
        if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
        {
            return;
        }

        // Enter the map
        recentConvos.Clear();
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterMap);
        ShowState();
    }

    /// <summary>
    /// Manual button for one grind run: levels renown by one through a bare expedition, then
    /// redraws.
    /// </summary>
    public async void GainRenown()
    {
        // Can't gain renown when planning
        if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
        {
            return;
        }

        recentConvos.Clear();
        await GrindForLevel();
        ShowState();
    }
    
    /// <summary>
    /// Manual counterpart to auto-advance. It collects the expeditions that carry a quest, lets the
    /// user pick one when there are several, grinds its clues and renown, then starts it. The two
    /// lists are built in step so the prompt index maps directly to an expedition.
    /// </summary>
    public async void StartQuest()
    {
        // Check for available quests
        if (!GlobalGameData.I.avatarData.availableExpeditions.Any(e => e.quest != null))
        {
            return;
        }

        // Can't start quest when planning
        if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
        {
            return;
        }

        // Pick what quest to do
        List<string> quests = new List<string>();
        List<ExpeditionData> questExpeditions = new List<ExpeditionData>();
        foreach (var expedition in GlobalGameData.I.avatarData.availableExpeditions)
        {
            if (expedition.quest != null)
            {
                quests.Add(expedition.quest.name);
                questExpeditions.Add(expedition);
            }
        }
        // With a single quest, no prompt is shown and its expedition is used.
        int index = 0;
        if (quests.Count > 1)
        {
            var alert = await BBToolbox.I.GetAlertMenu();
            index = await alert.PromptOptions("Which Quest?", "Select a Quest", quests.ToArray());
        }
        
        // Start the Quest
        recentConvos.Clear();
        await GrindRequirements(questExpeditions[index]);
        if (GlobalGameData.I.dialogueManager.activeEvents.Any(e => e.id == "PlanExpedition"))
        {
            return;
        }
        
        await StartExpedition(questExpeditions[index]);
    }
    
    /// <summary>
    /// Replays the trigger order of starting an expedition: cellar, map, selection, companion pick.
    /// selectedExpedition must be set before SelectExpedition fires, and it is reset to null after
    /// wrap-up. clueExpedition, when given, receives one clue during the run.
    /// </summary>
    public async Task StartExpedition(ExpeditionData expedition, ExpeditionData clueExpedition = null)
    {
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterCellar);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterMap);

        // Pick expedition
        GlobalGameData.I.selectedExpedition = expedition;
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.SelectExpedition);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.PickCompanion);
        
        // Do the quest
        await ResolveSelectedExpedition(clueExpedition);
        
        // Wrap up
        await GlobalGameData.I.questManager.SetupNewQuests();
        // Story phases are re-evaluated after new quests are set up, so the QuestComplete triggers
        // below see the updated phases.
        GlobalGameData.I.dialogueManager.ReevaluateStoryPhases();
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.QuestComplete);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.QuestComplete);
        GlobalGameData.I.selectedExpedition = null;

        // Return to hearth
        await RefreshAccessPoints();
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.EnterHearth);
        ShowState();
    }

    /// <summary>
    /// Plays one expedition as a fixed trigger sequence: 5 combat and 4 ambush encounters. The
    /// quest is completed before the expedition-end triggers fire. A chained quest is resolved by
    /// recursion with a null clue target, so clues are only credited to the first leg; pendingLevel
    /// is already cleared by then, so the chain grants no extra level.
    /// </summary>
    private async Task ResolveSelectedExpedition(ExpeditionData clueExpedition)
    {
        // Prep
        await RefreshAccessPoints();
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExpeditionStart);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.GroupPlanningStart);

        // Companions
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.GroupPlanningPhase);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.GroupPlanningEnd);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExplorationStart);

        // Clues
        if (clueExpedition != null)
        {
            // The clue is counted before ExplorationClue fires, so scripts reacting to it already
            // see the new total.
            clueExpedition.cluesFound++;
            await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExplorationClue);
        }
        
        // Exploration
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExplorationResult);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExplorationBegin);
        for (var i = 0; i < 5; i++)
        {
            await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.CombatEncounterStart);
        }
        for (var i = 0; i < 4; i++)
        {
            await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.AmbushEncounterStart);
        }
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExplorationEnd);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.QuestEnd);
        
        // Complete quest
        var activeQuest = GlobalGameData.I.selectedExpedition.quest;
        if (activeQuest != null)
        {
            GlobalGameData.I.questManager.CompleteQuest(activeQuest, true);
        }
        
        // Finish expedition
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExpeditionEnd);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExpeditionComplete);
        await GlobalGameData.I.dialogueManager.Trigger(DialogueScriptTrigger.ExpeditionReturn);
        
        // Level up?
        if (pendingLevel)
        {
            // Renown experience is set to the amount the level-up table gives for the new level,
            // keeping level and experience consistent after the bump.
            GlobalGameData.I.avatarData.renownLevel++;
            GlobalGameData.I.avatarData.renownExp = 
                LevelUpValues.CalculateXPForLevel(GlobalGameData.I.avatarData.renownLevel, levelUpTable);
            pendingLevel = false;
        }
        
        // Continue quest if necessary
        if (activeQuest != null && activeQuest.chainedQuest != null)
        {
            GlobalGameData.I.selectedExpedition = 
                GlobalGameData.I.questManager.AddQuestExpedition(activeQuest.chainedQuest);
            await ResolveSelectedExpedition(null);
        }
    }

    /// <summary>
    /// Resets companion state for an expedition: clears selections and access points, then loads
    /// all CompanionData assets. Visibility enables the companion's access point and usability adds
    /// it to the selection, and the two checks are independent, so a hidden but usable companion is
    /// selected without an access point.
    /// </summary>
    async Task RefreshAccessPoints()
    {
        // Unlock companion AP's
        GlobalGameData.I.avatarData.selectedCompanions.Clear();
        GlobalGameData.I.dialogueManager.DisableAllAccessPoints();
        AsyncOperationHandle<IList<CompanionData>> op =
            Addressables.LoadAssetsAsync<CompanionData>("CompanionData", null);
        IList<CompanionData> companions = await op.Task;
        foreach (CompanionData companion in companions)
        {
            if (GlobalGameData.I.avatarData.GetCompanionVisibility(companion))
            {
                GlobalGameData.I.dialogueManager.EnableAccessPoint(companion.id);
            }
            if (GlobalGameData.I.avatarData.GetCompanionUsability(companion))
            {
                GlobalGameData.I.avatarData.selectedCompanions.Add(companion);
            }
        }
    }

    /// <summary>
    /// Handler for the dialogue manager's script event. In speedrun mode, transient scripts are
    /// skipped unless marked as required. Each shown script gets a bold header in both lists, every
    /// non-empty line in recentConvos and at most its first 3 lines in fullRecap. Skipped scripts
    /// are neither completed nor marked as seen, so the audit can still list them.
    /// </summary>
    async Task OnScriptsTriggered(DialogueScriptMetadata[] scripts)
    {
        // Display script triggers
        bool doSpeedrun = speedrunToggle.isOn;
        DialogueManager dialogueManager = GlobalGameData.I.dialogueManager;
        
        foreach (DialogueScriptMetadata script in scripts)
        {
            // If we are doing speedrun, check if $force was set
            if (!doSpeedrun || script.type != DialogueScriptType.Transient || dialogueManager.IsEventRequired(script.id))
            {
                recentConvos.Add(string.Format("<b><color=white>{0}/{1} ({2})</color></b>", 
                    script.trigger, script.id, script.type));
                fullRecap.Add(string.Format("<b>{0} ({1}/{2})</b><br>", 
                    script.id, script.trigger, script.type));

                int storedLines = 0;
                // Loads the script's dialogue asset through the asset manager; the last argument
                // is a description string for that load.
                DialogueDataObj dialogueObj = await BBAssetManager.I.Load<DialogueDataObj>(
                    script.dialogueData, 
                    BBAssetGroup.DialogueData,
                    "dialogue data scriptable object");
                foreach (DialogueLineData line in dialogueObj.data.lines)
                {
                    if (string.IsNullOrEmpty(line.text))
                    {
                        continue;
                    }
                    
                    recentConvos.Add(line.actor + ": " + line.text);
                    if (storedLines < 3)
                    {
                        fullRecap.Add("<small>" + line.actor + ": " + line.text + "</small><br>");
                        storedLines++;
                    }
                }
                fullRecap.Add("<br>");
                
                // Mark the script as complete so we don't see it again
                dialogueManager.CompleteEvent(script.id);
                conversationDict[script.id] = true;
            }
        }
    }

    void OnQuestCompleted(QuestData quest, bool gotRewards)
    {
        // A quest completed more than once keeps only the reward flag of its latest completion.
        completedQuests[quest] = gotRewards;
    }
    
    /// <summary>
    /// Run from the component's context menu in the editor to export fullRecap as an HTML page.
    /// </summary>
    [ContextMenu("Save Full Recap")]
    void PrintFullRecap()
    {
        // dataPath points to the Assets folder in the editor, so the file lands one level up, in
        // the project folder; the false argument overwrites any earlier file.
        string filePath = Application.dataPath + "/../FullRecap.html";
        using (StreamWriter writer = new StreamWriter(filePath, false, new UnicodeEncoding()))
        {
            foreach (string line in fullRecap)
            {
                writer.WriteLine(line);
            }
        }
        Debug.Log("Full recap saved to " + filePath);
    }

    /// <summary>
    /// Decides whether auto-advance may pick an expedition. The checks run in order: no quest,
    /// mountain boss when that toggle is on, final boss, upgrades when skipped, and names not
    /// starting with "Q" in speedrun. A final boss waits while any other eligible quest remains:
    /// with [Q1, FinalBoss], FinalBoss is skipped until Q1 is gone, and then it is taken unless its
    /// stop toggle is on.
    /// </summary>
    private bool IgnoreExpedition(ExpeditionData expedition)
    {
        // Nulls
        if (expedition.quest == null)
        {
            return true;
        }
        
        // Checkboxes
        if (stopAtMountainBossToggle.isOn && expedition.quest.name.Contains("MountainBoss"))
        {
            return true;
        }

        if (expedition.quest.name.Contains("FinalBoss"))
        {
            return stopAtFinalBossToggle.isOn || AvailableExpeditions() > 0;
        }
        
        // Non-boss quests
        if (skipUpgradesToggle.isOn && expedition.quest.name.Contains("Upgrade"))
        {
            return true;
        }
        
        if (speedrunToggle.isOn && !expedition.quest.name.StartsWith("Q"))
        {
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Counts quest expeditions auto-advance could still choose, excluding final bosses and
    /// applying the upgrade and speedrun filters. The mountain-boss toggle is not applied, so a
    /// mountain boss still counts, both here and in the grind loop's condition.
    /// </summary>
    private int AvailableExpeditions()
    {
        int count = 0;
        foreach (var expedition in GlobalGameData.I.avatarData.availableExpeditions)
        {
            if (expedition.quest == null)
            {
                continue;
            }
            
            if (expedition.quest.name.Contains("FinalBoss"))
            {
                continue;
            }
            
            // Non-boss quests
            if (skipUpgradesToggle.isOn && expedition.quest.name.Contains("Upgrade"))
            {
                continue;
            }
        
            if (speedrunToggle.isOn && !expedition.quest.name.StartsWith("Q"))
            {
                continue;
            }
            
            count++;
        }
        
        return count;
    }
}
