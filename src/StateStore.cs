using System;
using System.IO;
using System.Xml.Serialization;

namespace DesktopNest
{
    /// <summary>
    /// Keeps the AppState in one XML file in the DesktopNest folder under the user's application
    /// data. The boxes' own folders sit beside that file, one per box Id.
    /// </summary>
    public class StateStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppState));

        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopNest"); }
        }

        private static string StatePath
        {
            get { return Path.Combine(DataFolder, "state.xml"); }
        }

        /// <summary>
        /// Returns the saved state, or a new one when there is no file or it cannot be read.
        /// </summary>
        public AppState Load()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    using (FileStream stream = File.OpenRead(StatePath))
                    {
                        AppState state = Serializer.Deserialize(stream) as AppState;
                        if (state != null)
                        {
                            return state;
                        }
                    }
                }
            }
            catch
            {
            }
            return new AppState();
        }

        public void Save(AppState state)
        {
            Directory.CreateDirectory(DataFolder);
            using (FileStream stream = File.Create(StatePath))
            {
                Serializer.Serialize(stream, state);
            }
        }
    }
}
