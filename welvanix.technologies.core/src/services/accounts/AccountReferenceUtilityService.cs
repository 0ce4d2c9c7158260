/*
 * Turns configured account reference strings into AccountReferenceData values, either by trying a
 * fixed sequence of resolution strategies or by evaluating the string as an expression.
 * BuildAccountReferences passes each non-empty string to TestAccountReference. When multiple
 * results are allowed, its first strategy hands the string to EvaluateAccountReferenceQuery. That
 * method registers query functions backed by the account cache, claim cache and resource storage,
 * including member and well-known lookups done by the two private helpers. Accepted references
 * that the account cache reports as unresolved are written to account storage, and type 1
 * references without a claim id get one from their prefix.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using welvanix.technologies.core.constants;
using welvanix.core.framework.interfaces.claim;

namespace welvanix.technologies.core.services.accounts
{
	/// <summary>
	/// Keeps no per-call state: besides the injected services, its only field is the comparer used
	/// to drop duplicate references.
	/// </summary>
	public sealed class AccountReferenceUtilityService : Service, IAccountReferenceUtility, IFeature
	{
		[InjectedService(RunLevel.Load)]
		private IExpressionEvaluator expressionEvaluator;
		[InjectedService(RunLevel.Startup)]
		private IResourceStorage resourceStorage;
		[InjectedService(RunLevel.Load)]
		private IAccountReferenceResolver accountReferenceResolver;
		[InjectedService(RunLevel.Load)]
		private IWellKnownAccountDetector wellKnownAccountDetector;
		[InjectedService(RunLevel.Startup)]
		private IAccountStorage accountStorage;
		[InjectedService(RunLevel.Load)]
		private IAccountCache accountCache;
		[InjectedService(RunLevel.Load)]
		private IClaimCache claimCache;

		/// <summary>
		/// Decides when two references count as duplicates in the result set of
		/// BuildAccountReferences.
		/// </summary>
		private readonly AccountReferenceEqualityComparer comparer =
				new AccountReferenceEqualityComparer();

		/// <summary>
		/// Resolves every configured reference, allowing untested SIDs and multi-result queries,
		/// and returns the distinct successes. Strings that fail to resolve are skipped silently.
		/// </summary>
		public AccountReferenceData[] BuildAccountReferences(
				string[] configuredAccountReferences,
				int[] accountReferenceTypes)
		{
			var buildedAccountReferences =
					new HashSet<AccountReferenceData>(comparer);

			// Null input is treated as empty, and null or empty entries are dropped before
			// testing.
			foreach (string accountReferenceId in (
					configuredAccountReferences
							?.Where(accountReference =>
									!string.IsNullOrEmpty(
											accountReference))) ?? Array.Empty<string>())
			{
				// The failure callback does nothing, so an unresolvable entry just adds nothing to
				// the result.
				TestAccountReference(accountReferenceId, accountReferenceTypes,
						true, true, testedAccountReference =>
						        buildedAccountReferences.Add(testedAccountReference),
						_ => { });
			}

			// Logs the input array as given, including any empty entries that were filtered out.
			LogDebug(
					$"Configured account references (" +
					$"{JsonConvert.SerializeObject(configuredAccountReferences)}) built to: " +
					$"{JsonConvert.SerializeObject(buildedAccountReferences)}");
			return buildedAccountReferences.ToArray();
		}

		/// <summary>
		/// Tries four strategies in order and passes each reference from the first one that yields
		/// a non-null array to testSuccess. testFailure receives the original string only when
		/// every strategy returns null or throws.
		/// </summary>
		public void TestAccountReference(
				string accountReferenceId,
				int[] accountReferenceTypes,
				bool allowUntestedSid,
				bool allowMultipleResults,
				Action<AccountReferenceData> testSuccess,
				Action<string> testFailure)
		{
			// Requires a whole-string match of "S-1" plus at least two dash-number groups.
			// "S-1-5-32" passes with two groups, "S-1-5" fails with one, and "xS-1-5-32" fails
			// because the match starts at index 1. A null accountReferenceId throws here, outside
			// any catch.
			var isValidSid =
					new Regex("S-1(-[0-9]+){2,}").Match(accountReferenceId) is { } match &&
					match.Success && match.Index == 0 &&
					match.Length == accountReferenceId.Length;

			foreach (Func<AccountReferenceData[]> testFunction in new Func<AccountReferenceData[]>[] {
					GetMultiplePossibleTestFunction,
					GetDomainSidTestFunction,
					GetLocalNameTestFunction,
					GetDottedNameTestFunction
			})
			{
				// Any exception, whether from a strategy or from the post-processing below, is
				// swallowed and the next strategy is tried. References already passed to
				// testSuccess during that attempt are not withdrawn.
				try
				{
					// An empty array still counts as a result. EvaluateAccountReferenceQuery
					// returns an empty array, not null, so with allowMultipleResults a query that
					// matches nothing ends the search here without calling testFailure.
					if (testFunction() is { } resolvedAccountReferences)
					{
						foreach (AccountReferenceData resolvedAccountReference in resolvedAccountReferences)
						{
							// References the cache does not know as of DateTime.MaxValue are
							// stored as new active, undeleted accounts so later lookups can find
							// them. The name fields stay null if the resolver returns nothing.
							if (accountCache.IsUnresolved(DateTime.MaxValue,
									resolvedAccountReference,
									false))
							{
								var accountName =
										accountReferenceResolver.ResolveToName(
												resolvedAccountReference);

								accountStorage.AddAccounts(DateTime.MinValue,
										new[] {
												new AccountData {
														AccountReferences = new[] {
																resolvedAccountReference
														},
														Name = accountName?.Name,
														WellKnownName = accountName?.PredefinedName,
														IsActive = true,
														WhenDeleted =
																AccountData.AccountNotDeletedTime
												}
										},
										null);
							}

							// A type 1 reference without a claim gets the claim of its prefix up
							// to the last dash: "S-1-5-21-10-20-30-500" looks up
							// "S-1-5-21-10-20-30" as a type 1 reference. The lookup is skipped
							// only when the reference is both well-known and globally well-known.
							if (resolvedAccountReference.Type == 1 &&
							    resolvedAccountReference.ClaimId == 0)
							{
								if (!wellKnownAccountDetector.IsWellKnownAccount(
										    resolvedAccountReference) ||
								    !wellKnownAccountDetector.IsGlobalWellKnownAccount(
										    resolvedAccountReference))
								{
									resolvedAccountReference.ClaimId =
											claimCache.GetClaimId(
													resolvedAccountReference.Id.Substring(0,
																	resolvedAccountReference.Id.LastIndexOf('-'))
															.ToAccountReference(1));
								}
							}

							testSuccess(resolvedAccountReference);
						}

						// Stops after the first strategy that produced an array, so later
						// strategies never run.
						return;
					}
				}
				catch { }
			}

			testFailure(accountReferenceId);

			// Treats the whole string as an expression. It returns null when multiple results are
			// not allowed, so the next strategy runs.
			AccountReferenceData[] GetMultiplePossibleTestFunction()
			{
				if (!allowMultipleResults)
				{
					return null;
				}

				return
						EvaluateAccountReferenceQuery(accountReferenceId,
								accountReferenceTypes);
			}

			// Applies only to strings that pass the SID check, and only when type 1 was requested.
			// Without allowUntestedSid, the SID must also resolve to a name.
			AccountReferenceData[] GetDomainSidTestFunction()
			{
				if (!isValidSid ||
				    !accountReferenceTypes.Contains(1))
				{
					return null;
				}

				var testedAccountReference = accountReferenceId.ToAccountReference(1);

				if (!allowUntestedSid &&
				    accountReferenceResolver.ResolveToName(
						    testedAccountReference) == null)
				{
					return null;
				}

				return new[] {
						testedAccountReference
				};
			}

			// Handles plain names and two-part "prefix\name" forms. SIDs and strings with more
			// than one backslash are left to later strategies.
			AccountReferenceData[] GetLocalNameTestFunction()
			{
				if (isValidSid)
				{
					return null;
				}

				var nameParts = accountReferenceId.Split('\\');

				if (nameParts.Length > 2)
				{
					return null;
				}

				// With two parts and a non-zero claim id for the prefix, "CORP\alice" is
				// translated as Id "alice" with that claim. Otherwise the whole string, backslash
				// included, is translated with claim 0.
				var claimId = nameParts.Length == 2
						? nameParts[0].GetClaimId(ServiceManager)
						: 0;

				// Returns the first successful translation, in the order of accountReferenceTypes.
				foreach (int accountReferenceType in accountReferenceTypes)
				{
					if (accountReferenceResolver.Translate(
							new AccountReferenceData { Id =
									claimId == 0
											? accountReferenceId
											: nameParts.Length == 2
													? nameParts[1]
													: nameParts[0],
									Type = 0,
									ClaimId = claimId },
							accountReferenceType) is { } translatedAccountReference)
					{
						return new[] {
								translatedAccountReference
						};
					}
				}

				// Throwing here instead of returning null makes the caller's catch move on to the
				// last strategy.
				throw new InvalidOperationException("Account reference not resolvable");
			}

			// Has the same input limits as the local-name strategy, but translates the whole
			// string with claim 0 and uses only the first requested type.
			AccountReferenceData[] GetDottedNameTestFunction()
			{
				if (isValidSid)
				{
					return null;
				}

				var nameParts = accountReferenceId.Split('\\');

				if (nameParts.Length > 2)
				{
					return null;
				}

				// First() throws on an empty type array, and the caller's catch turns that into a
				// failure. A null translation is still wrapped in a one-element array.
				var translatedAccountReference =
						accountReferenceResolver.Translate(
								new AccountReferenceData {
										Id = accountReferenceId,
										Type = 0,
										ClaimId = 0
								},
								accountReferenceTypes.First());

				return new[] {
						translatedAccountReference
				};
			}
		}

		/// <summary>
		/// Evaluates an expression in a fresh environment filled with account and claim functions,
		/// then turns the value into an array of references.
		/// </summary>
		public AccountReferenceData[] EvaluateAccountReferenceQuery(
				string accountReferenceQuery,
				int[] accountReferenceTypes)
		{
			var environment = new ExpressionEvaluationEnvironment(ServiceManager);
			// With one argument the name is looked up as type 0; a second argument supplies the
			// type. Arguments are cast directly, so a value of the wrong runtime type throws.
			environment.RegisterFunction(
					"getClaimId",
					(_, parameters) =>
							claimCache.GetClaimId(parameters.Length switch {
									1 => new AccountReferenceData
											{ Id = (string)parameters[0], Type = 0 },
									2 => new AccountReferenceData
											{ Id = (string)parameters[0], Type =
													(int)parameters[1] },
									_ => throw new ArgumentException(
											"Wrong function parameter count")
							}));
			// Two arguments build the reference through ToAccountReference; three also set the
			// claim id. Every cache lookup in these functions uses DateTime.MaxValue.
			environment.RegisterFunction(
					"getAccountByReference",
					(_, parameters) => parameters.Length switch {
							2 => accountCache.GetAccountByReference(
									DateTime.MaxValue,
									((string)parameters[0]).ToAccountReference(
											(int)parameters[1]),
									false),
							3 => accountCache.GetAccountByReference(DateTime.MaxValue,
									new AccountReferenceData {
											Id = (string)parameters[0],
											Type = (int)parameters[1],
											ClaimId = (int)parameters[2]
									},
									false),
							_ => throw new ArgumentException(
									"Wrong function parameter count")
					});
			environment.RegisterFunction(
					"getAccountById",
					(_, parameters) =>
						parameters.Length switch {
								1 => accountCache.GetAccountById(DateTime.MaxValue,
										(int)parameters[0],
										false),
								_ => throw new ArgumentException(
										"Wrong function parameter count")
						});
			// The three well-known functions differ only in which object types they include. A
			// single enumerable argument limits domains to those claim names. Any other argument
			// count, or a non-enumerable argument, means no claim limit.
			environment.RegisterFunction(
					"wellKnowns",
					(_, parameters) =>
						getWellKnownAccountReferences(
								(parameters.Length == 1
										? parameters[0] as IEnumerable
										: null) ?? Array.Empty<string>(),
								true, true));
			environment.RegisterFunction(
					"wellKnownUsers",
					(_, parameters) =>
						getWellKnownAccountReferences(
								(parameters.Length == 1
										? parameters[0] as IEnumerable
										: null) ?? Array.Empty<string>(),
								true, false));
			environment.RegisterFunction(
					"wellKnownGroups",
					(_, parameters) =>
						getWellKnownAccountReferences(
								(parameters.Length == 1
										? parameters[0] as IEnumerable
										: null) ?? Array.Empty<string>(),
								false, true));
			// The four member functions handle arguments the same way. They pass (onlyDirect,
			// onlyUsers) as (true, false), (false, false), (true, true) and (false, true) in turn.
			environment.RegisterFunction(
					"directMembers",
					(_, parameters) =>
						getMemberAccountReferences(parameters.Length switch {
								2 => ((string)parameters[0]).ToAccountReference(
										(int)parameters[1]),
								3 => new AccountReferenceData {
										Id = (string)parameters[0],
										Type = (int)parameters[1],
										ClaimId = (int)parameters[2]
								},
								_ => throw new ArgumentException(
										"Wrong function parameter count")
						}, true, false, accountReferenceTypes));
			environment.RegisterFunction(
					"allMembers",
					(_, parameters) =>
						getMemberAccountReferences(parameters.Length switch {
								2 => ((string)parameters[0]).ToAccountReference(
										(int)parameters[1]),
								3 => new AccountReferenceData {
										Id = (string)parameters[0],
										Type = (int)parameters[1],
										ClaimId = (int)parameters[2]
								},
								_ => throw new ArgumentException(
										"Wrong function parameter count")
						}, false, false, accountReferenceTypes));
			environment.RegisterFunction(
					"directMemberUsers",
					(_, parameters) =>
						getMemberAccountReferences(parameters.Length switch {
								2 => ((string)parameters[0]).ToAccountReference(
										(int)parameters[1]),
								3 => new AccountReferenceData {
										Id = (string)parameters[0],
										Type = (int)parameters[1],
										ClaimId = (int)parameters[2]
								},
								_ => throw new ArgumentException(
										"Wrong function parameter count")
						}, true, true, accountReferenceTypes));
			environment.RegisterFunction(
					"allMemberUsers",
					(_, parameters) =>
						getMemberAccountReferences(parameters.Length switch {
								2 => ((string)parameters[0]).ToAccountReference(
										(int)parameters[1]),
								3 => new AccountReferenceData {
										Id = (string)parameters[0],
										Type = (int)parameters[1],
										ClaimId = (int)parameters[2]
								},
								_ => throw new ArgumentException(
										"Wrong function parameter count")
						}, false, true, accountReferenceTypes));

			var rawResult = expressionEvaluator.Evaluate<object>(accountReferenceQuery,
					environment);
			// A single reference becomes a one-element array. From an enumerable only
			// AccountReferenceData items are kept, so a string result gives an empty array. Null
			// or any other value also gives an empty array.
			var result =
					rawResult switch {
							not null => rawResult switch {
									AccountReferenceData accountReferenceData => new[] {
											accountReferenceData
									},
									IEnumerable enumerable => enumerable.OfType<AccountReferenceData>()
											.ToArray(),
									_ => Array.Empty<AccountReferenceData>(),
							},
							_ => Array.Empty<AccountReferenceData>()
					};

			LogInfo($"The account reference query '{accountReferenceQuery}' results to: " +
			        $"{JsonConvert.SerializeObject(result)}");

			return result;
		}

		/// <summary>
		/// Returns the references of the group's member accounts, optionally limited to direct
		/// relations and to accounts of two object types. It keeps only references whose type is in
		/// accountReferenceTypes. An unknown group or a null account lookup gives an empty array.
		/// </summary>
		private AccountReferenceData[] getMemberAccountReferences(
				AccountReferenceData groupAccountReference,
				bool onlyDirect,
				bool onlyUsers,
				int[] accountReferenceTypes)
		{
			var groupAccount =
					accountCache.GetAccountByReference(
							DateTime.MaxValue, groupAccountReference, false);

			if (groupAccount == null)
			{
				return Array.Empty<AccountReferenceData>();
			}

			return accountCache.GetAccountsById(DateTime.MaxValue,
					groupAccount.MemberRelations
							.Where(relation => !onlyDirect || relation.IsDirect)
							.Select(relation => relation.RelatedAccountId).ToArray(), false)
					?.Where(account => !onlyUsers ||
					                   ObjectTypes.IsTypeOf(account.Type,
							                   536871168) ||
					                   ObjectTypes.IsTypeOf(account.Type,
							                   536879104))
					.Aggregate(new List<AccountReferenceData>(),
							(list, account) => {
								// A member can add several references, one for each matching type.
								list.AddRange(account.AccountReferences
										.Where(ar =>
												accountReferenceTypes.Contains(ar.Type)));

								return list;
							}).ToArray() ?? Array.Empty<AccountReferenceData>();
		}

		/// <summary>
		/// Adds global well-known SIDs directly, and builds domain-specific ones from the objectSid
		/// of each root resource that the storage query matches.
		/// </summary>
		private AccountReferenceData[] getWellKnownAccountReferences(
				IEnumerable claimNamesParameter,
				bool wellKnownUsers,
				bool wellKnownGroups)
		{
			QueryData claimQuery = null;
			var claimNames = claimNamesParameter
					?.OfType<string>().ToArray();

			// Without claim names only the technology condition applies, so every matching root
			// resource is used as a domain.
			if (claimNames is { Length: > 0 })
			{
				// Claim names are converted as type 0 references, and the resulting ids become the
				// value list of an operation 32 query on ResourceClaimId.
				var resourceClaimIds =
						claimCache.GetClaimIds(
								claimNames.Select(
										claimName =>
												claimName.ToAccountReference(0))
										.ToArray());

				claimQuery =
						new QueryData {
								Operation = 32,
								Name = "ResourceClaimId",
								Values = resourceClaimIds.Select(
										claimId => claimId.ToString())
										.ToArray()
						};
			}

			var technologyQuery =
					new QueryData {
							Operation = 256,
							Name = "ResourceTechnologyId",
							Value = 1.ToString()
					};
			// When a claim filter exists, it is combined with the technology query under operation
			// 4. The query spans DateTime.MinValue to DateTime.MaxValue.
			var result =
					QueueStreamExtension.ReceiveQueryStorageData<ResourceData>(ServiceManager,
							queryId =>
									resourceStorage.QueryRootResources(DateTime.MinValue,
											DateTime.MaxValue,
											new StorageQueryData {
													Query = claimQuery != null
															? new QueryData {
																	Operation = 4,
																	FirstOperand = technologyQuery,
																	SecondOperand = claimQuery
															}
															: technologyQuery
											},
											queryId));

			// Global entries need no domain and are added as type 1 references built from their
			// patterns.
			var accountReferences =
					WellKnownAccountReferences.WellKnownSids
							.Where(wellKnown =>
									wellKnown.IsGlobal &&
									((wellKnownUsers &&
									  wellKnown.ObjectType ==
									  536871168) ||
									 (wellKnownGroups &&
									  wellKnown.ObjectType ==
									  536871424)))
							.Select(wellKnown => wellKnown.Pattern.ToAccountReference(1)).ToList();
			// Maps each non-global entry to the part of its pattern from the last dash on, so a
			// pattern ending in "-512" maps to "-512".
			var wellKnownDomainReferences =
					WellKnownAccountReferences.WellKnownSids
							.Where(wellKnown =>
									!wellKnown.IsGlobal &&
									((wellKnownUsers &&
									  wellKnown.ObjectType ==
									  536871168) ||
									 (wellKnownGroups &&
									  wellKnown.ObjectType ==
									  536871424)))
							.ToDictionary(wellKnown => wellKnown,
									wellKnown =>
											wellKnown.Pattern.Substring(
													wellKnown.Pattern.LastIndexOf('-')));

			foreach (var domain in result)
			{
				foreach (KeyValuePair<WellKnownSidData, string> wellKnownDomainReference in wellKnownDomainReferences)
				{
					try
					{
						// The domain SID plus the suffix forms a candidate. It is kept only if it
						// matches the entry's own regex, and it takes the domain resource's claim
						// id.
						var sid = domain.Properties.GetMandatoryValue(
								"objectSid") + wellKnownDomainReference.Value;

						if (wellKnownDomainReference.Key.Regex.IsMatch(sid))
						{
							var accountReference =
									sid.ToAccountReference(1);
							accountReference.ClaimId = domain.ClaimId;
							accountReferences.Add(accountReference);
						}
					}
					catch (Exception exception)
					{
						// A missing objectSid or any other error skips only this pair of domain
						// and entry.
						LogDebug(
								$"Failed to add domain well known account reference: " +
								$"{exception}");
					}
				}
			}

			return accountReferences.ToArray();
		}
	}
}
