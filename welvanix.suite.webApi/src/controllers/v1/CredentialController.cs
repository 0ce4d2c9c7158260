/*
 * Manages stored login credentials tied to account references and starts Entra ID app
 * registrations, with each action handing its work to a feature fetched from serviceManager.
 * Passwords arrive encrypted. They are decrypted through ICertificates into a SecureString inside
 * PasswordData, and can be proven by impersonating the account before ICredentialStorage saves
 * them. Read actions copy only account reference, display name and properties into new
 * LoginCredentialData objects, so no password goes into those responses. Update actions read a
 * credential, change one field and write it back through AddOrUpdateCredential, and every action
 * turns an unexpected exception into a logged HTTP 500.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.security;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.data;
using welvanix.technologies.m365.data;
using welvanix.technologies.m365.interfaces;

namespace welvanix.suite.webApi.controllers.v1
{
	/// <summary>
	/// Every credential action carries the /configuration/credentialManagement role path, while the
	/// two app registration actions at the end use /configuration/systems instead.
	/// </summary>
	[RoutePrefix("api/v1")]
	public sealed class CredentialController : BaseApiController
	{
		/// <summary>
		/// Sets a credential of an account reference.
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="credentialDefinition">The credential definition</param>
		/// <param name="checkCredential">Indicates if the credential should be checked</param>
		/// <param name="forceWrite">Indicates if the credential should be written even if the e.g. password belonging to the credential is wrong.</param>
		[Route("credentials")]
		[ResponseType(typeof(int))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpPut]
		public IHttpActionResult SetCredential([FromUri] Guid sessionId, [FromBody] LoginCredentialDefinitionData credentialDefinition, [FromUri] bool checkCredential = false, [FromUri] bool forceWrite = false)
		{
			try
			{
				// The same ICertificates instance decrypts the incoming password and is handed to
				// PasswordData along with the resulting SecureString.
				var cert = serviceManager.GetFeature<ICertificates>();

				// A null or empty EncryptedPassword leaves password null, which skips the check
				// below and stores the credential without a password; a decrypt failure here sits
				// outside the inner try, so it ends as 500 rather than 400.
				var password = !string.IsNullOrEmpty(credentialDefinition.EncryptedPassword) ? new PasswordData(cert, cert.Decrypt(credentialDefinition.EncryptedPassword, 6).ToSecureString()) : null;

				try
				{
					// The check runs only when a password was sent, the caller asked for it and
					// forceWrite is false; with forceWrite true the credential is stored without
					// any check.
					if (password != null && checkCredential && !forceWrite)
					{
						var ti = serviceManager?.GetFeature<IThreadImpersonation>();

						// A throwaway credential holding just the account reference and password,
						// built only for the impersonation attempt and never passed to storage.
						var credentialData = new LoginCredentialData()
						{
							AccountReferenceId = credentialDefinition.AccountReferenceId,
							AccountReferenceType = credentialDefinition.AccountReferenceType,
							AccountReferenceClaim = credentialDefinition.AccountReferenceClaim,
							Password = password
						};
						// Impersonation is the proof: if it returns, the password worked and the
						// scope is disposed at once; if it throws, the catch below treats the
						// credential as wrong.
						using (ti.Impersonate(credentialData, 2, false, false, false))
						{
							serviceManager?.GetFeature<ILogger>()?.Info(GetType().Name, $"Test Credentials successful");
							Console.WriteLine();
						}
					}
				}
				catch (Exception)
				{
					// Any exception from the check lands here, including one raised when the
					// impersonation feature is not available, and it is reported as wrong
					// credentials.
					serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Wrong credentials or missing Interactive Login Rights");
					if (!forceWrite)
					{
						// Returning 400 here means nothing is written to credential storage.
						return BadRequest("Wrong Credentials");
					}
				}

				// The stored object is built afresh with display name and properties, and it
				// decrypts EncryptedPassword a second time instead of reusing password, so the
				// saved PasswordData is a separate instance from the one used for the check.
				var credentialId = serviceManager.GetFeature<ICredentialStorage>().AddOrUpdateCredential(new LoginCredentialData()
				{
					AccountReferenceId = credentialDefinition.AccountReferenceId,
					AccountReferenceType = credentialDefinition.AccountReferenceType,
					AccountReferenceClaim = credentialDefinition.AccountReferenceClaim,
					DisplayName = credentialDefinition.DisplayName,
					Properties = credentialDefinition.Properties,
					Password = !string.IsNullOrEmpty(credentialDefinition.EncryptedPassword) ? new PasswordData(cert, cert.Decrypt(credentialDefinition.EncryptedPassword, 6).ToSecureString()) : null
				});
				// The id comes from AddOrUpdateCredential, the same value the display-name and
				// properties actions compare against the requested id.
				return Ok(credentialId);
			}
			catch (Exception ex)
			{
				// Decryption and storage failures, and a null request body, end here as 500.
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while setting credential: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets the count of all credentials.
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		[Route("credentials/count")]
		[ResponseType(typeof(int))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpGet]
		public IHttpActionResult GetCredentialCount([FromUri] Guid sessionId)
		{
			try
			{
				var credentialCount = serviceManager.GetFeature<ICredentialStorage>().GetCredentialCount();

				return Ok(credentialCount);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting all credentials: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets the list of all credentials.
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		[Route("credentials/all")]
		[ResponseType(typeof(LoginCredentialData[]))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpGet]
		public IHttpActionResult GetAllCredentials([FromUri] Guid sessionId)
		{
			try
			{
				var credentials = serviceManager.GetFeature<ICredentialStorage>().GetCredentials();

				// The projection copies five fields and leaves Password unset, so the array
				// carries no passwords; an empty storage result gives an empty array.
				return Ok(credentials.Select(lc => new LoginCredentialData()
				{
					AccountReferenceId = lc.AccountReferenceId,
					AccountReferenceType = lc.AccountReferenceType,
					AccountReferenceClaim = lc.AccountReferenceClaim,
					DisplayName = lc.DisplayName,
					Properties = lc.Properties
				}).ToArray());
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting all credentials: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets a credential account reference.
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="userReferenceId">The userReferenceId</param>
		/// <param name="userReferenceType">The userReferenceType</param>
		/// <param name="userReferenceClaim">The userReferenceClaim</param>
		[Route("credentials")]
		[ResponseType(typeof(int))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpGet]
		public IHttpActionResult GetCredentialId([FromUri] Guid sessionId, [FromUri] string userReferenceId, [FromUri] int userReferenceType, [FromUri] string userReferenceClaim)
		{
			try
			{
				var credentialId = serviceManager.GetFeature<ICredentialStorage>().GetCredentialId(userReferenceId, userReferenceType, userReferenceClaim);

				// A negative id from storage means no match and maps to 404, while zero or above
				// is returned as the id; for example, -1 gives 404 and 0 gives 200 with 0.
				return credentialId < 0 ? NotFound() : Ok(credentialId);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting credential id: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets a credential account reference.
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="credentialId">The credential id</param>
		[Route("credentials/{credentialId}")]
		[ResponseType(typeof(LoginCredentialData))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpGet]
		public IHttpActionResult GetCredentialAccountReference([FromUri] Guid sessionId, [FromUri] int credentialId)
		{
			try
			{
				var credential = serviceManager.GetFeature<ICredentialStorage>().GetCredential(credentialId);

				// This is the same five-field copy as the list action, so the password is not
				// returned.
				return credential == null ? NotFound() : Ok(new LoginCredentialData()
				{
					AccountReferenceId = credential.AccountReferenceId,
					AccountReferenceType = credential.AccountReferenceType,
					AccountReferenceClaim = credential.AccountReferenceClaim,
					DisplayName = credential.DisplayName,
					Properties = credential.Properties
				});
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting credential account reference: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Sets a credential display name
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="credentialId">A valid credential id</param>
		/// <param name="displayName">A new display name</param>
		[Route("credentials/{credentialId}/display-name")]
		[ResponseType(typeof(bool))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpPost]
		public IHttpActionResult SetCredentialDisplayName([FromUri] Guid sessionId, [FromUri] int credentialId, [FromBody] string displayName)
		{
			try
			{
				var storage = serviceManager.GetFeature<ICredentialStorage>();

				var credential = storage.GetCredential(credentialId);
				// An unknown id answers 200 with false rather than 404, so callers have to check
				// the body.
				if (credential == null)
				{
					return Ok(false);
				}

				// This is a read-modify-write: only DisplayName changes, and the rest of the
				// object is written back as GetCredential returned it.
				credential.DisplayName = displayName;
				var result = storage.AddOrUpdateCredential(credential);

				// The result is true only if storage reports the same id back; for example,
				// credential 7 written back under id 7 gives true, and any other returned id gives
				// false.
				return Ok(result == credentialId);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while setting credential display name: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Sets a credential properties
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="credentialId">A valid credential id</param>
		/// <param name="properties">The new properties</param>
		[Route("credentials/{credentialId}/properties")]
		[ResponseType(typeof(bool))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpPost]
		public IHttpActionResult SetCredentialProperties([FromUri] Guid sessionId, [FromUri] int credentialId, [FromBody] object properties)
		{
			try
			{
				var storage = serviceManager.GetFeature<ICredentialStorage>();

				var credential = storage.GetCredential(credentialId);
				if (credential == null)
				{
					return Ok(false);
				}

				// The body is taken as an untyped object and assigned as it is, replacing the
				// previous Properties value completely.
				credential.Properties = properties;
				var result = storage.AddOrUpdateCredential(credential);

				return Ok(result == credentialId);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while setting credential properties: {ex}");
				return InternalServerError(ex);
			}
		}


		/// <summary>
		/// Deletes a credential
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="credentialId">A valid credential id</param>
		[Route("credentials/{credentialId}")]
		[ResponseType(typeof(bool))]
		[UserToken]
		[UserRoles("/configuration/credentialManagement")]
		[HttpDelete]
		public IHttpActionResult DeleteCredential([FromUri] Guid sessionId, [FromUri] int credentialId)
		{
			try
			{
				// No existence check comes before the delete, so the result is true whenever
				// DeleteCredential returns without throwing.
				serviceManager.GetFeature<ICredentialStorage>().DeleteCredential(credentialId);

				return Ok(true);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while deleting credential: {ex}");
				return InternalServerError(ex);
			}
		}


		/// <summary>
		/// Gets a device code for creating a new app registration in Entra ID
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="tenant">The tenant to get the device code for, onmicrosoft.com domain</param>
		[Route("credentials/app-registration-device-code")]
		[ResponseType(typeof(AppRegistrationDeviceCodeResultData))]
		[UserToken]
		[UserRoles("/configuration/systems")]
		[HttpPost]
		public IHttpActionResult GetDeviceCodeForAppRegistration([FromUri] Guid sessionId, [FromUri] string tenant)
		{
			try
			{
				// The tenant string goes to IMicrosoft365Admin without any checks here, and its
				// result is returned as it comes.
				var result = serviceManager.GetFeature<IMicrosoft365Admin>().GetDeviceCodeForAppRegistration(tenant);
				return Ok(result);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting device code for Entra ID app registration: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Creates a new app registration in Entra ID
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="createAppContextData">Context data for creating the app registration</param>
		[Route("credentials/app-registration")]
		[ResponseType(typeof(AppRegistrationResultData))]
		[UserToken]
		[UserRoles("/configuration/systems")]
		[HttpPost]
		public IHttpActionResult AppRegistration([FromUri] Guid sessionId, [FromBody] AppRegistrationRequestData createAppContextData)
		{
			try
			{
				// The request body is passed straight to CreateAppAndGrantPermissionsViaGraphApi
				// and its result returned; a null body is forwarded as null.
				var result = serviceManager.GetFeature<IMicrosoft365Admin>().CreateAppAndGrantPermissionsViaGraphApi(createAppContextData);
				return Ok(result);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while creating Entra ID app registration: {ex}");
				return InternalServerError(ex);
			}
		}

		
	}
}
