using System;
using System.Collections.Generic;

namespace ContextService
{
    /// <summary>
    /// Define a class containing the client application's features (settings).
    /// </summary>
    internal class AppFeatures : ICloneable
    {
        // tag : EnabledEvents ; Type : List<String> ; Default : ["WalkAwayLock", "WakeOnApproach", "ExternalMonitor", "ProximityDistance"] ; Description : Events dispatched to the client application
        public List<string> EnabledEvents { get; set; } = new List<string> { "WalkAwayLock", "WakeOnApproach", "ExternalMonitor", "ProximityDistance" };

        // tag : MonitorApp ; Type : Boolean ; Default : false ; Description : Sensing runs only while the client application is installed
        public bool MonitorApp { get; set; }

        // tag : AppName ; Type : String ; Default : ContextApp ; Description : Package name of the client application
        public string AppName { get; set; } = "ContextApp";

        /// <summary>
        /// EnabledEvents is copied, so changing the clone's list leaves the source unchanged.
        /// </summary>
        public object Clone()
        {
            return new AppFeatures
            {
                EnabledEvents = new List<string>(EnabledEvents),
                MonitorApp = MonitorApp,
                AppName = AppName
            };
        }
    }
}
