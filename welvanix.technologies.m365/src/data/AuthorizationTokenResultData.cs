/*
 * Holds a token endpoint JSON response: the access token or an error pair.
 */
using Newtonsoft.Json;

namespace welvanix.technologies.m365.data;

//Data from Graph API
public sealed class AuthorizationTokenResultData
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("error")] 
    public string Error { get; set; }
    
    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }
    
    /// <summary>
    /// Validity depends only on Error. An empty access token with no error still counts as valid.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(Error);
}
