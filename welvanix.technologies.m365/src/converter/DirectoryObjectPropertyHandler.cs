/*
 * Represents a directory object reference by its Id alone, in both directions.
 */
using System.Linq;
using System.Net.Http;
using Microsoft.Graph.Models;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    public sealed class DirectoryObjectPropertyHandler : EntityPropertyHandler
    {
        public DirectoryObjectPropertyHandler()
        {
            IsSingleValue = true;
            DataType = 101;
            ConvertToPropertyDataValues = value => (value as DirectoryObject)?.Id.GetArray(); // uuid
            ConvertToPropertyObjectValue = values =>
            {
                // A null array, an empty one or a null first entry give null; otherwise the new
                // DirectoryObject carries only the Id and no other fields.
                if (values?.FirstOrDefault() == null) { return null; }
                return new DirectoryObject { Id = values?.FirstOrDefault() };
            };
        }
    }
}
