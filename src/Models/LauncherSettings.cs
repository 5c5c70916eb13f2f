/*
 * User choices that SaveSettings writes as indented JSON and LoadSettings reads back.
 */
namespace EvviMex.Models
{
    public enum GameLanguage { EN, RU }

    public class LauncherSettings
    {
        public GameLanguage Language { get; set; } = GameLanguage.EN;
        public int ParallelDownloads { get; set; } = 10;
    }
}
