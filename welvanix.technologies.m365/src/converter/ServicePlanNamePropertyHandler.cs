/*
 * Shows the display name of a service plan, looked up from the value passed in as a string, as a
 * single read-only string property.
 */
using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.resources;

namespace welvanix.technologies.m365.converter;

public sealed class ServicePlanNamePropertyHandler : EntityPropertyHandler
{
    public ServicePlanNamePropertyHandler()
    {
        IsSingleValue = true;
        DataType = 3; // string
        IsReadOnly = true;

        ConvertToPropertyDataValues = value =>
            SkuServicePlanInfos.GetServicePlanDisplayName(value as string).GetArray<string>();
    }
}
