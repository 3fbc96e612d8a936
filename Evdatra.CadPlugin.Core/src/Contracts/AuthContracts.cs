using Newtonsoft.Json;

namespace Evdatra.CadPlugin.Core.Contracts
{
    public sealed class AuthUser
    {
        [JsonProperty("username")]
        public string Username { get; set; } = string.Empty;
    }

    public sealed class AuthLoginRequest
    {
        [JsonProperty("login")]
        public string Login { get; set; } = string.Empty;

        [JsonProperty("password")]
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// The refresh route answers with the same shape, so one type serves login and refresh.
    /// </summary>
    public sealed class AuthLoginResponse
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonProperty("user")]
        public AuthUser User { get; set; }
    }
}
