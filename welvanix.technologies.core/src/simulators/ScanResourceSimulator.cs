/*
 * Generates simulated scan results for a resource tree. The base traversal calls ProcessResource
 * for each resource, which rolls for a null ACL, properties, warnings and errors and fills a
 * ResourceData. ACLs model inheritance through LastProtectedUri on the shared options: each
 * protected ACL records its URI there, and later ACLs usually inherit from the most recently
 * recorded one in visit order. Inherited ACLs are drawn from a Random seeded by that URI's hash,
 * so they repeat one another instead of advancing the traversal's Random.
 */
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;

namespace welvanix.technologies.core.simulators
{
    /// <summary>
    ///     Provides settings for simulation of resource scan results.
    /// </summary>
    public sealed class ScanResourceOptions : ResourceOptions<ResourceData>
    {
        /// <summary>
        ///     The probability of an object having a null ACL.
        /// </summary>
        public double NullAclProbability { get; set; }

        /// <summary>
        ///     The probability of an ACL having a null owner.
        /// </summary>
        public double NullAclOwnerProbability { get; set; }

        /// <summary>
        ///     The probability of an object having messages.
        /// </summary>
        public double MessageProbability { get; set; }

        /// <summary>
        ///     The probability of an object having properties.
        /// </summary>
        public double PropertyProbability { get; set; }

        /// <summary>
        ///     Gets or sets the last protected URI.
        /// </summary>
        public string LastProtectedUri { get; set; }
    }

    /// <summary>
    ///     Simulates <see cref="ResourceData" />s.
    /// </summary>
    public sealed class ScanResourceSimulator : ResourceSimulator<ScanResourceOptions, ResourceData>
    {
        private readonly int scanId;

        public ScanResourceSimulator(Func<string, string, string> combineUri, int scanId) : base(combineUri)
        {
            this.scanId = scanId;
        }

        /// <summary>
        /// When a protected URI is known, the ACL is inherited nine times in ten (Next(10) from 1
        /// to 9). The local random is then replaced, so within a process every inherited ACL under
        /// the same protected URI gets identical entries and owner, and the caller's Random is not
        /// advanced by those draws.
        /// </summary>
        private AccessControlListData buildAcl(Random random, double nullAclOwnerProbability, string lastProtectedUri)
        {
            var isInherited = false;
            if (random.Next(10) > 0 && !string.IsNullOrEmpty(lastProtectedUri))
            {
                isInherited = true;
                random = new Random(lastProtectedUri.GetHashCode());
            }

            // The capacity doubles as the entry count, 0 to 24; filling exactly that many entries
            // never grows the list.
            var aclEntries = new List<AccessControlListEntryData>(random.Next(25));
            for (var i = 0; i < aclEntries.Capacity; i++)
            {
                aclEntries.Add(buildAce(random, isInherited));
            }

            // The ACL is protected exactly when it is not inherited, which ProcessResource uses to
            // update LastProtectedUri.
            return new AccessControlListData
            {
                TechnologyId = 2,
                OwnerAccountReference = random.NextDouble() < nullAclOwnerProbability ? null : buildAccountReference(random),
                IsProtected = !isInherited,
                Aces = aclEntries.ToArray(),
                ExtendedProperties = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// Rights is a number from 0 to 9 as text, and the same string is used as the access mask.
        /// </summary>
        private AccessControlListEntryData buildAce(Random random, bool isInherited)
        {
            var rights = random.Next(10).ToString();
            return new AccessControlListEntryData
            {
                AccountReference = buildAccountReference(random),
                Rights = rights,
                AccessMask = rights,
                IsInherited = isInherited,
                HierarchyFlags = (byte)(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit),
                ExtendedProperties = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// IDs range from account0 to account511. ClaimId is 1 unless Next(100) gives 98 or 99,
        /// about 2 percent of draws, in which case it is 2 to 10.
        /// </summary>
        private AccountReferenceData buildAccountReference(Random random)
        {
            return new AccountReferenceData
            {
                Id = "account" + random.Next(512),
                Type = 0,
                ClaimId = random.Next(100) >= 98 ? 2 + random.Next(9) : 1
            };
        }

        /// <summary>
        /// Draws 0 to 4 name and value pairs from 20 names and 100 values. Repeated pairs are
        /// skipped, so fewer properties may result. A name with different values appears as
        /// separate entries that each hold one value.
        /// </summary>
        private PropertyData[] buildProperties(Random random)
        {
            var existingProperties = new HashSet<string>();
            var properties = new List<PropertyData>();
            var propertyCount = random.Next(5);

            for (var i = 0; i < propertyCount; i++)
            {
                var name = $"Prop{random.Next(20)}";
                var value = $"Val{random.Next(100)}";

                if (existingProperties.Add($"{name}:{value}"))
                {
                    properties.Add(new PropertyData {Name = name, Values = new[] { value }});
                }
            }

            // Distinct uses the comparer below, which matches properties by name and by values.
            return properties.Distinct(new PropertyComparer()).ToArray();
        }

        /// <summary>
        /// Returns one message, or two with a 0.1 chance; duplicates are detected by comparing the
        /// messages' JSON forms.
        /// </summary>
        private MessageData[] buildMessages(Random random)
        {
            var existingMessages = new HashSet<string>();
            var messages = new List<MessageData>();
            var messageCount = 1 + (random.NextDouble() > 0.9 ? 1 : 0);

            for (var i = 0; i < messageCount; i++)
            {
                var message = new MessageData
                {
                    Message = new LanguageStringData
                    {
                        Id = random.Next(5),
                        Parameters = new object[]
                        {
                            $"Param{random.Next(100)}"
                        }
                    }
                };
                
                if (existingMessages.Add(JsonConvert.SerializeObject(message)))
                {
                    messages.Add(message);
                }
                else
                {
                    // Decrementing the index redraws a duplicate, so the result holds exactly
                    // messageCount distinct messages.
                    i--;
                }
            }
            
            return messages.ToArray();
        }

        /// <summary>
        /// Draws happen in a fixed order: the ACL roll and the ACL, then the property roll and the
        /// properties, then warnings and errors, each with its own MessageProbability roll.
        /// </summary>
        protected override ResourceData ProcessResource(string resourceUri,
            int parentId,
            int objectId,
            int depth,
            string[] childUris,
            Random random,
            ScanResourceOptions options)
        {
            var acl = random.NextDouble() < options.NullAclProbability
                ? null
                : buildAcl(random, options.NullAclOwnerProbability, options.LastProtectedUri);
            // AclFlags is 1 when the ACL is null or protected and 0 when it is inherited, because
            // ?? binds tighter than the conditional operator.
            var resourceData = new ResourceData
            {
                Uri = resourceUri,
                Acl = acl,
                AclFlags = acl?.IsProtected ?? true ? 1 : 0,
                Depth = depth,
                ResourceId = objectId,
                ParentResourceId = parentId,
                Properties = random.NextDouble() < options.PropertyProbability ? buildProperties(random) : new PropertyData[0],
                ObjectType = 1073741856,
                Name = resourceUri.Split('/').Last(),
                Description = string.Empty,
                SystemEntryPointId = 1,
                ScanId = scanId,
                TechnologyId = 2,
                HasDocumentChildren = false,
                Warnings =
                    random.NextDouble() < options.MessageProbability ? buildMessages(random) : new MessageData[0],
                Errors =
                    random.NextDouble() < options.MessageProbability ? buildMessages(random) : new MessageData[0]
            };
            // Recording the URI makes resources processed afterward, in depth-first order and
            // across branches, mostly inherit from this one; this mutates the shared options
            // object.
            if (resourceData.Acl?.IsProtected ?? false)
            {
                options.LastProtectedUri = resourceData.Uri;
            }

            // Set from the generated child names, whether or not the traversal will visit them.
            resourceData.HasContainerChildren = childUris.Length > 0;
            return resourceData;
        }

        /// <summary>
        /// Treats properties as equal when they have the same runtime type, equal names and equal
        /// values position by position; two null value arrays count as equal.
        /// </summary>
        private sealed class PropertyComparer : IEqualityComparer<PropertyData>
        {
            public bool Equals(PropertyData x, PropertyData y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                if (!x.Name.Equals(y.Name) || x.Values?.Length != y.Values?.Length)
                {
                    return false;
                }

                if (x.Values == null || y.Values == null)
                {
                    return true;
                }

                for (var i = 0; i < x.Values.Length; i++)
                {
                    if (!x.Values[i].Equals(y.Values[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            public int GetHashCode(PropertyData property)
            {
                // Takes the first value's hash as is, XORs in the rest, and then XORs in the name
                // hash, so properties equal under Equals hash alike.
                var valueHash = property.Values.Aggregate(0, (current, t) => current == 0 ? t.GetHashCode() : current ^ t.GetHashCode());
                return property.Name.GetHashCode() ^ valueHash;
            }
        }
    }
}
