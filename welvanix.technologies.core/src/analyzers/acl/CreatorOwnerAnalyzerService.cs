/*
 * Flags explicit CREATOR OWNER entries (SID "S-1-3-0") in file-system ACLs and proposes removing
 * them. AnalyzeAccessControlList builds one ChangeObjectAcl action per matching entry, each
 * removing just that entry, and wraps all of them in a single result. For read-only resources,
 * HandleReadOnlyObject turns these actions into hints and then drops them, so the object is left
 * unmodified. IsResultApplicableToResource accepts every resource.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.analyzers;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.constants;
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.analyzers.acl
{
	/// <summary>
	/// This analyzer detects non-inherited CREATOR OWNER entries in share permissions and suggests removing them.
	/// </summary>
	public sealed class CreatorOwnerAnalyzerService : AccessControlListAnalyzerService<CreatorOwnerAnalyzerConfigurationData>
	{
		/// <summary>
		/// A unique string that identifies this analyzer.
		/// </summary>
		public const string Id = "welvanix.analyzer.all.creatorOwner";

		public override string AnalyzerId => Id;

		public override int AnalyzerOrder => 1;

		public override bool RequireParentAcl => false;

		protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, CreatorOwnerAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
		{
			var actions = new List<ModifyActionData>();

			// A null ACL makes this comparison false, so it yields no actions and a null result.
			if (acl?.TechnologyId == TechnologyIds.FileSystem)
			{
				// A null Aces array is treated as empty.
				foreach (var ace in acl?.Aces ?? Array.Empty<AccessControlListEntryData>())
				{
					// Inherited entries never qualify. The id comparison is ordinal and
					// case-sensitive, so for example "s-1-3-0" would not match.
					if (ace.IsInherited == false && ace.AccountReference.Type == AccountReferenceTypes.SidType && "S-1-3-0".Equals(ace.AccountReference.Id))
					{
						actions.Add(new ModifyActionData
						{
							ActionId = ModifyActionIds.ChangeObjectAcl,
							SourceAnalyzer = Id,
							Explanations = new[] { 102.ToLanguageString() },
							ActionParameters = new[] { new ModifyActionParameterData
							{
								// HandleReadOnlyObject looks up this exact parameter name with
								// First, so renaming it there or here alone would make it throw.
								Name = "AclRemoveAces",
								Value = new[] { ace }
							} }
						});
					}
				}
			}


			// For example, two matching entries give one result with two actions; when nothing
			// matches, null is returned rather than an empty array.
			return actions.Count > 0
				? new AnalyzerResultData[] {
					new AnalyzerResultData()
					{
						Description = 100.ToLanguageString(),
						Actions = actions.ToArray()
					}
				}
				: null;
		}

		protected override void HandleReadOnlyObject(AnalyzerResultData analyzerResult, CreatorOwnerAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
		{
			var analyzerHints = new List<AnalyzerHintData>();
			// Only this analyzer's actions are converted, so other analyzers' actions in the same
			// result are untouched.
			foreach (var action in analyzerResult.Actions.Where(action => action.SourceAnalyzer.Equals(Id)))
			{
				// Every action created above carries this parameter with a one-element array, so
				// index 0 is the removed entry.
				var aclRemoveAces = (AccessControlListEntryData[])action.ActionParameters.First(ap => ap.Name.Equals("AclRemoveAces")).Value;

				analyzerHints.Add(new AnalyzerHintData
				{
					SourceAnalyzer = Id,
					TechnologyId = TechnologyIds.FileSystem,
					SystemEntryPointId = resource.SystemEntryPointId,
					ObjectUri = resource.Uri,
					Explanations = new[] { 116.ToLanguageString(), 117.ToLanguageString() },
					HintId = 500,
					HintParameters = new Dictionary<string, object>
					{
						{ "ShareIsInherited", 116.ToLanguageString() },
						{ "AclRemoveAces", aclRemoveAces[0] },
					}
				});
			}
			// Hints may still be null at this point, so an empty array is used as the base to
			// append to.
			analyzerResult.Hints = (analyzerResult.Hints ?? Array.Empty<AnalyzerHintData>()).AddRange(analyzerHints.ToArray());
			// The actions are removed only after the hints are built from them; from then on the
			// read-only object keeps just hints from this analyzer.
			analyzerResult.Actions = analyzerResult.Actions.Where(action => !action.SourceAnalyzer.Equals(Id)).ToArray();
		}

		protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, CreatorOwnerAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
		{
			// A creator / owner ACE can be applied to all resources...
			// User can decide whether to do something with the data return or not...
			return true;
		}
	}
}
