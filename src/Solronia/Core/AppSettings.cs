/*
 * Holds the client's preferences as settable properties with defaults and reads and writes them
 * through the source-generated JSON context SolroniaJson.Default.AppSettings. Load deserializes
 * the file, runs Migrate, and writes the file back only when Migrate reports a change. Migrated is
 * compared with MigrationLevel, so each migration step runs once per settings file. Any load
 * failure yields fresh defaults already stamped as migrated. Save writes a temporary file and then
 * moves it over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Solronia.Core
{
    /// <summary>User preferences, stored as JSON.</summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Current migration level: a loaded object whose Migrated is below this value gets the
        /// steps in Migrate and is then stamped with it.
        /// </summary>
        public const int MigrationLevel = 1;

        public string Language { get; set; } = "";
        public string Server { get; set; } = "ws://127.0.0.1:47820/ws";
        public bool StartMinimized { get; set; }
        public bool CloseToTray { get; set; } = true;
        public bool StartWithWindows { get; set; } = true;
        public bool SoundsOn { get; set; } = true;
        public int SoundVolume { get; set; } = 80;
        public int MusicVolume { get; set; } = 30;
        public int NotifyVolume { get; set; } = 80;
        public int VoiceMsgVolume { get; set; } = 100;
        public List<string> PinnedConvs { get; set; } = new List<string>();
        public Dictionary<string, string> ConvNotify { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> Sounds { get; set; } = new Dictionary<string, bool>();
        public bool SpeakEvents { get; set; } = true;
        public bool WindowsNotifications { get; set; } = true;
        public bool Use24h { get; set; } = true;
        public bool AutoUpdateApp { get; set; } = true;
        public string Status { get; set; } = "online";
        public string GamesFolder { get; set; } = "";
        public Dictionary<string, string> GamePaths { get; set; } = new Dictionary<string, string>();
        public string Channel { get; set; } = "stable";
        public string ConnectVia { get; set; } = "";
        public string MicDevice { get; set; } = "";
        public string SpeakerDevice { get; set; } = "";
        public string TalkMode { get; set; } = "always";
        public string PttKey { get; set; } = "F9";
        public int VadThresholdDb { get; set; } = -45;
        public bool NoiseSuppression { get; set; } = true;
        public bool AutoGain { get; set; } = true;
        public bool HearMyself { get; set; }
        public bool EchoCancel { get; set; }
        public bool OwnVoice { get; set; }
        public bool TypingSpoken { get; set; }
        public bool SpeakTalking { get; set; }
        public int VoiceBitrate { get; set; } = 32;
        public int MicVolume { get; set; } = 100;
        public int VoiceVolume { get; set; } = 100;
        public bool TalkSound { get; set; } = true;
        public string RecordFormat { get; set; } = "ogg";
        public Dictionary<string, int> UserVolumes { get; set; } = new Dictionary<string, int>();
        public bool StereoVoices { get; set; }
        public bool StereoMic { get; set; } = true;
        public bool AutoBitrate { get; set; } = true;
        public bool QuietHours { get; set; }
        public string QuietFrom { get; set; } = "22:00";
        public string QuietTo { get; set; } = "08:00";
        public int DownloadLimitKBps { get; set; }
        public bool CloudSync { get; set; } = true;
        public long CloudStamp { get; set; }
        /// <summary>
        /// A JSON file without this property deserializes with 0 and is therefore migrated on load.
        /// </summary>
        public int Migrated { get; set; }

        /// <summary>Brings older settings up to the current level; true if anything changed.</summary>
        public bool Migrate()
        {
            // Already current, so nothing changes and Load skips the save.
            if (Migrated >= MigrationLevel) return false;
            if (Migrated < 1)
            {
                TalkMode = "always";
                SpeakTalking = false;
                StereoVoices = false;
                StereoMic = true;
                // Only the exact value 60 is replaced, so 60 becomes 30 while 45 stays 45.
                if (MusicVolume == 60) MusicVolume = 30;
            }
            Migrated = MigrationLevel;
            return true;
        }

        /// <summary>A sound plays when sounds are on and this kind is not switched off.</summary>
        public bool SoundOn(string kind) => SoundsOn && (!Sounds.TryGetValue(kind, out bool on) || on);

        public static AppSettings Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // A file containing only the JSON null gives fresh defaults whose Migrated is
                    // 0, so they are migrated and written back.
                    var s = JsonSerializer.Deserialize(File.ReadAllText(path), SolroniaJson.Default.AppSettings) ?? new AppSettings();
                    if (s.Migrate())
                    {
                        // A failed write is ignored; the migrated values are still returned, and
                        // the next load migrates the file again.
                        try { s.Save(path); } catch (Exception) { }
                    }
                    return s;
                }
            }
            catch (Exception) { }
            // Reached when the file is missing or reading or parsing throws; these defaults are
            // not saved here and need no migration.
            return new AppSettings { Migrated = MigrationLevel };
        }

        /// <summary>Writes to a temporary file first, then replaces the old one.</summary>
        public void Save(string path)
        {
            // Creates the parent folder so that a first save succeeds when no folder exists yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, SolroniaJson.Default.AppSettings));
            // Overwrites the existing file only after the full text is written, so an interrupted
            // write leaves the old settings file intact.
            File.Move(tmp, path, true);
        }
    }
}
