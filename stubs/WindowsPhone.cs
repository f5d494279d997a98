// Stand-in for the Windows Phone (Silverlight) platform, which does not run here: only what this
// library uses of it.
using System.Collections.Generic;

// The phone's UI namespaces: imported by the library's files, but none of their types is used.
namespace System.Windows.Controls { }
namespace System.Windows.Documents { }

namespace System.IO.IsolatedStorage {
    /// <summary>
    /// The phone's settings store: strings and DateTimes kept in memory, saved to one file of the
    /// application's isolated store, read back on first use and saved again when the process exits.
    /// </summary>
    public sealed class IsolatedStorageSettings {
        const string FileName = "ApplicationSettings.txt";
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings { get; } = Load();

        public object this[string key] {
            set { lock (values) values[key] = value; }
        }

        public bool TryGetValue<T>(string key, out T value) {
            lock (values) {
                if (values.TryGetValue(key, out object stored) && stored is T typed) {
                    value = typed;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public bool Remove(string key) {
            lock (values) return values.Remove(key);
        }

        // One line a value: key, S or D, then the string or the DateTime's binary form.
        public void Save() {
            lock (values)
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.CreateFile(FileName))) {
                foreach (var pair in values) {
                    writer.WriteLine(pair.Value is DateTime time
                        ? pair.Key + "\tD\t" + time.ToBinary()
                        : pair.Key + "\tS\t" + pair.Value);
                }
            }
        }

        static IsolatedStorageSettings Load() {
            var settings = new IsolatedStorageSettings();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                if (store.FileExists(FileName)) {
                    using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open))) {
                        string line;
                        while ((line = reader.ReadLine()) != null) {
                            string[] parts = line.Split('\t', 3);
                            settings.values[parts[0]] = parts[1] == "D"
                                ? DateTime.FromBinary(long.Parse(parts[2])) : (object)parts[2];
                        }
                    }
                }
            }
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => settings.Save();
            return settings;
        }
    }
}
