/*
 * Resolves the company, product and application names in Configure and derives a dotted,
 * lowercased application id from the application name. Names that are already set when Configure
 * runs are kept. Only empty names are filled, from assembly attributes, runtime names or fixed
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.environment;

public sealed class ApplicationInfoService : Service, IApplicationInfo, IFeature
{
	public string CompanyName { get; private set; }

	[InjectedValue("ProductName", "")]
	public string ProductName { get; private set; }

	public string ApplicationId { get; private set; }

	public string ApplicationName { get; private set; }

	public void SetCompanyName(string companyName)
	{
		CompanyName = companyName;
	}

	public void SetProductName(string productName)
	{
		ProductName = productName;
	}

	public void SetApplicationName(string applicationName)
	{
		ApplicationName = applicationName;
	}

	public override IEnumerable<Type> GetImplementedFeatures()
	{
		yield return typeof(IApplicationInfo);
	}

	protected override void Configure()
	{
		base.Configure();

		var assembly = Assembly.GetExecutingAssembly();
		// Company and product are read from the attributes of the assembly that holds this code,
		// while the application name below is read from the entry assembly.
		var companyAttribute = assembly?.GetCustomAttributes(typeof(AssemblyCompanyAttribute))?.OfType<AssemblyCompanyAttribute>().FirstOrDefault();

		if (string.IsNullOrEmpty(CompanyName))
		{
			if (companyAttribute != null)
			{
				CompanyName = companyAttribute.Company;
			}
			else
			{
				CompanyName = "MIVAVEL Service GmbH";
			}
		}
		if (string.IsNullOrEmpty(ProductName))
		{
			var productAttribute = assembly?.GetCustomAttributes(typeof(AssemblyProductAttribute))?.OfType<AssemblyProductAttribute>().FirstOrDefault();

			if (productAttribute != null)
			{
				var firstChar = 0;

				// Keeps only the leading run of letters, digits and '=' characters, so a product
				// of "Orders Suite" gives "Orders", and a product that starts with a space gives
				// an empty name.
				while (firstChar < productAttribute.Product.Length && (char.IsLetterOrDigit(productAttribute.Product[firstChar]) || productAttribute.Product[firstChar] == '='))
				{
					firstChar++;
				}

				ProductName = productAttribute.Product.Substring(0, firstChar);
			}
			else
			{
				ProductName = "Common Application Framework";
			}
		}
		if (string.IsNullOrEmpty(ApplicationName))
		{
			var assemblyTitleAttribute = Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(AssemblyTitleAttribute))?.OfType<AssemblyTitleAttribute>().FirstOrDefault();

			// An entry assembly title is used as is only when it starts with welvanix, compared
			// case-insensitively; any other title falls back to the app domain's name.
			if (assemblyTitleAttribute != null && assemblyTitleAttribute.Title.StartsWith("welvanix", StringComparison.OrdinalIgnoreCase))
			{
				ApplicationName = assemblyTitleAttribute.Title;
			}
			else
			{
				var appName = AppDomain.CurrentDomain.SetupInformation.ApplicationName;

				if (string.IsNullOrEmpty(appName))
				{
					appName = AppDomain.CurrentDomain.FriendlyName;
				}

				// Digits are dropped, leading and trailing '_' and '-' are trimmed, and .exe and
				// .vshost are removed, so "3-Host.vshost.exe" becomes "Host".
				appName = new string(appName.Where(c => !char.IsDigit(c)).ToArray()).Trim('_', '-');
				ApplicationName = appName.Replace(".exe", string.Empty).Replace(".vshost", string.Empty);
			}
		}
		// Spaces become dots, the whole first segment is lowercased, and after each later dot only
		// the next character is lowercased, so "Welvanix Order TestHost" gives
		// "welvanix.order.testHost".
		var sb = new StringBuilder(ApplicationName.Replace(" ", "."));

		int i = 0;

		for (; i < sb.Length; i++)
		{
			if (sb[i] == '.') break;

			sb[i] = char.ToLower(sb[i]);
		}

		for (; i < sb.Length; i++)
		{
			if (sb[i] == '.' && i + 1 < sb.Length)
			{
				sb[i + 1] = char.ToLower(sb[i + 1]);
				i++;
			}
		}

		ApplicationId = sb.ToString();
	}
}
