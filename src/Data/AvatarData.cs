/*
 * Holds the player's home-base progress: renown, companion lists with per-companion overrides,
 * room music levels, offered expeditions and opened biomes. Visibility and usability each fall
 * back to the unlocked list when the companion has no override entry. So an override can hide an
 * unlocked companion or show a locked one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeastBreaker.Data
{
    public enum HomeBaseRoom
    {
        Hearth,
        Kitchen,
        Forge,
        Cellar,
    }

    public class AvatarData
    {
        public int renownLevel;
        public int renownExp;
        public List<CompanionData> unlockedCompanions = new List<CompanionData>();
        public List<CompanionData> upgradedCompanions = new List<CompanionData>();
        public Dictionary<CompanionData, bool> companionVisibilityOverride = new Dictionary<CompanionData, bool>();
        public Dictionary<CompanionData, bool> companionUsabilityOverride = new Dictionary<CompanionData, bool>();
        /// <summary>
        /// Starts with one entry per room, each at level 0, so indexing any room works before a
        /// save sets it.
        /// </summary>
        public Dictionary<HomeBaseRoom, int> roomMusicLevels =
            Enum.GetValues<HomeBaseRoom>().ToDictionary(room => room, room => 0);
        public List<ExpeditionData> availableExpeditions = new List<ExpeditionData>();
        public List<BiomeData> currentBiomes = new List<BiomeData>();
        public List<CompanionData> selectedCompanions = new List<CompanionData>();

        // An override wins; without one, an unlocked companion is visible
        public bool GetCompanionVisibility(CompanionData companion)
        {
            bool visible;
            return companionVisibilityOverride.TryGetValue(companion, out visible)
                ? visible
                : unlockedCompanions.Contains(companion);
        }

        // An override wins; without one, an unlocked companion is usable
        public bool GetCompanionUsability(CompanionData companion)
        {
            bool usable;
            return companionUsabilityOverride.TryGetValue(companion, out usable)
                ? usable
                : unlockedCompanions.Contains(companion);
        }

        public bool IsBiomeUnlocked(string biomeName)
        {
            // Matches by asset name, not by reference, so another instance with the same name
            // counts as unlocked; an empty list gives false.
            return currentBiomes.Any(biome => biome.name == biomeName);
        }
    }
}
