/*
 * Shared game state reached through I; its fields stay null until NewGame fills them with fresh
 * avatar, dialogue and quest objects and clears the selected expedition.
 */
using BeastBreaker.Dialogue;

namespace BeastBreaker.Data
{
    public class GlobalGameData
    {
        public static readonly GlobalGameData I = new GlobalGameData();

        public AvatarData avatarData;
        public DialogueManager dialogueManager;
        public QuestManager questManager;
        public ExpeditionData selectedExpedition;

        public void NewGame()
        {
            avatarData = new AvatarData();
            dialogueManager = new DialogueManager();
            questManager = new QuestManager();
            selectedExpedition = null;
        }
    }
}
