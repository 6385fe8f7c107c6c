/*
 * Holds one audio term entry, with its title, disabled flag, sort position and width, and belongs
 * to a single settings record.
 */
namespace SoundManager.Model
{
    public class AudioTermItem
    {
        public int Id { get; set; }
        /// <summary>
        /// Starts as an empty string, so a new item never has a null title.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public bool IsDisabled { get; set; }
        public int SortOrder { get; set; }
        public int Width { get; set; }

        // Propriété de clé étrangère
        public int AudioTermSettingsId { get; set; }

        // Relation avec AudioTermSettings
        public AudioTermSettings? AudioTermSettings { get; set; }
    }
}
