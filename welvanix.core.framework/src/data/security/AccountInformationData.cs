using System;
using System.Linq;

namespace welvanix.core.framework.data.security
{
	/// <summary>
	/// class containing account information
	/// </summary>
	public sealed class AccountInformationData
	{
		/// <summary>
		/// initializes a new instance of the <see cref="AccountInformationData" /> class using an account name and the name of the current host.
		/// </summary>
		/// <param name="name">the account name</param>
		/// <param name="currentHostName">the name of the current host</param>
		/// <exception cref="ArgumentNullException">thrown when the account name is <c>null</c></exception>
		/// <exception cref="ArgumentException">thrown when the account name is not of the correct format</exception>
		public AccountInformationData(string name, string currentHostName)
		{
			// An empty name is rejected the same way as null, so both raise ArgumentNullException.
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException(nameof(name));

			Name = name;

			string[] nameParts = Name.Split('\\');
			if (nameParts.Length > 2)
				throw new ArgumentException(nameof(name));

			// The part after the backslash, or the whole name when there is none.
			AccountName = nameParts.Last();

			if ((nameParts.Length == 1) || (nameParts[0].Length == 0) || nameParts[0].Equals(".") || nameParts[0].Equals(currentHostName, StringComparison.OrdinalIgnoreCase))
			{
				// Local names are rewritten so Name always carries the current host, e.g. ".\svc"
				// on HOST1 becomes "HOST1\svc".
				Name = currentHostName + "\\" + AccountName;
				DomainName = currentHostName;
				IsLocalAccount = true;
				IsDomainAccount = false;
			}
			else
			{
				// Any other prefix is kept as given and treated as a domain.
				DomainName = nameParts[0];
				IsLocalAccount = false;
				IsDomainAccount = true;
			}
		}

		/// <summary>
		/// gets the local or domain account name
		/// </summary>
		public string AccountName { get; }

		/// <summary>
		/// gets the name of the local or domain name
		/// </summary>
		public string DomainName { get; }

		/// <summary>
		/// gets the name of the account
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// gets a value indicating whether the account is a local account
		/// </summary>
		public bool IsLocalAccount { get; }

		/// <summary>
		/// gets a value indicating whether the account is a domain account
		/// </summary>
		public bool IsDomainAccount { get; }
	}
}
