/*
 * Represents a city read from JSON, whose Alias falls back to Name when no alias is set.
 */
using System;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Город
    /// </summary>
    public class City
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Псевдоним
        /// </summary>        
        [JsonProperty(PropertyName = "alias")]
        private string alias { get; set; }

        /// <summary>
        /// Псевдоним
        /// </summary>        
        [JsonIgnore()]
        public string Alias
        {
            get
            {
                // Returns the private alias unless UtilShared.IsNull treats it as unset, otherwise
                // Name.
                if (!UtilShared.IsNull(alias))
                    return alias;
                return Name;
            }
            set
            {
                // Alias is JsonIgnore, so a value set here reaches JSON only through the private
                // alias mapped to "alias".
                alias = value;
            }
        }


        /// <summary>
        /// Область
        /// </summary>        
        [JsonProperty(PropertyName = "region")]
        public string Region { get; set; }
    }
}
