/*
 * Tracks dialogue scripts and story progress. ReevaluateStoryPhases puts a phase's events into
 * activeEvents, and CompleteEvent moves an event to frozenEvents. The next reevaluation steps past
 * a phase once every event in it is frozen. Trigger turns active events into the scripts they
 * name, filters them by trigger and by conditions read from GlobalGameData, and hands them to the
 * onScriptEventsTriggered handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BeastBreaker.Data;

namespace BeastBreaker.Dialogue
{
    public class DialogueManager
    {
        /// <summary>
        /// Trigger awaits this handler; with several subscribers, invoking a Func event returns
        /// only the last subscriber's task.
        /// </summary>
        public event Func<DialogueScriptMetadata[], Task> onScriptEventsTriggered;

        public List<DialogueScriptMetadata> scripts = new List<DialogueScriptMetadata>();
        public List<DialogueStory> stories = new List<DialogueStory>();
        /// <summary>
        /// Maps a story id to its current phase index; an index equal to the phase count means the
        /// story is finished.
        /// </summary>
        public Dictionary<string, int> storyProgress = new Dictionary<string, int>();
        public List<DialogueEvent> activeEvents = new List<DialogueEvent>();
        public List<DialogueEvent> frozenEvents = new List<DialogueEvent>();

        private readonly HashSet<string> enabledAccessPoints = new HashSet<string>();

        public IEnumerable<DialogueScriptMetadata> GetAllMetadata()
        {
            return scripts;
        }

        public DialogueScriptMetadata GetMetadata(string id)
        {
            return scripts.FirstOrDefault(script => script.id == id);
        }

        public DialogueStory GetStory(string id)
        {
            // First throws when no story has the id, unlike GetMetadata, which gives null.
            return stories.First(story => story.id == id);
        }

        // Raises the scripts of the active events with that trigger whose conditions hold
        public async Task Trigger(DialogueScriptTrigger trigger)
        {
            // Event ids are looked up as script ids. An event with no matching script is dropped,
            // and an event listed twice yields its script twice.
            DialogueScriptMetadata[] triggered = activeEvents
                .Select(e => GetMetadata(e.id))
                .Where(script => script != null && script.trigger == trigger && AreConditionsFulfilled(script.conditions))
                .ToArray();
            if (triggered.Length > 0 && onScriptEventsTriggered != null)
            {
                await onScriptEventsTriggered(triggered);
            }
        }

        public bool AreConditionsFulfilled(DialogueCondition[] conditions)
        {
            GlobalGameData gd = GlobalGameData.I;
            // All conditions must hold and an empty array passes; the first failing condition ends
            // the check.
            foreach (DialogueCondition condition in conditions)
            {
                bool fulfilled;
                switch (condition.type)
                {
                    case DialogueConditionType.RenownLevel:
                        // int.Parse throws on a value that is not a whole number; for example,
                        // value "2" passes at renown level 2 or above.
                        fulfilled = gd.avatarData.renownLevel >= int.Parse(condition.value);
                        break;
                    case DialogueConditionType.AccessPoint:
                        fulfilled = enabledAccessPoints.Contains(condition.value);
                        break;
                    default:
                        // Any other type, including ExpeditionBiome, compares the selected
                        // expedition's biome name. With no expedition or no biome the name is
                        // null, so a non-null value fails.
                        fulfilled = gd.selectedExpedition?.biome?.name == condition.value;
                        break;
                }
                if (!fulfilled)
                {
                    return false;
                }
            }
            return true;
        }

        public void CompleteEvent(string id)
        {
            // Only the first active event with this id moves; an unknown id does nothing.
            DialogueEvent completed = activeEvents.FirstOrDefault(e => e.id == id);
            if (completed != null)
            {
                activeEvents.Remove(completed);
                frozenEvents.Add(completed);
            }
        }

        // The event's $force flag
        public bool IsEventRequired(string id)
        {
            return activeEvents.Any(e => e.id == id && e.force);
        }

        // Moves each story past the phases whose events are all complete, then raises the events of
        // the phase it stands in.
        public void ReevaluateStoryPhases()
        {
            // The keys are copied first, so the loop does not enumerate the dictionary it writes
            // to.
            foreach (string storyId in storyProgress.Keys.ToList())
            {
                DialogueStory story = GetStory(storyId);
                int phase = storyProgress[storyId];
                // Example: for phases [[A],[B,C]] with A frozen and progress 0, progress moves to
                // 1, and B and C are added unless already active or frozen.
                while (phase < story.phases.Length &&
                    story.phases[phase].All(e => frozenEvents.Any(frozen => frozen.id == e.id)))
                {
                    phase++;
                }
                storyProgress[storyId] = phase;
                if (phase >= story.phases.Length)
                {
                    continue;
                }

                // Raise what is neither active nor complete
                foreach (DialogueEvent phaseEvent in story.phases[phase])
                {
                    if (!activeEvents.Concat(frozenEvents).Any(e => e.id == phaseEvent.id))
                    {
                        activeEvents.Add(phaseEvent);
                    }
                }
            }
        }

        public void EnableAccessPoint(string id)
        {
            enabledAccessPoints.Add(id);
        }

        public void DisableAllAccessPoints()
        {
            enabledAccessPoints.Clear();
        }
    }
}
