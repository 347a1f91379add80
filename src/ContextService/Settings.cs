using System;
using System.IO;
using ContextService.NoLockOnPresence;
using Newtonsoft.Json;

namespace ContextService
{
    /// <summary>
    /// Holds the features in force and reads and writes them as JSON: the global feature settings
    /// file, or a user's copy of it.
    /// </summary>
    internal class Settings
    {
        internal static Features features = new Features();
        internal static Logger logger = new Logger();
        internal static readonly string featureSettingsFile = Path.Combine(ContextService.baseDir, "FeatureSettings.json");

        /// <summary>
        /// The file last loaded or saved; GetFeatures reads it again.
        /// </summary>
        private static string settingsFileInUse = featureSettingsFile;
        private static readonly object fileLock = new object();

        /// <summary>
        /// Re-reads the settings file in use, so changes to it apply without a restart. The
        /// features in force stay when it can't be read.
        /// </summary>
        internal static Features GetFeatures()
        {
            Features read = ReadFeatures(settingsFileInUse);
            if (read != null)
            {
                features = read;
            }
            return features;
        }

        /// <summary>
        /// Loads the given file, or the global one for null, and turns the away, near and no lock on
        /// presence features on or off as it says.
        /// </summary>
        internal static void LoadFeatureSettingsFromJson(string file)
        {
            file = file ?? featureSettingsFile;
            Features read = ReadFeatures(file);
            if (read != null)
            {
                features = read;
                settingsFileInUse = file;
            }
            ApplyFeatures();
            ContextService.suppressPrivacySwitchEvents = false;
        }

        internal static void SaveFeatureSettingsToJson(Features featuresToSave, string file = null)
        {
            file = file ?? featureSettingsFile;
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                    File.WriteAllText(file, JsonConvert.SerializeObject(featuresToSave, Formatting.Indented));
                }
                settingsFileInUse = file;
                logger.Debug("Settings saved to " + file);
            }
            catch (Exception e)
            {
                logger.Error("Error saving settings to " + file);
                logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// Turns each feature on or off as the features in force say.
        /// </summary>
        internal static void ApplyFeatures()
        {
            SensingManager sensingManager = SensingManager.GetInstance();
            if (features.lockFeatures.WALEnabled)
            {
                sensingManager.EnableAwayFeature();
            }
            else
            {
                sensingManager.DisableAwayFeature();
            }

            if (features.wakeFeatures.WOAEnabled)
            {
                sensingManager.EnableNearFeature();
            }
            else
            {
                sensingManager.DisableNearFeature();
            }

            if (features.NLoPFeatures.NLoPEnabled)
            {
                NoLockOnPresenceController.GetInstance().EnableNoLockOnPresence();
            }
            else
            {
                NoLockOnPresenceController.GetInstance().DisableNoLockOnPresence();
            }
        }

        /// <summary>
        /// True for a .wav file in the media folder.
        /// </summary>
        internal static bool CheckWavFile(string name)
        {
            return Path.GetExtension(name).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(name) == name
                && File.Exists(FeaturesReadOnly.MediaDirPath + name);
        }

        /// <summary>
        /// Reports to the OS whether the context service is in charge (DPPE settings).
        /// </summary>
        internal static void setAllDppeSettings()
        {
            PowerManagement.setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, ContextService.contextServiceActive ? 1u : 0u);
        }

        private static Features ReadFeatures(string file)
        {
            try
            {
                lock (fileLock)
                {
                    if (!File.Exists(file))
                    {
                        return null;
                    }
                    return JsonConvert.DeserializeObject<Features>(File.ReadAllText(file), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                }
            }
            catch (Exception e)
            {
                logger.Error("Error reading settings from " + file);
                logger.Debug(e.Message);
                return null;
            }
        }
    }
}
