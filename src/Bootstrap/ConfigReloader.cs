/*
 * Picks up edits made to the .cfg file outside the game. Tick, called every Update, compares the
 * file's last write time with the one seen before and reloads the config when it moved, which
 * raises SettingChanged for the entries that changed. Dispose stops the watching.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using KydlCore.Common;

namespace ChestSnapping.Bootstrap
{
    internal sealed class ConfigReloader : IDisposable
    {
        private ConfigFile _config;
        private DateTime _lastWrite;

        internal ConfigReloader(ConfigFile config)
        {
            _config = config;
            _lastWrite = LastWrite();
        }

        internal void Tick()
        {
            if (_config == null) return;
            var write = LastWrite();
            if (write == _lastWrite) return;
            _lastWrite = write;
            // A file that vanished is left alone; the next save writes it again.
            if (!File.Exists(_config.ConfigFilePath)) return;
            ModLog.Verbose("ConfigReloader: " + _config.ConfigFilePath + " changed on disk - reloading");
            _config.Reload();
            // The reload may rewrite the file, so its own write is not taken as another edit.
            _lastWrite = LastWrite();
        }

        public void Dispose() => _config = null;

        private DateTime LastWrite() => File.Exists(_config.ConfigFilePath)
            ? File.GetLastWriteTimeUtc(_config.ConfigFilePath) : DateTime.MinValue;
    }
}
