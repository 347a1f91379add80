using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using com.intel.context.providers.battery;
using com.intel.context.providers.customwin7;
using com.intel.context.providers.device.backlight;
using com.intel.context.providers.displayInformation;
using com.intel.context.providers.hinge;
using com.intel.context.providers.humanapproach;
using com.intel.context.providers.lid;
using com.intel.context.providers.power.request;
using com.intel.context.providers.proximity;
using com.intel.context.providers.user.interaction;
using com.intel.context.providers.voip;

namespace com.intel.context.item
{
    /// <summary>
    /// Enumeration of all suported reasoned states
    /// </summary>
    public sealed class ContextType
    {
        /// <summary>
        /// Every known type, found by reflection plus any built on demand by the From methods.
        /// </summary>
        private static HashSet<ContextType> _declaredTypes;

        /// <summary>
        /// Returns Voip item type
        /// </summary>
        public static ContextType VOIP = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:voip",
            ShortName = "Voip",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(VOIPItem),
            OptionsClass = typeof(VOIPOptions),
            ProviderClass = typeof(VOIPProvider)
        };

        /// <summary>
        /// Returns Proximity item type
        /// </summary>
        public static ContextType PROXIMITY = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:proximity",
            ShortName = "Proximity",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(ProximityItem),
            OptionsClass = typeof(ProximityOptions),
            ProviderClass = typeof(ProximityProvider)
        };

        /// <summary>
        /// Returns Battery item type
        /// </summary>
        public static ContextType BATTERY = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:battery",
            ShortName = "Battery",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(Battery),
            OptionsClass = typeof(BatteryOptions),
            ProviderClass = typeof(BatteryProvider)
        };

        /// <summary>
        /// Returns DeviceBacklight item type
        /// </summary>
        public static ContextType DEVICE_BACKLIGHT = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:backlight",
            ShortName = "DeviceBacklight",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(DeviceBacklightItem),
            OptionsClass = typeof(DeviceBacklightOptions),
            ProviderClass = typeof(DeviceBacklightProvider)
        };

        /// <summary>
        /// Returns DisplayInformation item type
        /// </summary>
        public static ContextType DISPLAY_INFORMATION = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:displayinformation",
            ShortName = "DisplayInformation",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(DisplayInformationItem),
            ProviderClass = typeof(DisplayInformationProvider)
        };

        /// <summary>
        /// Returns Lid item type
        /// </summary>
        public static ContextType LID = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:lid",
            ShortName = "Lid",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(LidItem),
            OptionsClass = typeof(CustomSensorWin7Options),
            ProviderClass = typeof(LidProvider)
        };

        /// <summary>
        /// Returns Hinge item type
        /// </summary>
        public static ContextType HINGE = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:hinge",
            ShortName = "Hinge",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(HingeItem),
            OptionsClass = typeof(CustomSensorWin7Options),
            ProviderClass = typeof(HingeProvider)
        };

        /// <summary>
        /// Returns HumanApproach item type
        /// </summary>
        public static ContextType HUMAN_APPROACH = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:humanapproach",
            ShortName = "HumanApproach",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(HumanApproachItem),
            OptionsClass = typeof(CustomSensorWin7Options),
            ProviderClass = typeof(HumanApproachProvider)
        };

        /// <summary>
        /// Returns UserInteraction item type
        /// </summary>
        public static ContextType USER_INTERACTION = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:user:interaction",
            ShortName = "UserInteraction",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(UserInteractionItem),
            ProviderClass = typeof(UserInteractionProvider)
        };

        /// <summary>
        /// Returns PowerRequest item type
        /// </summary>
        public static ContextType POWER_REQUEST = new ContextType()
        {
            Identifier = "urn:x-intel:context:type:device:powerrequest",
            ShortName = "PowerRequest",
            IsStateItem = true,
            IsCloudItem = false,
            ItemClass = typeof(PowerRequestItem),
            OptionsClass = typeof(PowerRequestOptions),
            ProviderClass = typeof(PowerRequestProvider)
        };

        /// <summary>
        /// String version of the context type identifier
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Legacy shortname (will be deprecated in the future)
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// Is it a state item (soon to be deprecated)
        /// </summary>
        public bool IsStateItem { get; set; }

        /// <summary>
        /// Is it a cloud based item, processed by a cloud based reasoner (soon to be deprecated)
        /// </summary>
        public bool IsCloudItem { get; set; }

        /// <summary>
        /// Is Simulated (less relevant soon)
        /// </summary>
        public bool IsSimulated { get; set; }

        public Type ItemClass { get; set; }

        public Type OptionsClass { get; set; }

        private Type ProviderClass { get; set; }

        /// <summary>
        /// All context types rely on the same ContextType class.
        /// The way registration is made is to find all the declared types in ContextType that are of type ContextType
        /// </summary>
        static ContextType()
        {

            // Only public static fields of type ContextType count, so adding a type means adding
            // such a field.
            _declaredTypes = new HashSet<ContextType>(from rule in typeof(ContextType).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static)
                                                      where rule.FieldType == typeof(ContextType)
                                                      select (ContextType)rule.GetValue(null));
        }

        public override string ToString()
        {
            return Identifier;
        }

        /// <summary>
        /// Try to resolve the declared context type from an urn string version
        /// </summary>
        /// <param name="urn"></param>
        /// <returns></returns>
        public static ContextType FromIdentifier(String urn)
        {
            // An unknown urn yields a new type that stays in the set, so later lookups return the
            // same object; it has no ProviderClass.
            ContextType type = _declaredTypes.FirstOrDefault(declared => declared.Identifier.Equals(urn));

            if (type == null)
            {
                type = new ContextType()
                {
                    Identifier = urn,
                    ShortName = "unknown",
                    IsCloudItem = false,
                    IsStateItem = false
                };

                _declaredTypes.Add(type);
            }

            return type;
        }

        public static ContextType FromShortName(String shortName)
        {
            // Case-insensitive match. Unknown names create a type whose Identifier is the literal
            // "identifier", which every such type shares.
            ContextType type = _declaredTypes.FirstOrDefault(declared => declared.ShortName.Equals(shortName, StringComparison.OrdinalIgnoreCase));

            if (type == null)
            {
                type = new ContextType()
                {
                    Identifier = "identifier",
                    ShortName = shortName,
                    IsCloudItem = false,
                    IsStateItem = false
                };

                _declaredTypes.Add(type);
            }

            return type;
        }

        /// <summary>
        /// Returns all declared context types
        /// </summary>
        /// <returns></returns>
        public static ContextType[] Values()
        {
            // Takes all public fields; a non-static field would throw inside the loop, and a
            // static field of another type would fail the cast.
            FieldInfo[] fields = typeof(ContextType).GetFields();
            ContextType[] enums = new ContextType[fields.Length];

            int i = 0;
            foreach (var fieldInfo in fields)
            {
                try
                {
                    enums[i] = (ContextType)fieldInfo.GetValue(null);
                    i++;
                }
                catch (Exception)
                { throw new Exception("Error getting context type"); }
            }

            return enums;
        }

        internal Type GetProviderType()
        {
            return ProviderClass;
        }
    }
}
