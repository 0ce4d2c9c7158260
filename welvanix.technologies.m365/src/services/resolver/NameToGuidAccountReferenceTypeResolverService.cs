/*
 * Resolves a mail address to an Entra ID user id by filtering each cached Graph service's users on
 * the mail attribute. The first service that returns a match supplies both the id and the claim
 * id.
 */
using System;
using System.Linq;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
namespace welvanix.technologies.m365.services.resolver
{
	public sealed class NameToGuidAccountReferenceTypeResolverService : EntraIdAccountReferenceTypeResolverServiceBase
	{
		/** properties **************************************************/
		public override int SourceAccountReferenceType => 0;

		public override int DestinationAccountReferenceType => 1;


		/** methods *****************************************************/
		protected override string GetName() => "name-to-guid";

		protected override AccountReferenceData ResolveInternal(AccountReferenceData accountReference)
		{
			if(isMailAddress(accountReference.Id, out string domain))
			{
				foreach(var m365Service in graphServiceCache)
				{
					var resolvedId = m365Service.Value
						.GetUsers(configuration =>
						{
							configuration.QueryParameters.Filter = $"mail eq '{accountReference.Id.Replace("'", "''")}'";
						}).FirstOrDefault()?.Id;

					if(resolvedId is not null)
					{
						return new AccountReferenceData
						{
							Id = resolvedId,
							ClaimId = m365Service.Key,
							Type = 2
						};
					}
				}
			}

			throw new ArgumentException($"unable to resolve account '{accountReference}'");
		}

		private bool isMailAddress(string text, out string domain)
		{
			domain = "";

			var parts = text.Split('@');

			if(parts.Length != 2)
			{
				return false;
			}

			domain = parts[1];

			return parts[1].Contains(".");
		}
	}
}
