/*
 * Turns password credentials into display strings, two per credential, read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class PasswordCredentialsPropertyHandler : EntityPropertyHandler
    {
        public PasswordCredentialsPropertyHandler()
        {
            IsReadOnly = true;
            IsSingleValue = false;
            DataType = 3; // string
            ConvertToPropertyDataValues = value =>
                                          {
                                            // A value that is not a List of PasswordCredential
                                            // gives null.
                                            if (value is not List<PasswordCredential> passwordCredentials) { return null; }

                                            // translate password experation date to display text strings                                                                                                                                                                  
                                            var scs = new List<String>();

                                            // The result holds exactly twice as many entries as
                                            // the list, in name-then-date pairs.
                                            foreach (var pc in passwordCredentials)
                                            {
                                                // DisplayName "key1" and Hint "abc" give "key1
                                                // (abc*********)"; a null credential gives "
                                                // (*********)".
                                                scs.Add(pc?.DisplayName + " (" + pc?.Hint + "*********)");
                                                // A missing EndDateTime adds an empty string, and a
                                                // null credential adds null, so pairs stay aligned.
                                                scs.Add(pc?.EndDateTime.ToString());
                                            }

                                            return scs.ToArray();
                                         };
        }
    }
}
