using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace FennoNix
{
    /// <summary>
    /// User settings, kept as config.xml in %APPDATA%\FennoNix. A missing or unreadable file gives
    /// the defaults below.
    /// </summary>
    public class Config
    {
        public string RoomId { get; set; } = "FennoNix-Desk";
        public string AccessCode { get; set; } = "";
        /// <summary>
        /// Border delay choice: 0, 1 or 2 for 0, 50 or 150 ms.
        /// </summary>
        public int EdgeSensitivity { get; set; } = 1;
        /// <summary>
        /// Machine names left to right, comma-separated.
        /// </summary>
        public string TopologyOrder { get; set; } = "";
        public bool AutoStart { get; set; }
        public bool EulaAccepted { get; set; }

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FennoNix"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "config.xml"); }
        }

        public static Config Load()
        {
            try
            {
                using (FileStream stream = File.OpenRead(FilePath))
                    return (Config)new XmlSerializer(typeof(Config)).Deserialize(stream);
            }
            catch { return new Config(); }
        }

        /// <summary>
        /// Writes the file, and sets or deletes the Run entry so Windows starts the program at
        /// logon only while AutoStart is on.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            using (FileStream stream = File.Create(FilePath))
                new XmlSerializer(typeof(Config)).Serialize(stream, this);

            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (AutoStart) run.SetValue("FennoNix", "\"" + Application.ExecutablePath + "\"");
                else run.DeleteValue("FennoNix", false);
            }
        }
    }
}
