/*
 * Payload for the config-update command: a provisioning URL and a proxy, which default to empty
 * and to a disabled proxy before serialization.
 */
using Newtonsoft.Json;

namespace dradaria.agent.UfaMaintenance.Config
{
    public class UpdateConfig
    {
        public UpdateConfig()
        {
            this.ProvisionConfigUrl = string.Empty;
            this.Proxy = new Proxy();
        }

        [JsonProperty(PropertyName = "provisionConfigUrl")]
        public string ProvisionConfigUrl { get; set; }
        [JsonProperty(PropertyName = "proxy")]
        public Proxy Proxy { get; set; }
    }
}
