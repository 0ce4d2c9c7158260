/*
 * Evaluates query leaves against one system entry point, plus an optional extra property given at
 * construction. Extractors return the entry point's members as they are, while converters parse
 * the numeric id fields from query text with int.Parse. Equal and NotEqual therefore rely on
 * object.Equals between the extracted member and the parsed int. Any other field name throws
 * NotSupportedException, raised first from GetFieldExtractor because the base looks that up before
 * the converter.
 */
using System;
using System.Linq;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;

namespace welvanix.technologies.core.services.query
{
  public sealed class InMemorySystemEntryPointQueryProcessor : InMemoryQueryProcessor<SystemEntryPointData>
  {
    #region Private Members

    private readonly SystemEntryPointData systemEntryPoint;
    private readonly PropertyData property;

    #endregion

    #region Constructors

    #region InMemorySystemEntryPointQueryProcessor()

    public InMemorySystemEntryPointQueryProcessor(
      SystemEntryPointData systemEntryPoint,
      PropertyData property
    )
    {
      this.systemEntryPoint = systemEntryPoint;
      this.property = property;
    }

    #endregion

    #endregion
    protected override SystemEntryPointData GetQueryObject()
    {
        return systemEntryPoint;
    }

    protected override Func<SystemEntryPointData, object> GetFieldExtractor(String fieldName)
    {
      switch(fieldName)
      {
        case "SystemEntryPointSystemId":
          return systemEntryPoint => systemEntryPoint.SystemId;
        case "SystemEntryPointTechnologyId":
          return systemEntryPoint => systemEntryPoint.TechnologyId;
        case "SystemEntryPointUri":
          return systemEntryPoint => systemEntryPoint.Uri;
        case "SystemEntryPointName":
          return systemEntryPoint => systemEntryPoint.Name;
        case "SystemEntryPointCredentialId":
          return systemEntryPoint => systemEntryPoint.CredentialId;
        case "SystemEntryPointSiteId":
          return systemEntryPoint => systemEntryPoint.SiteId;
        case "SystemEntryPointPropertyValue":
          // Reads the constructor's property, not the lambda argument: a property named x with
          // values a and b yields "x=b", and no property yields an empty string.
          return systemEntryPoint => property is not null ? property.Name + "=" + property.Values.LastOrDefault() : string.Empty;

        default: throw new NotSupportedException($"The field name {fieldName} is not supported for system entry point queries.");
      }
    }

    protected override Func<String, object> GetValueConverter(String fieldName)
    {
      switch (fieldName)
      {
        // int.Parse throws FormatException for non-numeric query text such as abc, and nothing in
        // InMemoryQueryProcessor catches it.
        case "SystemEntryPointSystemId": return v => int.Parse(v);
        case "SystemEntryPointTechnologyId": return v => int.Parse(v);
        case "SystemEntryPointUri": return v => v;
        case "SystemEntryPointName": return v => v;
        case "SystemEntryPointCredentialId": return v => int.Parse(v);
        case "SystemEntryPointSiteId": return v => int.Parse(v);
        case "SystemEntryPointPropertyValue": return v => v;

        default: throw new NotSupportedException($"The field name {fieldName} is not supported for system entry point queries.");
      }
    }
  }
}
