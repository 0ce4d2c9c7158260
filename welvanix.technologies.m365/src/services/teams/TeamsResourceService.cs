/*
 * Turns a Graph connection into a scanner for Microsoft Teams. A tenant URI lists its teams, a
 * team URI lists its channels, and each level is filled into resource data and given a type. Child
 * URIs are built by appending "/" and the Graph id to the parent URI, so the URI checks decide
 * where a scan resource sits. Failures to resolve an object are stored on the scan resource rather
 * than thrown.
 */
using System;
using System.Linq;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.extensions;
namespace welvanix.technologies.m365.services.teams
{
    public sealed class TeamsResourceService : HasGraphService
    {
	    public TeamsResourceService(IDisposable graphService) : base(graphService)
	    {
	    }

	    /// <summary>
	    /// Accepts only an object that already is a TeamsResourceService; anything else throws.
	    /// </summary>
	    public static TeamsResourceService FromResourceConnection(IDisposable resourceConnection)
	    {
			if(resourceConnection is TeamsResourceService resourceService)
			{
				return resourceService;
			}

		    throw new Exception($"resourceConnection object of type '{resourceConnection.GetType()}' can not be cast into '{nameof(TeamsResourceService)}'");
	    }

		public void InitializeScanResource(ScanResourceData scanResource)
		{
			if(!scanResource.Uri.IsTeamsObjectUri(out string teamId))
			{
				return;
			}

			try
			{
				scanResource.NativeObject = GraphService.GetTeam(teamId);
			}
			catch(Exception ex)
			{
				// The exception becomes the NativeObject, so the scan goes on, and FillResource
				// then falls back to the URI as the name.
				scanResource.NativeObject = new Exception($"Unable to resolve scanResource.Uri '{scanResource.Uri}'", ex);
			}
		}

		public ScanResourceData[] GetChildrenObjects(ScanResourceData scanResource)
		{
			if(scanResource.Uri.IsTenantUri())
			{
				return GraphService.GetTeams()
					.Select(team => new ScanResourceData
					{
						NativeObject = team,
						Uri = $"{scanResource.Uri}{'/'}{team.Id}",
						Depth = scanResource.Depth+1,
						SiteId = scanResource.SiteId,
						IsFolder = true
					})
					.ToArray();
			}

			// Tested after the tenant check. Channels are leaves, and any other URI gets an empty
			// array.
			if(scanResource.Uri.IsTeamsObjectUri(out string teamId))
			{
				return GraphService.GetTeamChannels(teamId)
					.Select(channel => new ScanResourceData
					{
						NativeObject = channel,
						Uri = $"{scanResource.Uri}{'/'}{channel.Id}",
						Depth = scanResource.Depth+1,
						SiteId = scanResource.SiteId,
						IsFolder = false
					})
					.ToArray();
			}

			return [];
		}

		public void FillResource(ref ResourceData resource, ScanResourceData scanResource)
		{
			resource.Uri = scanResource.Uri;
			resource.Properties = [];

			if(scanResource.Uri.IsTenantUri())
			{
				resource.Name = scanResource.Uri;
				resource.Properties = resource.Properties
					.Concat([
						new PropertyData{
							Name = "uri",
							Values = [scanResource.Uri]
						}
					])
					.ToArray();
			}
			else
			{
				// Channels and failed lookups are not Team objects, so they are named by their
				// URI.
				resource.Name = (scanResource.NativeObject as Microsoft.Graph.Models.Team)?.DisplayName ?? scanResource.Uri;
			}

			resource.RemoveEmptyPropertyData();
		}

		public int GetObjectType(ScanResourceData scanResource)
		{
			if(scanResource.Uri.IsTenantUri())
			{
				return 1073741825;
			}

			return 536871424;
		}

		/// <summary>
		/// Describes the single "uri" property that FillResource adds for tenant resources.
		/// </summary>
		public PropertyConfigurationData[] GetPropertyConfigurationData()
		{
			return [
				new PropertyConfigurationData
				{
					DisplayName = "Uri",
					Name = "uri",
					DataType = 3,
					IsReadOnly = true,
					IsSingleValue = true,
					TechnologyId = 5,
					IsHidden = false
				}
			];
		}
    }
}
