/*
 * Translates a domain name between its NetBIOS form and its DNS form by querying the partitions
 * container of every known domain over LDAP in parallel. Each direction has its own
 * case-insensitive cache, keyed by the name passed in. Only non-null results are cached, so a
 * failed lookup is tried again on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.constants.services;
using Thread = System.Threading.Thread;

namespace welvanix.core.framework.services.environment;

public sealed class DomainNameTranslationService : Service, IDomainNameTranslation, IFeature
{
	private readonly ConcurrentDictionary<string, string> fqdnNetBios = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, string> netBiosFqdn = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	[InjectedService(RunLevel.Load)]
	#pragma warning disable CS0649 // Field is never assigned to, and will always have its default value null
	private IDomainCollection domainCollection;
	
	[InjectedService(RunLevel.Load)]
	private IThreadCreator threadCreator;
	#pragma warning restore CS0649 // Field is never assigned to, and will always have its default value null
	
	public string GetFullQualifiedDomainName(string netBiosOrFullQualifiedDomainName)
	{
		if (netBiosFqdn.TryGetValue(netBiosOrFullQualifiedDomainName, out var cached))
		{
			return cached;
		}

		// nCName is a distinguished name, so "DC=corp,DC=example,DC=com" becomes
		// "corp.example.com".
		var fqdn = getDomainName(netBiosOrFullQualifiedDomainName, "nCName")?.Replace(",DC=", ".").Replace("DC=", string.Empty);

		if (fqdn != null)
		{
			netBiosFqdn[netBiosOrFullQualifiedDomainName] = fqdn;
		}

		return fqdn;
	}

	public string GetNetBiosDomainName(string netBiosOrFullQualifiedDomainName)
	{
		if (fqdnNetBios.TryGetValue(netBiosOrFullQualifiedDomainName, out var cached))
		{
			return cached;
		}

		var netBios = getDomainName(netBiosOrFullQualifiedDomainName, "nETBIOSName");

		if (netBios != null)
		{
			fqdnNetBios[netBiosOrFullQualifiedDomainName] = netBios;
		}

		return netBios;
	}

	/// <summary>
	/// Starts one thread per domain and waits until one thread finds a match or all threads have
	/// ended, checking every 200 ms. With an empty domain list it returns null after the first
	/// wait.
	/// </summary>
	private string getDomainName(string netBiosOrFullQualifiedDomainName, string resultPropertyName)
	{
		var threads = new List<Thread>();

		using (var stopEvent = new ManualResetEvent(false))
		{
			var domains = domainCollection.GetDomains();
			string result = null;

			foreach (var domain in domains)
			{
				var thread = threadCreator.CreateParameterizedThread<string>((domainName) =>
				{
					try
					{
						using (var domainEntry = new DirectoryEntry("LDAP://CN=Partitions,CN=Configuration,DC=" + domainName.Replace(".", ",DC=")))
						{
							using (var searcher = new DirectorySearcher((DirectoryEntry) domainEntry))
							{
								var escapedName = escapeLdapFilterValue(netBiosOrFullQualifiedDomainName);
								// Matches the name either as a DNS name split into DC= parts or as
								// a NetBIOS name, so "corp.example" gives
								// "(|(nCName=DC=corp,DC=example)(nETBIOSName=corp.example))".
								searcher.Filter = "(|(nCName=DC=" + escapedName.Replace(".", ",DC=") + ")(nETBIOSName=" + escapedName + "))";
								searcher.PropertiesToLoad.Add(resultPropertyName);

								var netBiosDomain = searcher.FindOne();

								if (netBiosDomain != null)
								{
									// A hit stores the last value of the requested property and
									// signals the wait loop.
									result = netBiosDomain.Properties[resultPropertyName].Cast<string>().Last();
									stopEvent.Set();
								}
							}
						}
					}
					catch (Exception e)
					{
						// A failing domain only logs a warning, and the other threads keep
						// searching.
						LogWarning($"Error while translating domain name for {netBiosOrFullQualifiedDomainName}: {e.Message}");
					}
				}, true, name: "Translate Domain name '" + domain.Name + "'");
				thread.Start(domain.Name);
				
				threads.Add(thread);
			}

			while (!stopEvent.WaitOne(TimeSpan.FromMilliseconds(200)))
			{
				// Join(0) only tests whether a thread has ended; it does not block.
				if (threads.All((thread) => thread.Join(0)))
				{
					break;
				}
			}

			if (string.IsNullOrEmpty(result))
			{
				LogWarning($"Domain name translation without any result for name = {netBiosOrFullQualifiedDomainName}");
			}

			return result;
		}
	}

	/// <summary>
	/// Escapes the characters that have special meaning in LDAP search filters as a backslash and
	/// two hex digits, so the name cannot change the structure of the filter.
	/// </summary>
	private static string escapeLdapFilterValue(string value)
	{
		var escaped = new StringBuilder();

		foreach (var c in value)
		{
			switch (c)
			{
				case '\\': escaped.Append(@"\5c"); break;
				case '*': escaped.Append(@"\2a"); break;
				case '(': escaped.Append(@"\28"); break;
				case ')': escaped.Append(@"\29"); break;
				case '\0': escaped.Append(@"\00"); break;
				default: escaped.Append(c); break;
			}
		}

		return escaped.ToString();
	}
}
