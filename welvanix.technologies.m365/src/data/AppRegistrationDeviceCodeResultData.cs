/*
 * Holds the JSON response of an OAuth device code request, mapped from its snake_case field names.
 * It carries either the codes to show and poll with, or error and error_description.
 */
using welvanix.core.framework.attributes;
using Newtonsoft.Json;

namespace welvanix.technologies.m365.data;

//Data from graph API
[PocoClass]
public sealed class AppRegistrationDeviceCodeResultData
{
    [JsonProperty("user_code")]
    public string UserCode { get; set; }
    
    [JsonProperty("device_code")]
    public string DeviceCode { get; set; }
    
    [JsonProperty("verification_uri")]
    public string VerificationUri { get; set; }
    
    /// <summary>
    /// ExpiresIn and Interval are in seconds, as the OAuth device flow defines them.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
    
    [JsonProperty("interval")]
    public int Interval { get; set; }
    
    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }
    
    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }
}
