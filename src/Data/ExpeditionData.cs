/*
 * Describes one offered expedition; both checks pass when there is no quest, and otherwise compare
 * inclusively against the quest's thresholds.
 */
namespace BeastBreaker.Data
{
    public class ExpeditionData
    {
        public BiomeData biome;
        public QuestData quest;
        public BiomeData clueBiome;
        public int cluesFound;

        public bool HasFoundEnoughClues()
        {
            return quest == null || cluesFound >= quest.cluesRequired;
        }

        public bool HasEnoughRenown(AvatarData avatar)
        {
            return quest == null || avatar.renownLevel >= quest.renownRequired;
        }
    }
}
