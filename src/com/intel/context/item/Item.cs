using System;
using System.Globalization;
using Newtonsoft.Json;
using System.Text;

namespace com.intel.context.item
{
    public class Item
    {
        [JsonProperty(PropertyName = "dateTime")]
        public String DateTimeString
        {
            get
            {
                // "+00:00" is appended without conversion, so DateTime must already hold UTC, as
                // the constructor sets it. The invariant culture keeps the ISO form on any machine.
                return DateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "+00:00";
            }

            // An offset in the string is converted to UTC, which the getter labels "+00:00".
            set { DateTime = System.DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal); }
        }

        [JsonProperty(PropertyName = "ms")]
        public long ms
        {
            // Milliseconds since 0001-01-01 from ticks, not Unix time; e.g. 20,000 ticks give 2
            // ms.
            get { return DateTime.Ticks / TimeSpan.TicksPerMillisecond; }
        }

        /// <summary>
        /// Returns the last update time of the Item
        /// </summary>
        [JsonIgnore]
        public DateTime DateTime { get; set; }

        /// <summary>
        /// A convenience method for the ContextType as string
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public String ContextTypeString
        {
            get
            {
                // Throws if ContextType is unset, as does ToString.
                return this.ContextType.Identifier;

            }
            set
            {
                // Deserialising an unknown urn registers it as a new ContextType.
                this.ContextType = ContextType.FromIdentifier(value);
            }
        }

        /// <summary>
        /// The ContextType of the Item
        /// </summary>
        [JsonIgnore]
        public ContextType ContextType { get; set; }

        /// <summary>
        /// Returns the RAW formatted JSON String representing the Item
        /// </summary>
        [JsonIgnore]
        public String RawValue { get; set; }

        /// <summary>
        /// Standard constructor
        /// Set's DateTime to current universal time
        /// </summary>
        public Item()
        {
            DateTime = System.DateTime.UtcNow;
        }


        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();

            
            strBuilder.Append("Type: " + ContextType.Identifier).Append("\n"); 
            strBuilder.Append("Last update: " + DateTimeString).Append("\n");
            

            return strBuilder.ToString();
        }
    }
}
