/*
 * Holds three PowerShell scripts for Microsoft 365 setup and hands each one out wrapped in a
 * ScriptData with its own id. The prepare script installs what the others rely on (the NuGet
 * provider, PowerShellGet and Microsoft.Graph). The device-code script signs a user in to Graph.
 * The create-app script registers an application, gives it a secret and grants it Graph
 * application permissions. The texts are raw literals with no interpolation holes, so PowerShell
 * receives them exactly as written.
 */
using welvanix.core.framework.constants.scripting;
using welvanix.core.framework.data.scripting;
namespace welvanix.technologies.m365.scripts
{
	public static class Microsoft365Scripts
	{
		/// <summary>
		/// Each install step runs only when its check finds nothing, so the script can be run
		/// again. The execution policy change is scoped to the process and does not persist.
		/// </summary>
		private static readonly string prepareContent = $$"""
			Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force

			if (-Not (Get-PackageProvider -Name NuGet -Force))
			{
			   if (-Not (Find-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201))
			   {
			      Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Scope CurrentUser -Force   }
			}

			Set-PSRepository -Name "PSGallery" -InstallationPolicy Trusted
			if (-Not (Get-Module -ListAvailable -Name PowerShellGet))
			{
			    Install-Module PowerShellGet -Scope CurrentUser}

			if (-Not (Get-Module -ListAvailable -Name Microsoft.Graph))
			{
			    Install-Module Microsoft.Graph -Scope CurrentUser
			}

			""";

		private static readonly string deviceCodeContent = $$"""
			Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force
			Connect-MgGraph -UseDeviceCode -ContextScope CurrentUser -NoWelcome -Scopes AppRoleAssignment.ReadWrite.All, Application.ReadWrite.All, Organization.Read.All
			""";

		/// <summary>
		/// $caroConnectorAppName and $graphPermissionIds must already be set, since the script
		/// never assigns them. Any earlier Graph session is dropped first, with errors ignored. The
		/// secret is valid for three years from now. Results are written as "Key: value" lines, and
		/// a permission id not found in the Graph list is reported as "permission name not found".
		/// </summary>
		private static readonly string createAppContent = $$"""
			Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force

			try
			{
			  Disconnect-MgGraph
			}
			catch
			{
			  #do nothing
			}

			Connect-MgGraph -Scopes AppRoleAssignment.ReadWrite.All, Application.ReadWrite.All, Organization.Read.All -NoWelcome -ContextScope Process

			$organization = Get-MgOrganization

			"Tenant: $($organization.Id)"
			$app = New-MgApplication -DisplayName $caroConnectorAppName

			$startDate = Get-Date

			$endDate = $startDate.AddYears(3)

			$passwordCred = @{
			   displayName = 'CARO M365 Secret'
			   startDateTime = $startDate
			   endDateTime = $endDate
			}

			$appCredential = Add-MgApplicationPassword -ApplicationId $app.id -PasswordCredential $passwordCred

			$graphSpId = $(Get-MgServicePrincipal -Filter "appId eq '00000003-0000-0000-c000-000000000000'").Id

			$sp = New-MgServicePrincipal -AppId $app.appId

			$allPermissions = Find-MgGraphPermission -PermissionType Application

			foreach($graphPermissionId in $graphPermissionIds)
			{
			    $roleAssignment = New-MgServicePrincipalAppRoleAssignment -ServicePrincipalId $sp.Id -PrincipalId $sp.Id -AppRoleId $graphPermissionId -ResourceId $graphSpId

			    $roleDisplayName = "permission name not found"

			    foreach($permission in $allPermissions)
			    {
			        if($permission.Id -eq $roleAssignment.AppRoleId)
			        {
			            $roleDisplayName = $permission.Name
			        }
			    }

			    "GrantedAppPermission: $($roleDisplayName)"
			}

			"AppId: $($app.AppId)"
			"ClientSecret: $($appCredential.SecretText)"
			""";

		/// <summary>
		/// Each of these properties builds a new ScriptData on every read, so changing a returned
		/// object does not affect later reads.
		/// </summary>
		public static ScriptData PreparePowershellModules => new ScriptData
		{
			Id = "script.microsoft365.preparePowershell.InstallModules",
			Type = 1,
			InitialScriptExecutionEnvironment = [],
			ScriptText = prepareContent
		};

		public static ScriptData DeviceCodeAuthentication => new ScriptData
		{
       		Id = "script.microsoft365.deviceCode.Authentication",
     		Type = 1,
     		InitialScriptExecutionEnvironment = [],
        	ScriptText = deviceCodeContent
		};

		public static ScriptData CreateAppAndGrantPermissions => new ScriptData
		{
			Id = "script.microsoft365.createApplication.adminConsent",
			Type = 1,
			InitialScriptExecutionEnvironment = [],
			ScriptText = createAppContent
		};
	}
}
