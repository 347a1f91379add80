namespace com.intel.context.providers
{
    /// <summary>
    /// Options every provider accepts; the typed options of each context type derive from it.
    /// </summary>
    public class ProviderOptions : IProviderOptions
    {
        public SensingType SensingType { get; set; }

        public bool LocalStorage { get; set; }

        public bool CloudStorage { get; set; }

        public string InputScenarioFile { get; set; }

        /// <summary>
        /// Milliseconds between two readings of the device.
        /// </summary>
        public int ReportInterval { get; set; } = 1000;

        public SensingType GetSensingType()
        {
            return SensingType;
        }

        public void SetSensingType(SensingType sensingType)
        {
            SensingType = sensingType;
        }

        public void SetDefaultOptions()
        {
            SensingType = SensingType.EVENT_BASED;
            LocalStorage = false;
            CloudStorage = false;
            InputScenarioFile = null;
        }
    }
}
