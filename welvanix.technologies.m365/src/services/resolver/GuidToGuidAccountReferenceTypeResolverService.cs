/*
 * Resolves a GUID account reference by asking each cached Graph service for a user with that id
 * and returning the first hit, tagged with that service's claim id.
 */
using System;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;
using welvanix.technologies.m365.interfaces;
namespace welvanix.technologies.m365.services.resolver
{
	public sealed class GuidToGuidAccountReferenceTypeResolverService : EntraIdAccountReferenceTypeResolverServiceBase
	{
		/** properties **************************************************/
		public override int SourceAccountReferenceType => 0;
		public override int DestinationAccountReferenceType => 1;


		/** methods *****************************************************/
		protected override string GetName() => "guid-to-guid";

		protected override AccountReferenceData ResolveInternal(AccountReferenceData accountReference)
		{
			// Input that is not a GUID skips the lookups and ends in the ArgumentException below,
			// as does a GUID that no service resolves. Services are tried in dictionary
			// enumeration order.
			if(Guid.TryParse(accountReference.Id, out Guid _))
			{
				foreach(var m365Service in graphServiceCache)
				{
					var resolvedGuid = m365Service.Value.GetUser(accountReference.Id).Id;

					if(resolvedGuid is not null)
					{
						return new AccountReferenceData
						{
							Id = resolvedGuid,
							ClaimId = m365Service.Key,
							Type = 2
						};
					}
				}
			}

			throw new ArgumentException($"unable to resolve account '{accountReference}'");
		}
	}
}
