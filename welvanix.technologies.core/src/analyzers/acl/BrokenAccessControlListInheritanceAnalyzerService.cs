using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.constants;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.analyzers.acl
{
	/// <summary>
	/// An analyzer that shows which ACLs are broken regarding inheritance.
	/// An Acl is considered broken when it is protected against inheritance from its parent.
	/// </summary>
	public sealed class BrokenAccessControlListInheritanceAnalyzerService : AccessControlListAnalyzerService<BrokenAccessControlListInheritanceAnalyzerConfigurationData>
	{
		/// <summary>
		/// A string value that uniquely identifies this analyzer.
		/// </summary>
		public const string Id = "welvanix.analyzer.all.brokenAclInheritance";

		public override string AnalyzerId => Id;

		public override int AnalyzerOrder => 0;

		public override bool RequireParentAcl => true;

		private readonly AccountReferenceEqualityComparer accountReferenceEqualityComparer = new AccountReferenceEqualityComparer();

		protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, BrokenAccessControlListInheritanceAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
		{
			// Only protected ACLs of technology 1 or 2 are judged; everything else yields an empty
			// result.
			if (acl.IsProtected && (acl.TechnologyId == 1 || acl.TechnologyId == 2))
			{
				// Without this setting every protected ACL is reported; with it only those whose
				// own ACEs equal what the parent would pass down.
				if (analyzerConfiguration.FindOnly100PercentIdentical)
				{
					// Identity cannot be checked without a parent, so nothing is reported.
					if (parentAcl == null) return Array.Empty<AnalyzerResultData>();

					var hasMatched = false;
					var countIgnorableParentAces = 0;
					foreach (var parentAce in parentAcl.Aces)
					{
						// These parent ACEs are skipped for matching and counted, so the length
						// check below can subtract them (hierarchy flags: 1 container, 2 object inherit, 4 no propagate).
						if (parentAce.HierarchyFlags == 0
							|| parentAce.HierarchyFlags == 2
							|| parentAce.HierarchyFlags == 1
							|| parentAce.HierarchyFlags == (2 | 1)
							|| parentAce.HierarchyFlags == (4)
							|| parentAce.HierarchyFlags == (4 | 1)
							|| parentAce.HierarchyFlags == (4 | 2)
							|| parentAce.HierarchyFlags == (4 | 2 | 1))
						{
							// Only ACE of parent must be counted that are directly inherited by the underlying childs
							countIgnorableParentAces++;
							continue;
						}

						// A match needs equal rights text ignoring case, equal access type and the
						// same account by the reference comparer.
						hasMatched = acl.Aces.Any(ace =>
							ace.Rights.Equals(parentAce.Rights, StringComparison.OrdinalIgnoreCase)
							&& ace.AccessType == parentAce.AccessType
							&& accountReferenceEqualityComparer.Equals(ace.AccountReference, parentAce.AccountReference)
						);

						// One unmatched parent ACE is enough to reject the ACL.
						if (!hasMatched) break;
					}

					// Besides every remaining parent ACE being found, the counts must agree: a
					// parent with 5 ACEs, 2 skipped, needs a child with exactly 3.
					if (!hasMatched || parentAcl.Aces.Length - countIgnorableParentAces != acl.Aces.Length) return Array.Empty<AnalyzerResultData>();

				}
				return createAnalyzerResultDataReturn();
			}
			return Array.Empty<AnalyzerResultData>();
		}

		protected override void HandleReadOnlyObject(AnalyzerResultData analyzerResult, BrokenAccessControlListInheritanceAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
		{
			var analyzerHints = new List<AnalyzerHintData>();
			// Each of this analyzer's actions becomes a hint; actions of other analyzers on the
			// same result stay untouched.
			foreach (var action in analyzerResult.Actions.Where(action => action.SourceAnalyzer.Equals(Id)))
			{
				// For AnalyzerHint the removed ACE is irrelevant...
				var aclRemoveAces = (AccessControlListEntryData[])action.ActionParameters.FirstOrDefault(ap => ap.Name.Equals("AclRemoveAces"))?.Value;

				analyzerHints.Add(new AnalyzerHintData
				{
					SourceAnalyzer = Id,
					TechnologyId = TechnologyIds.FileSystem,
					SystemEntryPointId = resource.SystemEntryPointId,
					ObjectUri = resource.Uri,
					Explanations = new[] { 116.ToLanguageString(), 6032.ToLanguageString() },
					HintId = 500,
					HintParameters = new Dictionary<string, object>
					{
						{ "ShareIsInherited", 116.ToLanguageString() }
					}
				});
			}
			// Hints are appended to any already present rather than replacing them.
			analyzerResult.Hints = (analyzerResult.Hints ?? new AnalyzerHintData[] { }).AddRange(analyzerHints.ToArray());


			// Disable the action from the analyzerResult object to prevent the ACE from beeing removed / modified
			analyzerResult.Actions = analyzerResult.Actions.Where(action => !action.SourceAnalyzer.Equals(Id)).ToArray();
		}

		protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, BrokenAccessControlListInheritanceAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
		{
			// For ACLs up to MaxBrokenInheritanceLevel say the analyzer does not apply and find something...
			if (analyzerConfiguration.MaxBrokenInheritanceLevel >= resource.Depth) 
				return false;

			// A broken acl is fully applicable for all other levels of depth and all technologies
			// It depends whether the user can make an action out of the result data ...
			return true;
		}

		private AnalyzerResultData[] createAnalyzerResultDataReturn() =>
			new[]
			{
				new AnalyzerResultData
				{
					Description = 6030.ToLanguageString(),
					Actions = new[]
					{
						new ModifyActionData
						{
							ActionId = ModifyActionIds.ChangeObjectAclInheritance,
							SourceAnalyzer = Id,
							Explanations = new[] { 6032.ToLanguageString() },
							ActionParameters = new[]
							{
								new ModifyActionParameterData
								{
									// Restores inheritance from the parent only, without changing
									// protection alone or pushing rights down to children.
									Name = "AclSetProtectionOnly",
									Value = false
								},
								new ModifyActionParameterData
								{
									Name = "AclSetInheritanceFromParent",
									Value = true
								},
								new ModifyActionParameterData
								{
									Name = "AclPushInheritanceToChildren",
									Value = false
								}
							}
						}
					}
				}
			};
	}
}
