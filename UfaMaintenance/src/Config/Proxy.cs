/*
 * Holds proxy settings as strings. The enabled flag is also a string, the text "true" or "false",
 * not a bool. The constructor starts it disabled, with an empty host, port, user and key, so
 * serialization emits no nulls.
 */
using Newtonsoft.Json;

namespace dradaria.agent.UfaMaintenance.Config
{
    public class Proxy
    {
        public Proxy()
        {
            this.Host = string.Empty;
            this.User = string.Empty;
            this.Key = string.Empty;
            this.Port = string.Empty;
            this.Enabled = "false";
        }

        [JsonProperty(PropertyName = "enabled")]
        public string Enabled { get; set; }
        [JsonProperty(PropertyName = "host")]
        public string Host { get; set; }
        [JsonProperty(PropertyName = "port")]
        public string Port { get; set; }
        [JsonProperty(PropertyName = "user")]
        public string User { get; set; }
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }
    }
}
