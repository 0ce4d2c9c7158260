/*
 * Exposes the division inside an EmployeeOrgData value as one string and writes it back as a new
 * EmployeeOrgData.
 */
using System.Linq;
using Microsoft.Graph.Models;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    public sealed class DivisionPropertyHandler : EntityPropertyHandler
    {
        public DivisionPropertyHandler()
        {
            IsSingleValue = true;
            DataType = 3; // string
            ConvertToPropertyDataValues = value => (value as EmployeeOrgData)?.Division.GetArray();
            // Setting wraps the string in an EmployeeOrgData.
            ConvertToPropertyObjectValue = values => values == null ? null : new EmployeeOrgData { Division = values.FirstOrDefault() };
        }
    }
}
