using UnityEngine;

namespace BeastBreaker.Dialogue
{
    public enum DialogueScriptTrigger
    {
        EnterHearth,
        EnterKitchen,
        EnterForge,
        EnterCellar,
        EnterMap,
        GrindEnter,
        GrindExit,
        SelectExpedition,
        PickCompanion,
        ExpeditionStart,
        GroupPlanningStart,
        GroupPlanningPhase,
        GroupPlanningEnd,
        ExplorationStart,
        ExplorationClue,
        ExplorationResult,
        ExplorationBegin,
        CombatEncounterStart,
        AmbushEncounterStart,
        ExplorationEnd,
        QuestEnd,
        ExpeditionEnd,
        ExpeditionComplete,
        ExpeditionReturn,
        QuestComplete,
    }

    public enum DialogueScriptType
    {
        Story,
        Transient,
    }

    public enum DialogueEventType
    {
        Conversation,
        // An event that asks the player to act, such as planning an expedition
        Action,
    }

    public enum DialogueConditionType
    {
        // value: the lowest renown level
        RenownLevel,
        // value: the companion id whose access point is enabled
        AccessPoint,
        // value: the selected expedition's biome
        ExpeditionBiome,
    }

    public class DialogueCondition
    {
        public DialogueConditionType type;
        public string value;
    }

    public class DialogueScriptMetadata : ScriptableObject
    {
        public string id;
        public DialogueScriptTrigger trigger;
        public DialogueScriptType type;
        public DialogueCondition[] conditions = new DialogueCondition[0];
        // The address of the script's DialogueDataObj
        public string dialogueData;
    }

    public class DialogueEvent
    {
        public string id;
        public DialogueEventType type;
        // $force: shown even when transient scripts are skipped
        public bool force;
    }

    public class DialogueStory : ScriptableObject
    {
        public string id;
        // Each phase lists the events it raises
        public DialogueEvent[][] phases;
    }

    public class DialogueLineData
    {
        public string actor;
        public string text;
    }

    public class DialogueData
    {
        public DialogueLineData[] lines;
    }

    public class DialogueDataObj : ScriptableObject
    {
        public DialogueData data;
    }
}
