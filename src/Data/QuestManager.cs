/*
 * Offers quests as expeditions and records their completion. SetupNewQuests loads every quest
 * asset and adds an expedition for each eligible one through AddQuestExpedition. CompleteQuest
 * removes the quest's expeditions, may open a biome, and notifies listeners. Both read and write
 * the avatar held in GlobalGameData, so NewGame must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets;

namespace BeastBreaker.Data
{
    public class QuestManager
    {
        public event Action<QuestData, bool> onQuestCompleted;

        /// <summary>
        /// Lives only in this manager, so SetupNewQuests skips these quests until NewGame makes a
        /// new manager.
        /// </summary>
        private readonly HashSet<QuestData> completedQuests = new HashSet<QuestData>();

        // Offers every quest that is not done or offered, is not played as another quest's chain,
        // and lies in an unlocked biome.
        public async Task SetupNewQuests()
        {
            AvatarData avatar = GlobalGameData.I.avatarData;
            IList<QuestData> quests = await Addressables.LoadAssetsAsync<QuestData>("QuestData", null).Task;
            foreach (QuestData quest in quests)
            {
                // A quest named as any quest's chainedQuest is never offered here on its own, even
                // after the quest that chains it is done.
                if (completedQuests.Contains(quest) ||
                    avatar.availableExpeditions.Any(e => e.quest == quest) ||
                    quests.Any(q => q.chainedQuest == quest) ||
                    !avatar.IsBiomeUnlocked(quest.biome.name))
                {
                    continue;
                }
                AddQuestExpedition(quest);
            }
        }

        public void CompleteQuest(QuestData quest, bool gotRewards)
        {
            AvatarData avatar = GlobalGameData.I.avatarData;
            completedQuests.Add(quest);
            // RemoveAll drops every expedition for this quest, so duplicates added through
            // AddQuestExpedition go too.
            avatar.availableExpeditions.RemoveAll(e => e.quest == quest);

            // Rewards open the quest's biome
            if (gotRewards && quest.unlocksBiome != null && !avatar.currentBiomes.Contains(quest.unlocksBiome))
            {
                avatar.currentBiomes.Add(quest.unlocksBiome);
            }

            if (onQuestCompleted != null)
            {
                onQuestCompleted(quest, gotRewards);
            }
        }

        public ExpeditionData AddQuestExpedition(QuestData quest)
        {
            var expedition = new ExpeditionData
            {
                biome = quest.biome,
                quest = quest,
                clueBiome = quest.clueBiome,
            };
            GlobalGameData.I.avatarData.availableExpeditions.Add(expedition);
            return expedition;
        }
    }
}
