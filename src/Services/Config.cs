/*
 * Central constants for the launcher: the endpoints UpdaterService fetches from, the base URL for
 * manifest entries that have no URL of their own, display and link strings, the settings file
 * name, and a per-language table of game folders and executables. Every member is a constant or a
 * static read-only value, except LauncherDirectory, which reads App.ExeDirectory each time it is
 * accessed.
 */
using EvviMex.Models;
using System.Collections.Generic;

namespace EvviMex.Services
{
    public static class Config
    {
        public const string ManifestUrl = "http://203.0.113.10/files/l2/version.json";
        public const string LauncherManifestUrl = "https://talvorix.example/files/launcher/version.json";
        /// <summary>
        /// Manifest paths are appended directly to this prefix, so it must keep its trailing slash.
        /// </summary>
        public const string PatchBaseUrl = "http://203.0.113.10/files/l2/";
        public const string StatusApiUrl = "https://talvorix.example/api/status.php";
        public const string NewsApiUrl = "https://talvorix.example/api/news.php";
        public const string RatesApiUrl = "https://talvorix.example/api/rates.php";
        public const string ServerName = "TALVORIX";
        public const string WebsiteUrl = "https://talvorix.example";
        public const string DiscordUrl = "https://discord.gg/talvorix";
        public const int StatusRefreshSec = 30;
        /// <summary>
        /// LoadSettings and SaveSettings join this name to LauncherDirectory, so the settings file
        /// sits beside the launcher.
        /// </summary>
        public const string SettingsFile = "launcher.cfg";

        public static string LauncherDirectory => App.ExeDirectory;

        /// <summary>
        /// Keyed by GameLanguage, with one entry for each of the two enum values. The GameExe paths
        /// are relative and lie under their own SystemDir.
        /// </summary>
        public static readonly Dictionary<GameLanguage, LangConfig> Languages = new()
        {
            [GameLanguage.EN] = new LangConfig
            {
                Label = "EN",   SystemDir = "system_en",
                GameExe  = @"system_en\l2.exe",
                GameArgs = ""
            },
            [GameLanguage.RU] = new LangConfig
            {
                Label = "RU",  SystemDir = "system_ru",
                GameExe  = @"system_ru\l2.exe",
                GameArgs = ""
            },
        };
    }

    /// <summary>
    /// The properties are init-only, so each entry is fixed once the table is built.
    /// </summary>
    public class LangConfig
    {
        public string Label     { get; init; } = "";
        public string SystemDir { get; init; } = "";
        public string GameExe   { get; init; } = "";
        public string GameArgs  { get; init; } = "";
    }
}
