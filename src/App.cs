using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace MpvNet
{
    public class App
    {
        public AppSettings Settings { get; } = AppSettings.Load();
    }

    /// <summary>Saved as one XML file in the user's application-data folder.</summary>
    public class AppSettings
    {
        /// <summary>Newest first; an entry may carry extra data after a '|'.</summary>
        public List<string> RecentFiles { get; set; } = new List<string>();
        /// <summary>Answers the latest version as plain text; by default the stand-in in stubs/update-server.</summary>
        public string UpdateUrl { get; set; } = "http://127.0.0.1:8765/version";

        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppSettings));
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quadero", "settings.xml");

        internal static AppSettings Load()
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            using (var stream = File.OpenRead(FilePath))
                return (AppSettings)Serializer.Deserialize(stream);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var stream = File.Create(FilePath))
                Serializer.Serialize(stream, this);
        }
    }
}
