// Stand-in for the app framework's storage: a data object saved to and loaded from a file, so it outlasts a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using IdentityMine.Xbox.Presentation.Helpers;

namespace IdentityMine.Xbox.Presentation.Storage
{
    /// <summary>
    /// Loads Data from its file once, on the UI dispatcher after the constructor returns (a
    /// missing or unreadable file leaves fresh data), then runs OnLoaded and the WhenLoaded
    /// actions. Save writes the file at once.
    /// The folder is the environment variable VALRALIO_STORAGE_DIR when set, else "Valralio"
    /// under the user's local application data; a store's file is its file name plus ".dat".
    /// </summary>
    public class AppStore<T> where T : ISerializeBinary, new()
    {
        private readonly string _path;
        private List<Action> _whenLoaded = new List<Action>();

        public AppStore(string displayName, string fileName)
        {
            DisplayName = displayName;
            string safeName = new string(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            _path = Path.Combine(StorageFolder, safeName + ".dat");
            Data = new T();
            Deployment.Current.Dispatcher.BeginInvoke(Load);
        }

        public static string StorageFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("VALRALIO_STORAGE_DIR");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valralio");
                }

                return folder;
            }
        }

        public string DisplayName { get; private set; }

        public T Data { get; private set; }

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Runs the action once Data is loaded: at once if it is.
        /// </summary>
        public void WhenLoaded(Action action)
        {
            if (IsLoaded)
            {
                action();
            }
            else
            {
                _whenLoaded.Add(action);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string temp = _path + ".tmp";
            using (var writer = new BinaryWriter(File.Create(temp)))
            {
                Data.Save(writer);
            }

            File.Move(temp, _path, true);
        }

        protected virtual void OnLoaded()
        {
        }

        private void Load()
        {
            if (File.Exists(_path))
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(_path)))
                    {
                        Data.Load(reader);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Storage: {0} unreadable ({1}); starting fresh.", _path, e.Message);
                    Data = new T();
                }
            }

            IsLoaded = true;
            OnLoaded();

            List<Action> actions = _whenLoaded;
            _whenLoaded = new List<Action>();
            foreach (Action action in actions)
            {
                action();
            }
        }
    }
}
