using System;
using System.Collections.Generic;

namespace ContextService
{
    /// <summary>
    /// Defines a class containing customizable features (settings) for different functionalities of service.
    /// </summary>
    internal class Features : ICloneable
    {
        /// <summary>
        /// The properties are public with setters so the JSON settings loader can replace each
        /// group wholesale.
        /// </summary>
        public LockFeatures lockFeatures { get; set; }

        public WakeFeatures wakeFeatures { get; set; }

        public AppFeatures appFeatures { get; set; }

        public NoLockOnPresenceFeatures NLoPFeatures { get; set; }

        public AdaptiveDimmingFeatures adaptiveDimmingFeatures { get; set; }

        /// <summary>
        /// Every group starts with its defaults, so a settings file that omits a group still yields
        /// usable values instead of null.
        /// </summary>
        public Features()
        {
            lockFeatures = new LockFeatures();
            wakeFeatures = new WakeFeatures();
            appFeatures = new AppFeatures();
            NLoPFeatures = new NoLockOnPresenceFeatures();
            adaptiveDimmingFeatures = new AdaptiveDimmingFeatures();
        }

        /// <summary>
        /// Each group is cloned rather than shared, so editing the copy's scalar settings never
        /// touches the source; the list and dictionary settings inside the lock and wake groups are
        /// still shared.
        /// </summary>
        public object Clone()
        {
            // Object initializer runs after the constructor, so the default groups it creates are
            // built and then replaced by the clones.
            return new Features
            {
                lockFeatures = (LockFeatures)lockFeatures.Clone(),
                wakeFeatures = (WakeFeatures)wakeFeatures.Clone(),
                appFeatures = (AppFeatures)appFeatures.Clone(),
                NLoPFeatures = (NoLockOnPresenceFeatures)NLoPFeatures.Clone(),
                adaptiveDimmingFeatures = (AdaptiveDimmingFeatures)adaptiveDimmingFeatures.Clone(),
            };

        }
    }

    /// <summary>
    /// Define a class containing Adaptive Dimming features (settings).
    /// </summary>
    internal class AdaptiveDimmingFeatures : ICloneable
    {
        // tag : ADEnabled ; Type : Boolean ; Default : true ; Description : AdaptiveDimming enable/disable
        public bool ADEnabled { get; set; } = true;

        // tag : ExternalMonitor ; Type : Boolean ; Default : true ;  Description : Allow adaptive dimming if external monitor is connected. Consumer override: true
        public bool ExternalMonitor { get; set; } = true;

        // tag : EnableAdaptiveDimmingWithExternalMonitor ; Type : Boolean ; Default : false ;  Description : Allow adaptive dimming if external monitor is connected. Consumer override: false
        public bool EnableAdaptiveDimmingWithExternalMonitor { get; set; }

        // tag : PreDimInterval ; Type : Int ; Default : 15000 ; Description : Adaptive Dimming dimming timeout in milliseconds
        public int PreDimInterval { get; set; } = 15000;

        // tag : MispredictionFaceDetection ; Type : Boolean ; Default : true ; Description : Check if face is detected during eyes-on/off in misprediction window
        public bool MispredictionFaceDetection { get; set; } = true;

        // tag : MispredictionTimeWindow ; Type : Int ; Default : 7000 ; Description : Adaptive Dimming eyes_off to eyes_on time threshold in milliseconds to detect misprediction
        public int MispredictionTimeWindow { get; set; } = 7000;

        // tag : Misprediction1DimWait ; Type : Int ; Default : 30000 ; Description : Decision to wait after PreDim in milliseconds, after 1 misprediction EO/EOFF event.
        public int Misprediction1DimWaitTime { get; set; } = 30000;

        // tag : Misprediction2DimWait ; Type : Int ; Default : 60000 ; Description : Decision to wait after PreDim in milliseconds, after 2 misprediction EO/EOFF event.
        public int Misprediction2DimWaitTime { get; set; } = 60000;

        // tag : Misprediction3DimWait ; Type : Int ; Default : 180000 ; Description : Decision to wait after PreDim in milliseconds, after 3 misprediction EO/EOFF event.
        public int Misprediction3DimWaitTime { get; set; } = 180000;

        // tag : Misprediction4DimWait ; Type : Int ; Default : 300000 ; Description : Decision to wait after PreDim in milliseconds, after 4 misprediction EO/EOFF event.
        public int Misprediction4DimWaitTime { get; set; } = 300000;

        // tag : DisengagedDimmingInterval ; Type : Int ; Default : 16000 ; Description : Dimming interval in milliseconds
        public int DisengagedDimmingInterval { get; set; } = 16000;

        // tag : DisengagedDimTarget ; Type : Int ; Default : 20 ; Description : Target percentage for dimming
        public int DisengagedDimTarget { get; set; } = 20;

        // tag : DisengagedDimWaitTime ; Type : Int ; Default : 5000 ; Description : Time to wait in milliseconds before starting to dim
        public int DisengagedDimWaitTime { get; set; } = 5000;

        /// <summary>
        /// All fields here are value types, so this copy is fully independent of the source.
        /// </summary>
        public object Clone()
        {
            // A new setting added to this class must also be listed here, or a clone silently
            // falls back to its default.
            return new AdaptiveDimmingFeatures
            {
                ADEnabled = ADEnabled,
                ExternalMonitor = ExternalMonitor,
                EnableAdaptiveDimmingWithExternalMonitor = EnableAdaptiveDimmingWithExternalMonitor,
                PreDimInterval = PreDimInterval,
                MispredictionFaceDetection = MispredictionFaceDetection,
                MispredictionTimeWindow = MispredictionTimeWindow,
                Misprediction1DimWaitTime = Misprediction1DimWaitTime,
                Misprediction2DimWaitTime = Misprediction2DimWaitTime,
                Misprediction3DimWaitTime = Misprediction3DimWaitTime,
                Misprediction4DimWaitTime = Misprediction4DimWaitTime,
                DisengagedDimmingInterval = DisengagedDimmingInterval,
                DisengagedDimTarget = DisengagedDimTarget,
                DisengagedDimWaitTime = DisengagedDimWaitTime
            };
        }
    }

    /// <summary>
    /// Define a class containing NoLockOnPresence features (settings).
    /// </summary>
    internal class NoLockOnPresenceFeatures : ICloneable
    {
        // tag : NLoPEnabled ; Type : Boolean ; Default : true ; Description : NLoP enable/disable
        public bool NLoPEnabled { get; set; } = true;

        // tag : ExternalMonitor ; Type : Boolean ; Default : true ;  Description : Allow NLoP feature if external monitor is connected. Consumer override: true
        public bool ExternalMonitor { get; set; } = true;

        // tag : WaitInterval ; Type : Int ; Default : 5000 ; Description : Wait time in milliseconds to take auto action based on presence
        public int WaitInterval { get; set; } = 5000;

        // tag : EnableOnBattery ; Type : Boolean ; Default : true ; Description : NLoP should be in effect when the device is on own battery
        public bool EnableOnBattery { get; set; } = true;

        // tag : LowBatteryRemainingMinutesLimit : Type : Int ; Default : 30 ; Description : Low battery while remaining minutes threshold
        public int LowBatteryRemainingMinutesLimit { get; set; } = 30;

        // tag : LowBatteryRemainingRemainingPercentageLimit : Type : Int ; Default : 15 ; Description : Low Battery while remaining percentage threshold
        public int LowBatteryRemainingPercentageLimit { get; set; } = 15;

        // tag : EnableNLoPWithExternalMonitor ; Type : Boolean ; Default : false ;  Description : Allow NLoP feature if external monitor is connected. Consumer override: false
        public bool EnableNLoPWithExternalMonitor { get; set; }

        // tag : FailSafeTimeout ; Type : Int ; Default : 1800000ms (30 minutes) ; Description : Fail safe timeout to dim and unlock in non present state
        public int FailSafeTimeout { get; set; } = 1800000;

        /// <summary>
        /// All fields here are value types, so this copy is fully independent of the source.
        /// </summary>
        public object Clone()
        {
            // A new setting added to this class must also be listed here, or a clone silently
            // falls back to its default.
            return new NoLockOnPresenceFeatures
            {
                NLoPEnabled = NLoPEnabled,
                ExternalMonitor = ExternalMonitor,
                EnableNLoPWithExternalMonitor = EnableNLoPWithExternalMonitor,
                WaitInterval = WaitInterval,
                EnableOnBattery = EnableOnBattery,
                LowBatteryRemainingMinutesLimit = LowBatteryRemainingMinutesLimit,
                LowBatteryRemainingPercentageLimit = LowBatteryRemainingPercentageLimit,
                FailSafeTimeout = FailSafeTimeout
            };
        }
    }

    /// <summary>
    /// Define a class containing Lock features (settings).
    /// </summary>
    internal class LockFeatures : ICloneable
    {
        // tag : WALEnabled ; Type : Boolean ; Default : true ; Description : WAL enable/disable
        public bool WALEnabled { get; set; } = true;

        // tag : PreDimInterval ; Type : Int ; Default : 30000 ; Description : Lock dimming timeout in milliseconds
        public int PreDimInterval { get; set; } = 30000; // 30 sec

        // tag : DimmingInterval ; Type : Int ; Default : 5000 ; Description : Dimming interval in milliseconds
        public int DimmingInterval { get; set; } = 5000;

        // tag : NotPresentDimTarget ; Type : Int ; Default : 0 ; Description : Target percentage for dimming
        public int NotPresentDimTarget { get; set; }

        // tag : LockAfterDimInterval ; Type : Int ; Default : 60000 ; Description : Lock machine after SystemPolicyTimeout (or) after dimming feature times out
        public int LockAfterDimInterval { get; set; } = 60000; // 1 min

        // tag : WaitInterval ; Type : Int ; Default : 5000 ; Description : Wait time in milliseconds to take auto action based on presence
        public int WaitInterval { get; set; } = 5000; // 5 sec

        // tag : PlaySoundOnLock ; Type : String ; Default : none ; Description : Sound file to be played when system in non present state
        public string PlaySoundOnLock { get; set; } = "none";

        // tag : DimScreen ; Type : Boolean ; Default : true ; Description : Dim the screen before locking
        public bool DimScreen { get; set; } = true;

        // tag : ExternalMonitor ; Type : Boolean ; Default : true ;  Description : Allow lock during dimming or after dimming if external monitor is connected. Consumer override: true
        public bool ExternalMonitor { get; set; } = true;

        // tag : EnableLockWithExternalMonitor ; Type : Boolean ; Default : false ;  Description : Allow lock during dimming or after dimming if external monitor is connected. Consumer override: false
        public bool EnableLockWithExternalMonitor { get; set; }

        // tag : DisplayOffAfterLock ; Type : Boolean ; Default : true ; Description : Display off in non present state
        public bool DisplayOffAfterLock { get; set; } = true;

        // tag : PowerRequest ; Type : Boolean ; Default : true ; Description : Check if there is no power request and lock the system
        public bool PowerRequest { get; set; } = true;

        // tag : PowerRequestCategories ; Type : { "enum_category" : ["programNameList", ...], ...} ; Default : { "DISPLAY" : [] } ; Description : list of power requests that may prevent WAL from locking the system
        public Dictionary<string, List<string>> PowerRequestCategories { get; set; } = new Dictionary<string, List<string>> { { "DISPLAY", new List<string>() } };

        // tag : UserInteraction ; Type : Boolean ; Default : true ; Description : Check if there is any user interaction and lock the system
        public bool UserInteraction { get; set; } = true;

        // tag : ValidLidModeList ; Type : List ; Default : [] ; Description : Check if machine state matches and dimming is required
        public List<int> ValidLidModeList { get; set; } = new List<int>();

        // tag : ValidHingeAngleRangeList ; Type : List<List<int>> ; Default : [[]] ; Description : Hinge angle ranges to double check valid lid mode
        public List<List<int>> ValidHingeAngleRangeList { get; set; } = new List<List<int>>();

        // tag : UseLyncSDK ; Type : Boolean ; Default : true ; Description : Use Lync SDK to Lock/Unlock Workstation
        public bool UseLyncSDK { get; set; } = true;

        /// <summary>
        /// Override Object.Clone method
        /// </summary>
        /// <returns>new copy of object with same values</returns>
        public object Clone()
        {
            // PowerRequestCategories, ValidLidModeList and ValidHingeAngleRangeList are copied by
            // reference, so changing their contents through the clone also changes the source;
            // only the scalar settings are independent.
            return new LockFeatures
            {
                WALEnabled = WALEnabled,
                PreDimInterval = PreDimInterval,
                DimmingInterval = DimmingInterval,
                NotPresentDimTarget = NotPresentDimTarget,
                LockAfterDimInterval = LockAfterDimInterval,
                WaitInterval = WaitInterval,
                PlaySoundOnLock = PlaySoundOnLock,
                DimScreen = DimScreen,
                ExternalMonitor = ExternalMonitor,
                EnableLockWithExternalMonitor = EnableLockWithExternalMonitor,
                DisplayOffAfterLock = DisplayOffAfterLock,
                PowerRequest = PowerRequest,
                PowerRequestCategories = PowerRequestCategories,
                UserInteraction = UserInteraction,
                ValidLidModeList = ValidLidModeList,
                ValidHingeAngleRangeList = ValidHingeAngleRangeList,
                UseLyncSDK = UseLyncSDK
            };
        }
    }

    /// <summary>
    /// Define a class containing Wake feature (settings).
    /// </summary>
    internal class WakeFeatures : ICloneable
    {
        // tag : WOAEnabled ; Type : Boolean ; Default : true ; Description : WOA enable/disable
        public bool WOAEnabled { get; set; } = true;

        // tag : WakeOnLowBattery ; Type : Boolean ; Default : true ; Description : WOA while on Low battery
        public bool WakeOnLowBattery { get; set; } = true;

        // tag : LowBatteryRemainingMinutesLimit : Type : Int ; Default : 30 ; Description : Low battery while remaining minutes threshold
        public int LowBatteryRemainingMinutesLimit { get; set; } = 30;

        // tag : LowBatteryRemainingRemainingPercentageLimit : Type : Int ; Default : 15 ; Description : Low Battery while remaining percentage threshold
        public int LowBatteryRemainingPercentageLimit { get; set; } = 15;

        // tag : ExternalMonitor ; Type : Boolean ; Default : true ;  Description : Wake on present if external monitor is connected. Consumer override: true
        public bool ExternalMonitor { get; set; } = true;

        // tag : EnableWakeLockWithExternalMonitor ; Type : Boolean ; Default : false ;  Description : Wake on present if external monitor is connected even if GHP enabled. Consumer override: false
        public bool EnableWakeWithExternalMonitor { get; set; }

        // tag : ValidLidModeList ; Type : List ; Default : [] ; Description : Check if machine state matches and waking is allowed
        public List<int> ValidLidModeList { get; set; } = new List<int>();

        // tag : ValidHingeAngleRangeList ; Type : List<List<int>> ; Default : [[]] ; Description : Hinge angle ranges to double check valid lid mode
        public List<List<int>> ValidHingeAngleRangeList { get; set; } = new List<List<int>>();

        /// <summary>
        /// Override Object.Clone method
        /// </summary>
        /// <returns>new copy of object with same values</returns>
        public object Clone()
        {
            // ValidLidModeList and ValidHingeAngleRangeList are copied by reference, so changing
            // their contents through the clone also changes the source; the other settings are
            // independent.
            return new WakeFeatures
            {
                WOAEnabled = WOAEnabled,
                WakeOnLowBattery = WakeOnLowBattery,
                LowBatteryRemainingMinutesLimit = LowBatteryRemainingMinutesLimit,
                LowBatteryRemainingPercentageLimit = LowBatteryRemainingPercentageLimit,
                ExternalMonitor = ExternalMonitor,
                EnableWakeWithExternalMonitor = EnableWakeWithExternalMonitor,
                ValidLidModeList = ValidLidModeList,
                ValidHingeAngleRangeList = ValidHingeAngleRangeList
            };
        }
    }
}
