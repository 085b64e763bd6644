/*
 * A flag that is set while a file of a given name exists in a given folder. Start reads it and
 * watches the folder; onChanged is raised each time the flag changes.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        /// <summary>
        /// The folder flags live in, relative to the working folder.
        /// </summary>
        public const string cDefaultDir = "user";
        public const string cHomeWizardDebug = "HomeWizardDebug";

        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        readonly string dir;
        readonly string name;
        readonly object sync = new object();
        FileSystemWatcher watcher;
        bool set;

        public SOLNOTECFileFlag(string dir, string name)
        {
            this.dir = dir;
            this.name = name;
        }

        public bool isSet
        {
            get { return set; }
        }

        public void Start()
        {
            try
            {
                Directory.CreateDirectory(dir);
                set = File.Exists(Path.Combine(dir, name));
                watcher = new FileSystemWatcher(dir, name);
                watcher.Created += onFile;
                watcher.Deleted += onFile;
                watcher.Renamed += onFile;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag Start " + name, e); }
        }

        void onFile(object sender, FileSystemEventArgs e)
        {
            bool now = File.Exists(Path.Combine(dir, name));
            lock (sync)
            {
                if (now == set) return;
                set = now;
            }
            onChanged?.Invoke(now);
        }

        public void Dispose()
        {
            watcher?.Dispose();
            watcher = null;
        }
    }
}
