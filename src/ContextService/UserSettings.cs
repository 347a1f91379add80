using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ContextService
{
    /// <summary>
    /// Defines module containing context features that are user specific.
    /// </summary>
    internal class UserSettings : Settings
    {
        // tag : UserName ; Type String ; Description: User name of active login session
        internal String UserName { get; } = "";

        /// <summary>
        /// The name is read once here, so a later change of the logged-on user needs a new
        /// instance.
        /// </summary>
        internal UserSettings()
        {
            UserName = GetUserName();
        }

        /// <summary>
        /// Returns an empty string rather than null on every failure path, since callers test the
        /// length.
        /// </summary>
        private String GetUserName()
        {
            logger.Debug("UserSettings:GetUserName: retrieve UserName of current session.");

             String userName = "";

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
            {
                ManagementObjectCollection collection = searcher.Get();

                try
                {
                    // First throws when the query returns no rows; the catch then yields an empty
                    // name.
                    userName = (String)collection.Cast<ManagementBaseObject>().First()["UserName"];

                    if (userName != null)
                    {
                        logger.Debug("Raw Username: " + userName);
                        // Only the part after the backslash is kept; "DOMAIN\alice" gives "alice",
                        // while a value with no backslash or more than one yields an empty name.
                        String[] userNameSplit = userName.Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                        userName = "";
                        if (userNameSplit.Count() == 2)
                        {
                            userName = userNameSplit[1];
                        }

                        logger.Debug("UserName: " + userName);
                    }
                    else
                    {
                        logger.Debug("Cannot find UserName and defaulted to blank");
                        userName = "";
                    }
                }
                catch (Exception e)
                {
                    logger.Debug("An exception occurred. Unable to get user name.");
                    logger.Debug(e.Message);
                    userName = "";
                }
            }

            return userName;
        }

        /// <summary>
        /// Restricts the Users group to read and execute access on the directory supplied by given filename
        /// </summary>
        /// <param name="filename"></param>
        internal static void SetDirAccess(String filename)
        {
            // Any failure is logged and swallowed, so the caller proceeds with whatever access the
            // directory already has.
            try
            {
                // Create a new DirectoryInfo object.
                DirectoryInfo dInfo = new DirectoryInfo(filename);

                //Read current directory security settings.
                DirectorySecurity dSecurity = dInfo.GetAccessControl();

                SecurityIdentifier administratorsSid =
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier systemSid =
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                // Turns off inheritance from the parent and keeps the inherited rules as explicit
                // ones, read back so that the Users rules among them can be removed below.
                dSecurity.SetAccessRuleProtection(true, true);
                dInfo.SetAccessControl(dSecurity);
                dSecurity = dInfo.GetAccessControl();

                AuthorizationRuleCollection authorizationRuleCollection =
                        dSecurity.GetAccessRules(true, true, typeof(NTAccount));

                String machineName = Environment.MachineName;

                bool modified = false;

                foreach (AuthorizationRule authorizationRule in authorizationRuleCollection)
                {
                    var rule = authorizationRule as FileSystemAccessRule;
                    if (rule != null)
                    {
                        logger.Debug(authorizationRule.IdentityReference.ToString());
                        // Matches any identity whose text contains "Users", which takes in
                        // BUILTIN\Users and any other group name holding that word.
                        if (authorizationRule.IdentityReference.ToString().Contains("Users"))
                        {
                            dSecurity.RemoveAccessRule(rule);
                            modified = true;
                        }
                    }
                }

                // InheritOnly means this read and execute grant applies only to child folders, not
                // to the directory itself.
                dSecurity.AddAccessRule(new FileSystemAccessRule("BUILTIN\\Users",
                    FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));

                // Apply new rules
                if (modified)
                {
                    dInfo.SetAccessControl(dSecurity);
                }
            }
            catch (Exception e)
            {
                logger.Error("SetAccessToAdminOnly(): Error in configuring admin access control to " + filename);
                logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// Creates a directory at the given location / with Admin access only
        /// </summary>
        /// <param name="path"></param>
        private void CreateDir(String path)
        {
            // Errors are logged and swallowed, so the path is still used by the caller even if
            // creation failed.
            try
            {
                //If directory exists, the access control needs to be checked and updated
                if (Directory.Exists(path))
                {
                    logger.Debug("setting directory exists so setting access control only");
                    SetDirAccess(path);
                }
                else
                {
                    logger.Debug("setting directory does not exist");
                    Directory.CreateDirectory(path);
                    SetDirAccess(path);
                }
            }
            catch (Exception e)
            {
                logger.Error("CreateDir(" + path + ") Error in creation/ set access control list");
                logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// Get user specific settings.
        /// </summary>
        /// <returns>Path of user specific settings file</returns>
        String GetUserSettingsFile()
        {
            logger.Debug("UserSettings:GetUserSettingsFile: get user specific settings file (full path).");

            String userSettingsFile = null;

            // An empty name means no user session was found, and null is returned so callers fall
            // back to the global file.
            if (UserName.Length > 0)
            {
                try
                {
                //if exception in any of them just return null
                    String featureSettingsFileName = Path.GetFileName(featureSettingsFile);

                    // The settings folder is created and its access reset on every call, including
                    // each load and save.
                    var settingsDir = Path.Combine(ContextService.baseDir, "settings");

                    // we need to create and init directory, this will be run in admin session
                    CreateDir(settingsDir);

                 // For user "alice" and global file "features.json" this gives
                 // "settings\alice_features.json".
                 userSettingsFile = Path.Combine(settingsDir, UserName + "_" + featureSettingsFileName);
                }
                catch (Exception e)
                {
                    logger.Error("Exception occurred when getting user settings file.");
                    logger.Debug(e.Message);
                }
            }

            if (userSettingsFile != null)
            {
                logger.Debug(UserName + " specific settings file is " + userSettingsFile);
            }

            return userSettingsFile;
        }

        /// <summary>
        /// Get user settings file. Default back to global settings if it does not exist.
        /// </summary>
        internal void LoadSettings()
        {
            String userSettingsFile = GetUserSettingsFile();

            // A missing per-user file falls back to the global settings; passing null selects that
            // default file.
            if (userSettingsFile == null || !File.Exists(userSettingsFile))
            {
                logger.Debug("WARNING: LoadSettings: load settings from the default file");

                LoadFeatureSettingsFromJson(null);
            }
            else
            {
                logger.Debug("LoadSettings: " + userSettingsFile);
                LoadFeatureSettingsFromJson(userSettingsFile);
            }
        }

        /// <summary>
        /// Save user settings. Default back to global settings if user login session is not available.
        /// </summary>
        /// <param name="featuresToSave">features to save in settings file</param>
        internal void SaveSettings(Features featuresToSave)
        {
            String userSettingsFile = GetUserSettingsFile();

            // Without a user session the global settings file is overwritten instead of a per-user
            // one.
            if (userSettingsFile == null)
            {
                logger.Debug("WARNING: SaveSettings: save to the default settings file");

                SaveFeatureSettingsToJson(featuresToSave, null);
            }
            else
            {
                if (!File.Exists(userSettingsFile))
                {
                    logger.Debug("SaveSettings: create and save the settings to " + userSettingsFile);
                }
                else
                {
                     logger.Debug("SaveSettings: save the settings to " + userSettingsFile);
                }
                SaveFeatureSettingsToJson(featuresToSave, userSettingsFile);
            }
        }
    }
}
