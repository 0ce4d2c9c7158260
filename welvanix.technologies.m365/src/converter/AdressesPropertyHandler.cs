/*
 * Converts a list of Graph office addresses into one "street, city" string per address. Any input
 * that is not such a list gives null.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.extensions;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter;

public class AdressesPropertyHandler : EntityPropertyHandler
{
    public AdressesPropertyHandler()
    {
        IsSingleValue               = false;
        DataType                    = 3; // string
        ConvertToPropertyDataValues = value =>
        {
            if (value is not List<PhysicalOfficeAddress> addresses) return null;

            // A null address still yields ", " because both parts use null-conditional access and
            // concatenate as empty.
            return addresses?
                   .Select(address => address?.Street + ", " + address?.City).ToArray();
        };
    }
}
