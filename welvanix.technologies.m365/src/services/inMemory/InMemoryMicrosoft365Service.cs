/*
 * Serves Microsoft 365 connections from one shared in-memory Graph data set instead of a real
 * tenant. Every authorization and resource-connection request returns a new
 * InMemoryMicrosoftGraphService over that same data object, whatever credential, tenant or secret
 * it names, so changes made through one are seen by all.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services.entraId;
using welvanix.technologies.m365.services.teams;
using System;

namespace welvanix.technologies.m365.services.inMemory;

public sealed class InMemoryMicrosoft365Service : Service, IMicrosoft365
{
	private readonly InMemoryGraphData data;
	private readonly InMemoryMicrosoftGraphService graphService;
	private readonly EntraIdResourceService resourceService;

	public InMemoryMicrosoft365Service(InMemoryGraphData data, Action<int, int>? showProgress = default)
	{
		this.data = data;
		graphService = new InMemoryMicrosoftGraphService(data);
		resourceService = new EntraIdResourceService(graphService);
    }

	/// <summary>
	/// The credential id is not read; each call wraps a fresh graph service over the shared data.
	/// </summary>
	public EntraIdResourceService GetEntraIdResourceConnection(int loginCredentialId)
		=> new(new InMemoryMicrosoftGraphService(data));

	public TeamsResourceService GetTeamsResourceConnection(int loginCredentialId)
		=> new(new InMemoryMicrosoftGraphService(data));

    public IMicrosoftGraph Authorize(int loginCredentialId)
        => new InMemoryMicrosoftGraphService(data);

    public IMicrosoftGraph Authorize(LoginCredentialData loginCredentialData)
        => new InMemoryMicrosoftGraphService(data);

    public IMicrosoftGraph Authorize(string tenant, string appId, string clientSecret)
		=> new InMemoryMicrosoftGraphService(data);
}
