/*
 * Carries the token, provisioning URL, guid and proxy that are serialized to JSON under lowercase
 * camel names and then Base64-encoded into the provisioning command line. The constructor gives
 * every field a non-null default.
 */
using System;
using Newtonsoft.Json;

namespace dradaria.agent.UfaMaintenance.Config
{
    public class ProvisionConfig
    {
        public ProvisionConfig()
        {
            this.Token = string.Empty;
            this.ProvisionConfigUrl = string.Empty;
            this.Guid = string.Empty;
            this.Proxy = new Proxy();
        }

        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "provisionConfigUrl")]
        public string ProvisionConfigUrl { get; set; }
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "proxy")]
        public Proxy Proxy { get; set; }
    }
}
