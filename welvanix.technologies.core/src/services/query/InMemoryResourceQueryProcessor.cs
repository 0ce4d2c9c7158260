/*
 * Evaluates query leaves against one resource, rendering each known field as a string and treating
 * any other field name as a property name whose last value is used, or an empty string. Query text
 * is compared as given, since the converter returns it unchanged. For the two hierarchy fields,
 * GetNextQueryObject climbs from the resource to its parent through the indexed resource
 * collection, so a leaf matches if any ancestor satisfies it. Object-type queries test the
 * resource's ObjectType against each requested type through ObjectTypes.IsTypeOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.services.query
{
  public sealed class InMemoryResourceQueryProcessor : InMemoryQueryProcessor<ResourceData>
  {
    #region Private Members

    private readonly ResourceCollectionData resources;
    private readonly ResourceData resource;

    #endregion

    #region Constructors

    #region InMemoryResourceQueryProcessor()

    public InMemoryResourceQueryProcessor(
      ResourceCollectionData resources,
      ResourceData resource
    )
    {
      this.resources = resources;
      this.resource = resource;
    }

    #endregion

    #endregion

    protected override ResourceData GetQueryObject()
    {
        return this.resource;
    }

    protected override Func<ResourceData, object> GetFieldExtractor(String fieldName)
    {
      switch (fieldName)
      {
        case "ResourceId":
          return osr => osr.ResourceId.ToString();
        case "ResourceParentId":
          return osr => osr.ParentResourceId.ToString();
        case "ResourceUri":
          return osr => osr.Uri.ToString();
        case "ResourceName":
          return osr => osr.Name.ToString();
        case "ResourceTechnologyId":
          return osr => osr.TechnologyId.ToString();
        case "ResourceClaimId":
          return osr => osr.ClaimId.ToString();
        case "HierarchyParentResourceId":
          // The starting resource contributes its parent id and each ancestor reached by
          // GetNextQueryObject contributes its own id, so an equality test checks whether that id
          // lies anywhere above the resource.
          return osr => osr.ResourceId != this.resource.ResourceId ? osr.ResourceId.ToString() : osr.ParentResourceId.ToString();
        case "HierarchyChildResourceAclFlags":
          return osr => osr.AclFlags.ToString();
        case "HierarchyChildResourceLevelDifference":
          // Zero for the starting resource, then the depth gap to each ancestor; a start depth of
          // 5 against an ancestor at depth 3 gives "2".
          return osr => (this.resource.Depth - osr.Depth).ToString();
        case "ResourceAclFlags":
          return osr => osr.AclFlags.ToString();
        case "ResourceSystemEntryPointId":
          return osr => osr.SystemEntryPointId.ToString();
        case "ResourceAclId":
          return osr => osr.AclId.ToString();
        default:
          // The property name is matched with ordinal, case-sensitive Equals; an absent property
          // or Properties array gives an empty string.
          return osr => osr.Properties?.FirstOrDefault(p => p.Name.Equals(fieldName))?.Values.LastOrDefault() ?? string.Empty;
      }
    }

    protected override ResourceData GetNextQueryObject(string fieldName, QueryData query, ResourceData queryObject)
    {
      if (fieldName == "HierarchyParentResourceId" ||
          fieldName == "HierarchyChildResourceLevelDifference")
      {
          ResourceCollectionData.IndexedResourceData indexedResource = null;
          // A null resources collection makes this null, which GetValueOrDefault turns into false;
          // a parent id missing from the index also returns null and ends the climb.
          var isIndexedResource =
            resources?.GetAllIndexedResources().TryGetValue(queryObject.ParentResourceId, out indexedResource);
          
          return isIndexedResource.GetValueOrDefault() ? indexedResource?.Resource : null;
      }

      return base.GetNextQueryObject(fieldName, query, queryObject);
    }

    protected override Func<String, object> GetValueConverter(String fieldName)
    {
      return v => v;
    }

    protected override IQueryResult  CreateObjectTypeQueryResult(QueryData query)
    {
      return new InMemoryQueryResult() { Result = query.ObjectTypes.Any(ot => ObjectTypes.IsTypeOf(this.resource.ObjectType, ot)) };
    }
  }
}
