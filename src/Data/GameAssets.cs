using UnityEngine;

namespace BeastBreaker.Data
{
    public class BiomeData : ScriptableObject
    {
    }

    public class CompanionData : ScriptableObject
    {
        // The companion's dialogue access point
        public string id;
    }

    public class QuestData : ScriptableObject
    {
        public BiomeData biome;
        public int renownRequired;
        public BiomeData clueBiome;
        public int cluesRequired;
        // Played straight after this quest, in the same expedition
        public QuestData chainedQuest;
        // Opened when the quest is completed with rewards
        public BiomeData unlocksBiome;
    }
}
