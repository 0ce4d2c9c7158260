/*
 * Registers a new application in a Microsoft 365 tenant through Microsoft Graph and grants it app
 * roles, using an admin sign-in that starts with a device code. GetDeviceCodeForAppRegistration
 * begins the device-code flow. The caller then passes the device code, or a user name and
 * password, in the request to CreateAppAndGrantPermissionsViaGraphApi, which exchanges it for an
 * access token. That token authorizes each Graph call in turn: look up a service principal, create
 * the application, add a client secret, create the app's own service principal, then assign each
 * role. The three private helpers each send one synchronous HTTP request and deserialize the JSON
 * body into the requested type with Newtonsoft.Json.
 */
using System.Net.Http;
using welvanix.technologies.m365.data;
using welvanix.technologies.m365.interfaces;
using welvanix.core.framework.services;
using welvanix.core.framework.attributes;

namespace welvanix.technologies.m365.services;

public sealed class Microsoft365AdminService : Service, IMicrosoft365Admin
{
    public const string ServiceName = "welvanix.m365.admin.service";
    public const string TenantPrefix = "Tenant: ";
    public const string GrantedAppPermissionPrefix = "GrantedAppPermission: ";
    public const string AppIdPrefix = "AppId: ";
    public const string ClientSecretPrefix = "ClientSecret: ";

    /// <summary>
    /// Used only when the request has no application name; a new GUID is appended, so each default
    /// name differs.
    /// </summary>
    public const string DefaultCaroM365ConnectorAppNamePrefix = "CARO M365 Connector ";

    /// <summary>
    /// Posts the client id and scopes to the tenant's devicecode endpoint and returns the
    /// deserialized reply unchanged unless its Error field is set.
    /// </summary>
    public AppRegistrationDeviceCodeResultData GetDeviceCodeForAppRegistration(string tenant)
    {
        base.LogDebug($"Requesting device code for tenant: {tenant}");
        var url = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/devicecode";

        const string clientId = "YOUR_CLIENT_ID";
        // Space-separated delegated Graph permissions; CreateAppAndGrantPermissionsViaGraphApi
        // sends the same string when exchanging the code for a token.
        const string scope = "AppRoleAssignment.ReadWrite.All Application.ReadWrite.All Organization.Read.All";

        var postData = new List<KeyValuePair<string, string>>
        {
            new("client_id", clientId),
            new("scope", scope)
        };

        var jsonResult = postFormUrlEncoded<AppRegistrationDeviceCodeResultData>(url, postData);

        // postFormUrlEncoded does not look at the HTTP status, so an error is detected only
        // through the Error field of the body and is rethrown as "error: description".
        if (!string.IsNullOrEmpty(jsonResult.Error))
            throw new Exception(
                $"{jsonResult.Error}: {jsonResult.ErrorDescription}");

        return jsonResult;
    }

    /// <summary>
    /// permissionIds are app role ids; the result carries the new app id, its client secret, the
    /// names of the roles that were assigned, the tenant and the display name.
    /// </summary>
    public AppRegistrationResultData CreateAppAndGrantPermissionsViaGraphApi(
        AppRegistrationRequestData createAppContextData, string[] permissionIds = null)
    {
        LogDebug(
            $"Registering new app: {createAppContextData.ApplicationName} on tenant {createAppContextData.Tenant}");

        // A null or empty name becomes the default prefix plus a new GUID.
        var applicationName = string.IsNullOrEmpty(createAppContextData.ApplicationName)
            ? $"{DefaultCaroM365ConnectorAppNamePrefix}{Guid.NewGuid()}"
            : createAppContextData.ApplicationName;

        // The defaults apply only when the caller passes null; an empty array is kept, so no role
        // is assigned and the granted list is empty.
        permissionIds ??=
            MicrosoftGraphService.GetRequiredAppRoleIds(createAppContextData.ReadOnlyPermissions);

        var tenant = createAppContextData.Tenant;
        var url = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token";

        const string clientId = "YOUR_CLIENT_ID";
        const string scope = "AppRoleAssignment.ReadWrite.All Application.ReadWrite.All Organization.Read.All";

        var postData = new List<KeyValuePair<string, string>>
        {
            new("client_id", clientId),
            new("scope", scope)
        };
        // A device code selects the device-code grant. Without one, the request falls back to the
        // password grant with UserName and Password.
        if (!string.IsNullOrEmpty(createAppContextData.DeviceCode))
        {
            postData.Add(new KeyValuePair<string, string>("grant_type",
                "urn:ietf:params:oauth:grant-type:device_code"));
            postData.Add(new KeyValuePair<string, string>("device_code",
                createAppContextData.DeviceCode));
        }
        else
        {
            postData.Add(new KeyValuePair<string, string>("grant_type", "password"));
            postData.Add(new KeyValuePair<string, string>("username",
                createAppContextData.UserName));
            postData.Add(new KeyValuePair<string, string>("password",
                createAppContextData.Password));
        }

        var jsonResult = postFormUrlEncoded<AuthorizationTokenResultData>(url, postData);

        // With the device-code grant, the endpoint answers with an error until the user has
        // finished signing in, and that error is thrown here.
        if (!string.IsNullOrEmpty(jsonResult.Error))
            throw new Exception(
                $"{jsonResult.Error}: {jsonResult.ErrorDescription}");

        // Delegated token of the signed-in admin; every Graph request below is sent with it.
        var accessToken = jsonResult.AccessToken;

        // Service principal looked up by a fixed appId; its object Id becomes the resourceId of
        // each role assignment below.
        var graphAppData =
            get<Microsoft.Graph.Models.ServicePrincipal>(
                "https://graph.microsoft.com/v1.0/servicePrincipals(appId='00000003-0000-0000-c000-000000000000')",
                accessToken);

        var graphAppObjectId = graphAppData.Id;

        var regUrl = "https://graph.microsoft.com/v1.0/applications";
        // Graph returns both an object Id, which later URLs address, and an AppId, which the new
        // service principal and the caller use.
        var response = postJson<Microsoft.Graph.Models.Application>(regUrl, new
        {
            displayName = applicationName
        }, accessToken);

        var appRegObjectId = response.Id;
        var appRegAppId = response.AppId;
        var appRegName = response.DisplayName;

        var pwdUrl = $"https://graph.microsoft.com/v1.0/applications/{appRegObjectId}/addPassword";
        var secretMessage = new { passwordCredential = new { displayName = "CARO M365 Connector App Secret" } };
        // The secret text is taken straight from the addPassword reply and returned to the caller
        // in ClientSecret.
        var clientSecretToken =
            postJson<Microsoft.Graph.Models.PasswordCredential>(pwdUrl, secretMessage, accessToken).SecretText;

        // Role assignments are made on a service principal, not on the application object, so one
        // is created for the new AppId first.
        var servicePrincipalResponse = postJson<Microsoft.Graph.Models.ServicePrincipal>(
            "https://graph.microsoft.com/v1.0/servicePrincipals",
            new
            {
                appId = appRegAppId
            }, accessToken);

        var servicePrincipalRegAppObjectId = servicePrincipalResponse.Id;

        // Holds only the role ids whose assignment call returned without throwing.
        var grantedPermissions = new List<string>();
        var graphPermissionBaseUrl =
            $"https://graph.microsoft.com/v1.0/servicePrincipals/{servicePrincipalRegAppObjectId}/appRoleAssignments";

        // Each role is posted separately; an exception is logged and the loop moves on, so the
        // result can name fewer roles than were requested.
        foreach (var permissionId in permissionIds)
        {
            try
            {
                postJson<dynamic>(graphPermissionBaseUrl,
                    new
                    {
                        principalId = servicePrincipalRegAppObjectId,
                        resourceId = graphAppObjectId,
                        appRoleId = permissionId
                    }, accessToken);
                grantedPermissions.Add(permissionId);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        // The assigned ids are turned back into role names for the result.
        return new()
        {
            AppId = appRegAppId,
            ClientSecret = clientSecretToken,
            GrantedAppPermissions = MicrosoftGraphService.GetAppRoleNamesFromAppRoleIds(grantedPermissions),
            Tenant = tenant,
            ApplicationName = appRegName
        };
    }

    /// <summary>
    /// Creates a new HttpClient per call and blocks on Result; the body is deserialized whatever
    /// the status code.
    /// </summary>
    private static T postFormUrlEncoded<T>(string url,
        IEnumerable<KeyValuePair<string, string>> postData)
    {
        using var httpClient = new HttpClient();
        using var content = new FormUrlEncodedContent(postData);
        // Clearing and re-adding the headers leaves exactly one Content-Type header on the form
        // body.
        content.Headers.Clear();
        content.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
        var response = httpClient.PostAsync(url, content).Result;
        var jsonResultStr = response.Content.ReadAsStringAsync().Result;

        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonResultStr);
    }

    /// <summary>
    /// Sends a GET with the bearer token and deserializes the body into T.
    /// </summary>
    private static T get<T>(string url, string accessToken)
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        var response = httpClient.GetAsync(url).Result;
        var jsonResultStr = response.Content.ReadAsStringAsync().Result;

        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonResultStr);
    }

    /// <summary>
    /// postData is serialized with its property names as written, which is why callers name them in
    /// Graph's camelCase.
    /// </summary>
    private static T postJson<T>(string url, dynamic postData, string accessToken)
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        using var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(postData),
            System.Text.Encoding.UTF8, "application/json");
        // StringContent adds a charset parameter; clearing and re-adding leaves a plain
        // application/json header.
        content.Headers.Clear();
        content.Headers.Add("Content-Type", "application/json");
        var response = httpClient.PostAsync(url, content).Result;
        var jsonResultStr = response.Content.ReadAsStringAsync().Result;

        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonResultStr);
    }
}
