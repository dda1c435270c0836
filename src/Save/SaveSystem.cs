/*
 * Converts the home-base state between the live avatar and dialogue objects and BBSaveData, which
 * refers to assets by name. LoadNewGame loads every asset of each needed type through Addressables
 * and keeps those whose names appear in the save. AutosaveHomeBase does the reverse and writes the
 * result as indented JSON. LoadNewGame fills the objects already in GlobalGameData, so NewGame
 * must run before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BeastBreaker.Data;
using BeastBreaker.Dialogue;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BeastBreaker.Save
{
    // The home-base state, with every asset by its name
    public class BBSaveData
    {
        public int renownLevel;
        public int renownExp;
        public List<string> unlockedCompanions = new List<string>();
        public List<string> upgradedCompanions = new List<string>();
        public Dictionary<string, bool> companionVisibilityOverride = new Dictionary<string, bool>();
        public Dictionary<string, bool> companionUsabilityOverride = new Dictionary<string, bool>();
        public List<string> currentBiomes = new List<string>();
        public Dictionary<HomeBaseRoom, int> roomMusicLevels = new Dictionary<HomeBaseRoom, int>();
        public Dictionary<string, int> storyProgress = new Dictionary<string, int>();
    }

    public class BBSaveAsset : ScriptableObject
    {
        public BBSaveData save;
    }

    public class SaveSystem
    {
        public static readonly SaveSystem I = new SaveSystem();

        public async Task LoadNewGame(BBSaveData save)
        {
            AvatarData avatar = GlobalGameData.I.avatarData;
            DialogueManager dialogueManager = GlobalGameData.I.dialogueManager;
            // Load uses the class name as the key, for example "CompanionData".
            IList<CompanionData> companions = await Load<CompanionData>();
            IList<BiomeData> biomes = await Load<BiomeData>();

            // Avatar
            avatar.renownLevel = save.renownLevel;
            avatar.renownExp = save.renownExp;
            // Saved names with no matching asset are dropped without notice, and the list follows
            // the asset order, not the save order.
            avatar.unlockedCompanions = companions.Where(c => save.unlockedCompanions.Contains(c.name)).ToList();
            avatar.upgradedCompanions = companions.Where(c => save.upgradedCompanions.Contains(c.name)).ToList();
            // Only companions with an entry in the save get an override; the others fall back to
            // their unlocked default.
            avatar.companionVisibilityOverride = companions.Where(c => save.companionVisibilityOverride.ContainsKey(c.name))
                .ToDictionary(c => c, c => save.companionVisibilityOverride[c.name]);
            avatar.companionUsabilityOverride = companions.Where(c => save.companionUsabilityOverride.ContainsKey(c.name))
                .ToDictionary(c => c, c => save.companionUsabilityOverride[c.name]);
            avatar.currentBiomes = biomes.Where(b => save.currentBiomes.Contains(b.name)).ToList();
            // Rooms missing from the save keep their current level, 0 on a fresh avatar, because
            // only saved rooms are written.
            foreach (KeyValuePair<HomeBaseRoom, int> music in save.roomMusicLevels)
            {
                avatar.roomMusicLevels[music.Key] = music.Value;
            }

            // Dialogue, with the events of the stories' current phases raised
            dialogueManager.scripts = (await Load<DialogueScriptMetadata>()).ToList();
            dialogueManager.stories = (await Load<DialogueStory>()).ToList();
            // A copy, so later phase changes leave the save object passed in unchanged.
            dialogueManager.storyProgress = new Dictionary<string, int>(save.storyProgress);
            // Runs after scripts, stories and progress are set, because it reads stories and
            // progress to raise each story's current events.
            dialogueManager.ReevaluateStoryPhases();
        }

        public Task AutosaveHomeBase(bool showNotice)
        {
            // The bench has no autosave notice to show, so showNotice changes nothing here
            AvatarData avatar = GlobalGameData.I.avatarData;
            // roomMusicLevels and storyProgress are the live dictionaries, not copies, so they are
            // serialized as they stand at this call.
            var save = new BBSaveData
            {
                renownLevel = avatar.renownLevel,
                renownExp = avatar.renownExp,
                unlockedCompanions = avatar.unlockedCompanions.Select(c => c.name).ToList(),
                upgradedCompanions = avatar.upgradedCompanions.Select(c => c.name).ToList(),
                companionVisibilityOverride = avatar.companionVisibilityOverride.ToDictionary(o => o.Key.name, o => o.Value),
                companionUsabilityOverride = avatar.companionUsabilityOverride.ToDictionary(o => o.Key.name, o => o.Value),
                currentBiomes = avatar.currentBiomes.Select(b => b.name).ToList(),
                roomMusicLevels = avatar.roomMusicLevels,
                storyProgress = GlobalGameData.I.dialogueManager.storyProgress,
            };

            // CreateDirectory does nothing when the folder exists, and the file is overwritten on
            // each save.
            Directory.CreateDirectory(Application.persistentDataPath);
            string filePath = Path.Combine(Application.persistentDataPath, "HomeBase.json");
            File.WriteAllText(filePath, JsonConvert.SerializeObject(save, Formatting.Indented));
            Debug.Log("Home base saved to " + filePath);
            // All the work is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        private static Task<IList<T>> Load<T>()
        {
            // Passing null means no callback runs per asset; the task gives the whole list.
            return Addressables.LoadAssetsAsync<T>(typeof(T).Name, null).Task;
        }
    }
}
