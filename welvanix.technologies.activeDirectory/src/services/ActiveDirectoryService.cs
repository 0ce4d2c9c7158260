/*
 * Reads and changes Active Directory objects through System.DirectoryServices. It lists child
 * entries, reads and writes attributes, reads and edits ACLs and owners, creates, deletes and
 * moves objects, edits group membership and collects schema data for configuration. Most methods
 * take a ScanResourceData whose NativeObject holds the DirectoryEntry; InitializeScanResource
 * fills it, and the other methods cast it back. Reads run GetProperties → convertProperties →
 * convertPropertyValueToString → convertValue, and writes run SetProperties →
 * convertPropertyValueToObject. Both directions share the per-name schema cache in
 * propertySchemas. ACEs go out through extractAccessControlListEntryData and come back through
 * convertToActiveDirectoryAccessRule, which use the same flag packing and ExtendedProperties keys.
 */
#region USING_DIRECTIVES

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Timers;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.io;
using welvanix.technologies.activeDirectory.data;
using welvanix.technologies.activeDirectory.enums;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.exceptions;

#endregion

namespace welvanix.technologies.activeDirectory.services;

/// <summary>
/// The string-path overloads wrap a fresh DirectoryEntry in a ScanResourceData and delegate to the
/// ScanResourceData overloads. Those overloads do the work on whatever entry the caller supplies
/// and commit through it.
/// </summary>
public sealed class ActiveDirectoryService : Service, IActiveDirectory
{
    #region FIELDS/CONSTANTS

    /// <summary>
    /// Key in AccessControlListEntryData.ExtendedProperties that holds the ACE object-type GUID as
    /// text. extractAccessControlListEntryData writes it, and convertToActiveDirectoryAccessRule
    /// and prepareExtendedProperties read it, so all three must agree on the spelling.
    /// </summary>
    public const string AceObjectTypeKeyName = "ObjectType";

    /// <summary>
    /// Key for the inherited object-type GUID in the same ExtendedProperties dictionary. Its value
    /// differs from the constant's name, and the stored data uses the value, so renaming the value
    /// breaks entries built earlier.
    /// </summary>
    public const string AceInheritedObjectTypeKeyName = "InheritanceObjectType";

    /// <summary>
    /// Maps a caller's property-name pattern, case-insensitively, to the merged array of names to
    /// load. EnhancePropertyNameToLoadRegex and GetProperties share it, so the same pattern yields
    /// the same array in both. The configuration value is read only when a key is first added, so
    /// later configuration changes do not reach keys already cached.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> cachedPropertiesToLoad =
        new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Caches one Regex per pattern text, keyed case-insensitively. Patterns differing only in case
    /// share one instance, which matches because every Regex stored here is built with IgnoreCase.
    /// </summary>
    private readonly ConcurrentDictionary<string, Regex> cachedRegularExpressions =
        new ConcurrentDictionary<string, Regex>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Schema class names that GetChildren marks as leaves (IsFolder false). Any other matching
    /// child class, for example organizationalUnit or container, is reported as a folder.
    /// </summary>
    private readonly string[] documentClassNames = { "user", "msDS-GroupManagedServiceAccount", "group", "computer", "contact" };

    /// <summary>
    /// Names flagged IsHidden in the PropertyConfigurationData built by getAllProperties and
    /// GetPropertiesForAllAttributesFromSchema. The match is case-insensitive, so objectGUID and
    /// objectGuid both count.
    /// </summary>
    private readonly HashSet<string> hiddenPropertyNames = new HashSet<string>(new[] { "member", "memberOf", "objectClass", "objectGuid" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-name schema lookups filled lazily by getPropertySchema through GetOrAdd. A failed lookup
    /// stores null, so that name keeps converting without schema information and is not looked up
    /// again for the life of the service.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveDirectorySchemaProperty> propertySchemas =
        new ConcurrentDictionary<string, ActiveDirectorySchemaProperty>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// String-to-object converters keyed by property name. The binary and timestamp entries refuse
    /// conversion by throwing NotSupportedException; only accountExpires converts.
    /// </summary>
    private readonly Dictionary<string, Func<string, object>> valueToObjectConverter = new Dictionary<string, Func<string, object>>(StringComparer.OrdinalIgnoreCase)
                                                                                       {
                                                                                           { "objectGuid", _ => throw new NotSupportedException() },
                                                                                           { "objectSid", _ => throw new NotSupportedException() },
                                                                                           { "sidHistory", _ => throw new NotSupportedException() },
                                                                                           { "lastLogon", _ => throw new NotSupportedException() },
                                                                                           { "lastLogonTimestamp", _ => throw new NotSupportedException() },
                                                                                           { "pwdLastSet", _ => throw new NotSupportedException() },
                                                                                           {
                                                                                               "accountExpires", propertyValue =>
                                                                                               {
                                                                                                   // A purely numeric string is taken as the raw
                                                                                                   // interval count and returned unchanged, for example
                                                                                                   // "0" → 0L.
                                                                                                   if (long.TryParse(propertyValue, out var fileTime))
                                                                                                       return fileTime;

                                                                                                   // Otherwise the text is parsed as an
                                                                                                   // invariant-culture date assumed to be UTC and
                                                                                                   // turned into 100-ns ticks since the FILETIME epoch
                                                                                                   // by subtracting that epoch's DateTime ticks.
                                                                                                   // Unparseable text yields 0L.
                                                                                                   return DateTime.TryParse(propertyValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime dateTime) ? dateTime.Ticks - new DateTime(1601, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc).Ticks : 0L;
                                                                                               }
                                                                                           }
                                                                                       };

    /// <summary>
    /// Object-to-string converters consulted by convertPropertyValueToString after convertValue has
    /// run. The GUID and SID entries expect byte arrays, and the time entries expect a long, so a
    /// value of another type throws; the caller catches that and returns null.
    /// </summary>
    private readonly Dictionary<string, Func<object, string>> valueToStringConverter = new Dictionary<string, Func<object, string>>(StringComparer.OrdinalIgnoreCase)
                                                                                       {
                                                                                           { "objectGuid", propertyValue => new Guid((byte[])propertyValue).ToString() },
                                                                                           { "objectSid", propertyValue => new SecurityIdentifier((byte[])propertyValue, 0).ToString() },
                                                                                           { "sidHistory", propertyValue => new SecurityIdentifier((byte[])propertyValue, 0).ToString() },
                                                                                           {
                                                                                               "lastLogon", propertyValue =>
                                                                                               {
                                                                                                   var value = (long)propertyValue;
                                                                                                   // Values at or below the tick count of 135050 days,
                                                                                                   // and long.MaxValue, are returned as their plain
                                                                                                   // number; 0 becomes "0". Only larger values are
                                                                                                   // turned into a date.
                                                                                                   if (value <= TimeSpan.FromDays(135050).Ticks || value >= long.MaxValue) return ((long)propertyValue).ToString();

                                                                                                   // A FILETIME counts 100-ns intervals from the same
                                                                                                   // base as this DateTime, so adding its ticks to the
                                                                                                   // raw value gives the UTC moment. It is formatted
                                                                                                   // with the invariant culture so the string does not
                                                                                                   // depend on the host locale.
                                                                                                   var datetime = new DateTime(1601, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                                                                                                   return new DateTime((long)propertyValue + datetime.Ticks, DateTimeKind.Utc).ToString(CultureInfo.InvariantCulture);
                                                                                               }
                                                                                           },
                                                                                           {
                                                                                               "lastLogonTimestamp", propertyValue =>
                                                                                               {
                                                                                                   var value = (long)propertyValue;
                                                                                                   // Same threshold and formatting rule as the
                                                                                                   // lastLogon entry above.
                                                                                                   if (value <= TimeSpan.FromDays(135050).Ticks || value >= long.MaxValue) return ((long)propertyValue).ToString();

                                                                                                   var datetime = new DateTime(1601, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                                                                                                   return new DateTime((long)propertyValue + datetime.Ticks, DateTimeKind.Utc).ToString(CultureInfo.InvariantCulture);
                                                                                               }
                                                                                           },
                                                                                           {
                                                                                               "pwdLastSet", propertyValue =>
                                                                                               {
                                                                                                   var value = (long)propertyValue;
                                                                                                   if (value <= TimeSpan.FromDays(135050).Ticks || value >= long.MaxValue) return ((long)propertyValue).ToString();

                                                                                                   var datetime = new DateTime(1601, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                                                                                                   return new DateTime((long)propertyValue + datetime.Ticks, DateTimeKind.Utc).ToString(CultureInfo.InvariantCulture);
                                                                                               }
                                                                                           },
                                                                                           {
                                                                                               "accountExpires", propertyValue =>
                                                                                               {
                                                                                                   var value = (long)propertyValue;
                                                                                                   // accountExpires follows the same rule, so
                                                                                                   // long.MaxValue comes back as its digits and is not
                                                                                                   // turned into a date.
                                                                                                   if (value <= TimeSpan.FromDays(135050).Ticks || value >= long.MaxValue) return ((long)propertyValue).ToString();

                                                                                                   var datetime = new DateTime(1601, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                                                                                                   return new DateTime((long)propertyValue + datetime.Ticks, DateTimeKind.Utc).ToString(CultureInfo.InvariantCulture);
                                                                                               }
                                                                                           }
                                                                                       };

    #endregion

    #region INJECTED

    /// <summary>
    /// Filled by the service framework at load time. It is read only inside the properties-to-load
    /// factory, and the null-conditional there makes a missing configuration contribute no names.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;

    #endregion

    #region VARIABLES

    /// <summary>
    /// Null until Load runs. logError falls back to the console before that, and the other logging
    /// calls use ?. and are skipped.
    /// </summary>
    private ILogger logger;

    #endregion

    #region PROPERTIES

    /// <summary>
    /// Property names whose writes bypass the generic index-by-index logic in SetProperties. The
    /// getter builds a new dictionary on every read, and SetProperties reads it twice for each
    /// matching key.
    /// </summary>
    private Dictionary<string, Action<DirectoryEntry, string[]>> specialPropertySetter
    {
        get { return new Dictionary<string, Action<DirectoryEntry, string[]>> { { "groupType", setGroupType } }; }
    }

    #endregion

    #region METHODS

    /// <summary>
    /// Merges the caller's alternation pattern with the built-in name list and the configured
    /// technologies.activeDirectory.propertiesToLoad list. It returns an anchored pattern, and the
    /// merged names come back through the out parameter. A null pattern uses the built-in list
    /// alone.
    /// </summary>
    public string EnhancePropertyNameToLoadRegex(string propertiesToLoadRegex, out string[] propertiesToLoad)
    {
        // Each source is split on '|' and has one leading ^ and one trailing $ stripped, so
        // "^mail$|foo" gives mail and foo. Union and ToHashSet drop exact duplicates; names
        // differing only in case both stay. The result is stored in cachedPropertiesToLoad under
        // the original pattern text.
        propertiesToLoad = cachedPropertiesToLoad.GetOrAdd(propertiesToLoadRegex ?? "^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId", propertiesRegex => (propertiesRegex.Split('|').Select(propertyName => propertyName.TrimStart('^').TrimEnd('$')).Union("^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId".Split('|').Select(propertyName => propertyName.TrimStart('^').TrimEnd('$'))).Union(applicationConfiguration?.GetValue<string>("technologies.activeDirectory.propertiesToLoad", string.Empty).Split('|').Select(propertyName => propertyName.TrimStart('^').TrimEnd('$')) ?? Array.Empty<string>())).ToHashSet().ToArray());
        // Every name is re-anchored, so unanchored built-in entries such as extensionAttribute2
        // also become exact matches. For example, an input of "foo" yields a pattern that starts
        // with ^foo$| and continues with the anchored built-in names, in set order.
        propertiesToLoadRegex = string.Join("|", propertiesToLoad.Select(p => $"^{p}$"));
        return propertiesToLoadRegex;
    }

    /// <summary>
    /// Keeps an existing NativeObject. Otherwise it creates an unbound DirectoryEntry from the URI,
    /// upper-cased as a whole. The entry is stored back for later calls, which cast it and do not
    /// dispose it.
    /// </summary>
    public void InitializeScanResource(ScanResourceData scanResource)
    {
        DirectoryEntry scanResourceNativeObject = (DirectoryEntry)(scanResource.NativeObject ?? new DirectoryEntry($"{scanResource.Uri.ToUpper()}"));
        scanResource.NativeObject = scanResourceNativeObject;
    }

    public string GetLdapPathSid(string ldapPath)
    {
        // The entry is disposed on return. Reading objectSid below is what first contacts the
        // directory.
        using (var directoryEntry = new DirectoryEntry(ldapPath.ToUpper()))
        {
            try
            {
                // Uses the last value of objectSid and turns it into the S-1-… text form. Any
                // failure, including a missing attribute (Last on an empty sequence) or a bind
                // error, is swallowed, and the method returns null.
                return new SecurityIdentifier(directoryEntry.Properties["objectSid"].Cast<byte[]>().Last(), 0).ToString();
            }
            catch (Exception) {}

            return null;
        }
    }

    /// <summary>
    /// A null or whitespace name resolves the current domain. Otherwise the named domain is located
    /// through a DirectoryContext, which throws if it cannot be found.
    /// </summary>
    public string GetFullQualifiedDomainName(string domainName)
    {
        using (DirectoryEntry domainDirectoryEntry = (string.IsNullOrWhiteSpace(domainName) ? Domain.GetCurrentDomain() : Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName))).GetDirectoryEntry())
        {
            // Turns the DC= components of the entry path into a dotted name. If the path part is
            // "/DC=a,DC=b", trimming gives "DC=a,DC=b", replacing ",DC=" with "." gives "DC=a.b",
            // and removing "DC=" gives "a.b".
            return new Uri(domainDirectoryEntry.Path).AbsolutePath.Trim(new[] { '/' }).Replace(",DC=", ".").Replace("DC=", string.Empty);
        }
    }

    /// <summary>
    /// Same domain resolution as GetFullQualifiedDomainName, but it returns the entry's ADsPath
    /// unchanged.
    /// </summary>
    public string GetDomainLdapPath(string domainName)
    {
        using (DirectoryEntry domainDirectoryEntry = (string.IsNullOrWhiteSpace(domainName) ? Domain.GetCurrentDomain() : Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName))).GetDirectoryEntry())
        {
            return domainDirectoryEntry.Path;
        }
    }

    /// <summary>
    /// Returns one ScanResourceData per direct child whose schema class matches the pattern. Each
    /// child carries only its path and the parent's SiteId, with no NativeObject, so callers run
    /// InitializeScanResource before using it.
    /// </summary>
    public ScanResourceData[] GetChildren(ScanResourceData scanResource, string childrenObjectClassRegexPattern)
    {
        DirectoryEntries children = ((DirectoryEntry)scanResource.NativeObject).Children;
        var childNativeObjects = new List<ScanResourceData>();
        // The pattern is compiled once and cached with IgnoreCase, so "user|group" also matches
        // "User".
        Regex childrenObjectClassRegex = cachedRegularExpressions.GetOrAdd(childrenObjectClassRegexPattern, expression => new Regex(expression, RegexOptions.IgnoreCase | RegexOptions.Singleline));
        foreach (DirectoryEntry childDirectoryEntry in children)
        {
            // SchemaClassName is the entry's most specific class, so a computer object is tested
            // as "computer" and not as the classes it derives from.
            if (childrenObjectClassRegex.IsMatch(childDirectoryEntry.SchemaClassName))
                childNativeObjects.Add(new()
                                       {
                                           Uri = childDirectoryEntry.Path, SiteId = scanResource.SiteId, IsFolder = !documentClassNames.Contains(childDirectoryEntry.SchemaClassName, StringComparer.OrdinalIgnoreCase)
                                       });
        }

        return childNativeObjects.ToArray();
    }

    #region PROPERTIES

    /// <summary>
    /// Reads the attributes of the scan resource's own entry and returns them as string arrays
    /// keyed case-insensitively. Only names in the merged load list that the anchored pattern
    /// accepts are kept.
    /// </summary>
    public IDictionary<string, string[]> GetProperties(ScanResourceData scanResource, string propertyNameRegexPattern)
    {
        DirectoryEntry nativeObject = (DirectoryEntry)scanResource.NativeObject;
        // Same merge as EnhancePropertyNameToLoadRegex, shared through the same cache, so both
        // methods request identical attributes for a given pattern.
        string[] propertiesToLoad = cachedPropertiesToLoad.GetOrAdd(propertyNameRegexPattern ?? "^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId", propertiesRegex => (propertiesRegex.Split('|').Select(propertyName => propertyName.TrimStart('^').TrimEnd('$')).Union("^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId".Split('|').Select(propertyName => propertyName.TrimStart('^').TrimEnd('$'))).Union(applicationConfiguration?.GetValue<string>("technologies.activeDirectory.propertiesToLoad", string.Empty).Split('|').Select(propertyName => propertyName.TrimStart('^').TrimEnd('$')) ?? Array.Empty<string>())).ToHashSet().ToArray());
        propertyNameRegexPattern = string.Join("|", propertiesToLoad.Select(p => $"^{p}$"));
        // The anchored pattern built from the merged list filters the returned keys. It keeps, for
        // example, range-normalized "member" while dropping operational attributes the server
        // adds.
        Regex propertyNameRegex = cachedRegularExpressions.GetOrAdd(propertyNameRegexPattern, expression => new Regex(expression, RegexOptions.IgnoreCase | RegexOptions.Singleline));
        // A Base-scope search with a null filter returns at most the entry itself, loading only
        // the listed attributes. That includes constructed ones that a plain DirectoryEntry read
        // would not fetch.
        using (var ds = new DirectorySearcher(nativeObject, null, propertiesToLoad, SearchScope.Base))
        {
            var result = ds.FindOne();
            // A missing result gives an empty dictionary rather than null, so callers can
            // enumerate it unconditionally.
            return result == null ? new Dictionary<string, string[]>() : convertProperties(Type.GetType("Mono.Runtime") == null ? nativeObject.SchemaEntry : null, result.Properties, propertyNameRegex); // Mono has no schema entries; the converter does not use it
        }
    }

    #endregion

    /// <summary>
    /// Returns the entry's explicit and inherited ACEs, its owner SID and whether inheritance is
    /// blocked. It returns null where no security descriptor can be read.
    /// </summary>
    public AccessControlListData GetAcl(ScanResourceData scanResource)
    {
        DirectoryEntry nativeObject = (DirectoryEntry)scanResource.NativeObject;

        // Mono reads no security descriptors: the ACL counts as unreadable there.
        if (Type.GetType("Mono.Runtime") != null) return null;

        // A null NativeObject or null ObjectSecurity is logged and returned as null, the same as
        // the Mono case.
        if (nativeObject?.ObjectSecurity == null)
        {
            LogInfo($"GetAcl({scanResource} - ObjectSecurity == null");
            return null;
        }

        // Both explicit and inherited rules are included. ChangeSecurity later filters out
        // inherited ones before it changes anything.
        AccessControlListEntryData[] ownerAccessControlListEntries = extractAccessControlListEntryData(nativeObject.ObjectSecurity, true, true);
        string owner = nativeObject.ObjectSecurity.GetOwner(typeof(SecurityIdentifier))?.ToString();
        // The owner reference uses Type 1, which setSecurityIdentifier reads back as a SID string.
        // A missing owner gives a null reference rather than an empty one.
        return new AccessControlListData
               {
                   TechnologyId = 1,
                   OwnerAccountReference = owner == null ? null : new AccountReferenceData { Id = owner, Type = 1 },
                   IsProtected = nativeObject.ObjectSecurity.AreAccessRulesProtected,
                   Aces = ownerAccessControlListEntries
               };
    }

    /// <summary>
    ///     create LDAP3 object in AD
    /// </summary>
    /// <remarks>notes refering LDAP3 protocol</remarks>
    /// <param name="parentLdapPath">ldap3 reference path for parent</param>
    /// <param name="objectClass">ldap3 object class</param>
    /// <param name="name">LDAP RDN-Value (Common name)</param>
    public void CreateObject(string parentLdapPath, string objectClass, string name, IDictionary<string, object[]> properties = null)
    {
        using DirectoryEntry parentDirectoryEntry = new DirectoryEntry(parentLdapPath);
        // The parent entry is disposed when this overload returns, which is after the child has
        // been committed by the delegate.
        CreateObject(new ScanResourceData
                     {
                         Uri = parentLdapPath.ToUpper(),
                         NativeObject = parentDirectoryEntry
                     }, objectClass, name, properties);
    }

    /// <summary>
    /// Creates a child under the parent's entry. The RDN prefix is OU= for organizationalUnit and
    /// CN= for every other class. Optional properties are applied before the object exists on the
    /// server.
    /// </summary>
    public void CreateObject(ScanResourceData parent, string objectClass, string name, IDictionary<string, object[]> properties = null)
    {
        DirectoryEntry directoryEntry = (DirectoryEntry)parent.NativeObject;
        string parentLdapPath = directoryEntry.Path;

        // The parent path comes from the live entry, so a parent whose entry has an empty Path is
        // rejected here even if its Uri is set.
        if (string.IsNullOrEmpty(objectClass) || string.IsNullOrEmpty(parentLdapPath) || string.IsNullOrEmpty(name))
            throw new ArgumentException("missing objectClass or parentLdapPath or name");

        bool objectIsOu = IsOu(objectClass);
        // Used only to build the error messages below. The child itself is named by the RDN passed
        // to Children.Add.
        string objectLdapPath = BuildObjectLdapPath(parentLdapPath, name, objectIsOu);
        try
        {
            // Append /CN=name to parent
            var childContainer = directoryEntry.Children.Add(objectIsOu ? $"OU={name}" : $"CN={name}", objectClass);
            using (childContainer)
            {
                // Values are turned to text with ToString and then back to typed values by
                // SetProperties, using the schema. A null element therefore throws here and is
                // logged and rethrown by the general catch.
                if (properties != null)
                {
                    var scanResource = new ScanResourceData { NativeObject = childContainer };
                    // Keys keep the caller's casing, because SetProperties and the schema lookup
                    // both treat property names case-insensitively.
                    IDictionary<string, string[]> convertedProperties = properties.ToDictionary(pair => pair.Key, pair => pair.Value.Select(value => value.ToString()).ToArray());
                    SetProperties(scanResource, convertedProperties);
                }

                // When properties were given, SetProperties has already called CommitChanges, and
                // that first commit is what creates the object. This commit then covers the case
                // without properties.
                childContainer.CommitChanges();
            }
        }
        catch (DirectoryServicesCOMException comEx)
        {
            // Known HResults only choose the wording of the log entry. The original exception is
            // rethrown in every case.
            switch (comEx.HResult)
            {
                case unchecked((int)0x80071392): // already exists
                    logError("Can't create " + objectClass + " object \"" + objectLdapPath + "\" because this object already exists");
                    break;
                case unchecked((int)0x80072030): //parent does not exists
                    logError("Can't create " + objectClass + " object \"" + objectLdapPath + "\" because parent object \"" + parentLdapPath + "\" does not exist");
                    break;
                default:
                    logError("Can't create " + objectClass + " object \"" + objectLdapPath + "\" on parent object \"" + parentLdapPath + "\": " + comEx.Message);
                    break;
            }

            // A bare throw keeps the DirectoryServicesCOMException type and stack, so callers can
            // inspect HResult themselves.
            throw;
        }
        catch (Exception ex)
        {
            logError(ex.Message);
            throw;
        }
    }

    /// <summary>
    ///     delete LDAP3 object in AD
    /// </summary>
    /// <param name="ldapPath">ldap3 reference path them</param>
    public void DeleteObject(string ldapPath)
    {
        using DirectoryEntry directoryEntry = new DirectoryEntry(ldapPath);
        // The entry is disposed after the delegate returns. The guard there checks the upper-cased
        // Uri given here.
        DeleteObject(new ScanResourceData
                     {
                         Uri = ldapPath.ToUpper(),
                         NativeObject = directoryEntry
                     });
    }

    /// <summary>
    /// Deletes a leaf through its parent's Children.Remove. A container that still has children is
    /// refused by the server, and that failure is logged and rethrown.
    /// </summary>
    public void DeleteObject(ScanResourceData scanResource)
    {
        string objectLdapPath = scanResource.Uri;
        string ldapPathWithoutDomain = objectLdapPath.ToUpper();
        if (!(ldapPathWithoutDomain.Contains("CN=") || ldapPathWithoutDomain.Contains("OU=")))
        {
            string message = "domain object \"" + objectLdapPath + "\" will not be deleted!";
            logger?.Warning(GetType().Name, message);
            throw new NotSupportedChangeActiveDirectoryOperation(message);
        }

        try
        {
            DirectoryEntry directoryEntry = (DirectoryEntry)scanResource.NativeObject;
            // Only the parent entry is disposed here. The entry being removed belongs to the
            // caller.
            using (DirectoryEntry parentEntry = directoryEntry.Parent)
            {
                parentEntry.Children.Remove(directoryEntry);
            }
        }
        catch (Exception ex)
        {
            // 0x80072030 is swallowed, so the call returns normally in that case. The code logged
            // as a non-empty container and every other code are logged and rethrown.
            switch (ex.HResult)
            {
                case unchecked((int)0x80072015):
                    logError("can't delete object \"" + objectLdapPath + "\" because object is a non empty container");
                    throw;
                case unchecked((int)0x80072030):
                    break;
                default:
                    logError($"can't delete object \"{objectLdapPath}\" {ex.Message}, HResult = {ex.HResult}");
                    throw;
            }
        }
    }

    /// <summary>
    ///     move LDAP3 object
    /// </summary>
    /// <param name="objectLdapPath">ldap3 reference path of object</param>
    /// <param name="newParentLdapPath">ldap3 reference path of new parent</param>
    public void MoveObject(string objectLdapPath, string newParentLdapPath)
    {
        // Path the object would have after the move, built with the LdapExtension helpers from the
        // object's own name. It always uses a CN= prefix. It is used for the already-moved check
        // and for the ResourceAlreadyExistException.
        string fullNewParentObjectLdapPath = LdapExtension.GetLdapCombinedPath(newParentLdapPath, $"CN={LdapExtension.GetLdapEscapedName(LdapExtension.GetLdapName(objectLdapPath))}");
        DirectoryEntry fullNewParentObjectDirectoryEntry = null;
        DirectoryEntry objectToMoveDirectoryEntry = null;
        DirectoryEntry newParent = null;
        try
        {
            try
            {
                // A DirectoryEntry does not bind when constructed. RefreshCache forces the bind
                // here, so a missing destination surfaces as ContainerNotFoundException before the
                // source is touched.
                newParent = new DirectoryEntry(newParentLdapPath);
                newParent.RefreshCache();
            }
            catch (COMException comEx) when (comEx.HResult == unchecked((int)0x80072030))
            {
                throw new ContainerNotFoundException(newParentLdapPath, comEx.HResult, comEx.Message);
            }

            try
            {
                // The source is bound the same way. Only HResult 0x80072030 takes the branch
                // below, and other bind errors propagate unchanged.
                objectToMoveDirectoryEntry = new DirectoryEntry(objectLdapPath);
                objectToMoveDirectoryEntry.RefreshCache();
            }
            catch (COMException comEx) when (comEx.HResult == unchecked((int)0x80072030))
            {
                // If the source is missing but an object with the same name already exists under
                // the destination, the move counts as done and the method returns without error.
                // If that entry also cannot be loaded, DocumentNotFoundException reports the
                // original source failure.
                try
                {
                    fullNewParentObjectDirectoryEntry = new DirectoryEntry(fullNewParentObjectLdapPath);
                    fullNewParentObjectDirectoryEntry.RefreshCache();
                    return;
                }
                catch
                {
                    throw new DocumentNotFoundException(objectLdapPath, comEx.HResult, comEx.Message);
                }
            }

            // MoveTo keeps the object's RDN. A name collision in the destination is turned into
            // ResourceAlreadyExistException by the filter below.
            objectToMoveDirectoryEntry.MoveTo(newParent);
        }
        catch (COMException comEx) when (comEx.HResult == unchecked((int)0x80071392))
        {
            throw new ResourceAlreadyExistException(fullNewParentObjectLdapPath, comEx.HResult, comEx.Message);
        }
        finally
        {
            // All three entries are disposed on every exit, including the early return and the
            // exception paths. Each may still be null.
            fullNewParentObjectDirectoryEntry?.Dispose();
            objectToMoveDirectoryEntry?.Dispose();
            newParent?.Dispose();
        }
    }

    /// <summary>
    ///     set LDAP3 Attribute to AD object
    /// </summary>
    /// <param name="scanResource">ldap3 path of object</param>
    /// <param name="propertyValues">properties to set (empty or null value to unset)</param>
    public void SetProperties(ScanResourceData scanResource, IDictionary<string, string[]> propertyValues)
    {
        // Writes each given property onto the entry, then commits once at the end. The commit
        // covers everything staged here plus any change a special setter left uncommitted.
        DirectoryEntry directoryEntry = (DirectoryEntry)scanResource.NativeObject;

        foreach (var propertyValuesKeyValuePair in propertyValues)
        {
            // groupType goes to setGroupType. In its two-step case that setter commits on its own,
            // which also commits properties already staged earlier in this loop.
            if (specialPropertySetter.ContainsKey(propertyValuesKeyValuePair.Key))
            {
                specialPropertySetter[propertyValuesKeyValuePair.Key].Invoke(directoryEntry, propertyValuesKeyValuePair.Value);
                continue;
            }

            // Example of the rule stated in the comment below: existing [a,b,c] with new [x] sets
            // index 0 to x, then removes index 1 twice, leaving [x]. An empty array removes every
            // value.
            if (directoryEntry.Properties.Contains(propertyValuesKeyValuePair.Key))
            {
                // Each given value is written at its own index, or added when the collection is
                // shorter. The loop below then trims the collection to the
                // length of the array.
                for (int i = 0; i < propertyValuesKeyValuePair.Value.Length; i++)
                    if (i < directoryEntry.Properties[propertyValuesKeyValuePair.Key].Count)
                        directoryEntry.Properties[propertyValuesKeyValuePair.Key][i] = convertPropertyValueToObject(propertyValuesKeyValuePair.Key, propertyValuesKeyValuePair.Value[i]);
                    else
                        directoryEntry.Properties[propertyValuesKeyValuePair.Key].Add(convertPropertyValueToObject(propertyValuesKeyValuePair.Key, propertyValuesKeyValuePair.Value[i]));

                while (directoryEntry.Properties[propertyValuesKeyValuePair.Key].Count > propertyValuesKeyValuePair.Value.Length)
                    directoryEntry.Properties[propertyValuesKeyValuePair.Key].RemoveAt(propertyValuesKeyValuePair.Value.Length);
            }
            else
                for (int i = 0; i < propertyValuesKeyValuePair.Value.Length; i++)
                {
                    // A property not yet present is simply added to. Values the schema conversion
                    // cannot produce come back as null and are added as such.
                    object value = convertPropertyValueToObject(propertyValuesKeyValuePair.Key, propertyValuesKeyValuePair.Value[i]);
                    directoryEntry.Properties[propertyValuesKeyValuePair.Key].Add(value);
                }
        }

        // Nothing reaches the server before this call unless a special setter committed earlier.
        directoryEntry.CommitChanges();
    }

    /// <summary>
    ///     set LDAP3 Attribute to AD object
    /// </summary>
    /// <param name="ldapPath">ldap3 path of object</param>
    /// <param name="membersToAdd">members to add (empty or null value to unset)</param>
    /// <param name="membersToRemove">members to remove (empty or null value to unset)</param>
    /// <exception cref="ArgumentException">thrown if membersToAdd and membersToRemove are null or empty</exception>
    public ChangedGroupMembersData ChangeGroupMembers(string ldapPath, string[] membersToAdd, string[] membersToRemove)
    {
        using DirectoryEntry directoryEntry = new DirectoryEntry(ldapPath);
        // The entry is disposed after the delegate returns. The delegate commits each member
        // change itself.
        return ChangeGroupMembers(new ScanResourceData
                                  {
                                      Uri = ldapPath.ToUpper(),
                                      NativeObject = directoryEntry
                                  }, membersToAdd, membersToRemove);
    }

    /// <summary>
    ///     set LDAP3 Attribute to AD object
    /// </summary>
    /// <param name="group">ldap3 path of object</param>
    /// <param name="membersToAdd">members to add (empty or null value to unset)</param>
    /// <param name="membersToRemove">members to remove (empty or null value to unset)</param>
    /// <exception cref="ArgumentException">thrown if membersToAdd and membersToRemove are null or empty</exception>
    public ChangedGroupMembersData ChangeGroupMembers(ScanResourceData group, string[] membersToAdd, string[] membersToRemove)
    {
        // Slot 0 collects members whose add committed, and slot 1 those whose removal committed.
        // Both keep the strings exactly as the caller passed them, not the extracted DNs.
        var changedMembers = new[] { new List<string>(), new List<string>() };
        membersToAdd = membersToAdd ?? Array.Empty<string>();
        membersToRemove = membersToRemove ?? Array.Empty<string>();
        // At least one of the two lists must be non-empty once nulls are treated as empty. The
        // message names membersToAdd even when both are empty.
        if (membersToAdd.Length == 0 && membersToRemove.Length == 0)
            throw new ArgumentException("membersToAdd is null or empty");

        string groupLdapPath = group.Uri;
        DirectoryEntry groupDirectoryEntry = (DirectoryEntry)group.NativeObject;

        // Adds are all processed before removes. Each member is committed on its own, so one
        // rejected member does not undo the others.
        foreach (string memberToAdd in membersToAdd)
        {
            try
            {
                groupDirectoryEntry.Properties["member"].Add(extractDistinguishedName(memberToAdd));
            }
            catch (Exception ex)
            {
                switch (ex.HResult)
                {
                    case unchecked((int)0x80072030):
                        logError("Can't add member(s) to not existing group \"" + groupLdapPath + "\"");
                        break;
                    default:
                        logError($"can't add member(s) to \"{groupLdapPath}\" {ex.Message}, HResult = {ex.HResult}");
                        break;
                }

                throw;
            }

            try
            {
                // A failed commit is logged but not rethrown. The member is left out of the
                // result, and processing goes on with the next one.
                groupDirectoryEntry.CommitChanges();
                changedMembers[0].Add(memberToAdd);
            }
            catch (Exception ex)
            {
                switch (ex.HResult)
                {
                    case unchecked((int)0x80072030):
                        logError("can't add not existing user or group \"" + memberToAdd + "\" to group \"" + groupLdapPath + "\"");
                        break;
                    default:
                        logError($"can't add user or group \"{memberToAdd}\" to group \"{groupLdapPath}\": {ex.Message}, HResult = {ex.HResult}");
                        break;
                }

                // RefreshCache reloads the attribute from the server and drops the rejected staged
                // value, so the next CommitChanges does not send it again.
                groupDirectoryEntry.RefreshCache();
            }
        }

        // Removal follows the same per-member stage-then-commit pattern. A value not present in
        // the local collection is not an error when staged; the server decides at commit.
        foreach (string memberToRemove in membersToRemove)
        {
            try
            {
                groupDirectoryEntry.Properties["member"].Remove(extractDistinguishedName(memberToRemove));
            }
            catch (Exception ex)
            {
                switch (ex.HResult)
                {
                    case unchecked((int)0x80072030):
                        logError("Can't remove member(s) from not existing group \"" + groupLdapPath + "\"");
                        break;
                    default:
                        logError($"can't add member(s) from \"{groupLdapPath}\" {ex.Message}, HResult = {ex.HResult}");
                        break;
                }

                throw;
            }

            try
            {
                groupDirectoryEntry.CommitChanges();
                changedMembers[1].Add(memberToRemove);
            }
            catch (Exception ex)
            {
                logError($"can't remove member \"{memberToRemove}\" from \"{groupLdapPath}\" {ex.Message}, HResult = {ex.HResult}");
                // As with adds, reloading discards the failed staged removal before the next
                // member is tried.
                groupDirectoryEntry.RefreshCache();
            }
        }

        // The result can be shorter than the input when some commits failed, and both arrays can
        // be empty without an exception having been raised.
        return new ChangedGroupMembersData { AddedMemberAccountDistinguishedNames = changedMembers[0].ToArray(), RemovedMemberAccountDistinguishedNames = changedMembers[1].ToArray() };
    }

    /// <summary>
    /// The AddMembers and RemoveMembers overloads check their single list and pass null for the
    /// other. ChangeGroupMembers then treats that null as an empty list.
    /// </summary>
    public ChangedGroupMembersData RemoveMembers(string ldapPath, string[] membersToRemove)
    {
        if (membersToRemove == null || membersToRemove.Length == 0)
            throw new ArgumentException("membersToRemove is null or empty");

        return ChangeGroupMembers(ldapPath, null, membersToRemove);
    }

    public ChangedGroupMembersData RemoveMembers(ScanResourceData group, string[] membersToRemove)
    {
        if (membersToRemove == null || membersToRemove.Length == 0)
            throw new ArgumentException("membersToRemove is null or empty");

        return ChangeGroupMembers(group, null, membersToRemove);
    }

    public ChangedGroupMembersData AddMembers(string ldapPath, string[] membersToAdd)
    {
        if (membersToAdd == null || membersToAdd.Length == 0)
            throw new ArgumentException("membersToAdd is null or empty");

        return ChangeGroupMembers(ldapPath, membersToAdd, null);
    }

    public ChangedGroupMembersData AddMembers(ScanResourceData group, string[] membersToAdd)
    {
        if (membersToAdd == null || membersToAdd.Length == 0)
            throw new ArgumentException("membersToAdd is null or empty");

        return ChangeGroupMembers(group, membersToAdd, null);
    }

    /// <summary>
    /// Changes the owner (optionally down the tree), then applies ACE removals and additions after
    /// checking that every required ACE is present. Owner changes are committed before the ACE
    /// steps, so a later failure does not roll them back.
    /// </summary>
    public void ChangeSecurity(ScanResourceData scanResource,
                               AccountReferenceData[] ownerAccountReferences,
                               bool changeChildrenOwner,
                               bool changeDocumentsOwner,
                               AccessControlListEntryData[] removeAccessControlListEntries,
                               AccessControlListEntryData[] addAccessControlListEntries,
                               AccessControlListEntryData[] requiredAccessControlListEntries)
    {
        bool aclChanged = false;
        DirectoryEntry directoryEntry = scanResource.NativeObject as DirectoryEntry;
        // as returns null for a wrong type, so any non-DirectoryEntry NativeObject is reported by
        // type name rather than failing with an InvalidCastException later.
        if (directoryEntry == null) throw new ArgumentException("NativeObject of ScanResourceData is not a DirectoryEntry... instead it is a '" + (scanResource.NativeObject?.GetType().Name ?? "NULL") + "'");

        // The owner change runs only with exactly two references: index 0 is the owner expected
        // now, index 1 the new owner. Any other length skips it silently.
        if (ownerAccountReferences != null && ownerAccountReferences.Length == 2)
        {
            var oldOwner = setSecurityIdentifier(ownerAccountReferences[0]);
            var newOwner = setSecurityIdentifier(ownerAccountReferences[1]);

            changeOwner(directoryEntry, oldOwner, newOwner, changeChildrenOwner, changeDocumentsOwner);
        }

        // With nothing to add or remove the method returns here, so
        // requiredAccessControlListEntries is not checked at all in that case.
        if (removeAccessControlListEntries == null || (removeAccessControlListEntries != null && removeAccessControlListEntries.Length == 0))
            if (addAccessControlListEntries == null || (addAccessControlListEntries != null && addAccessControlListEntries.Length == 0))
                return;

        // Only explicit rules are read, so a required ACE that exists only through inheritance is
        // not found.
        var accessRules = directoryEntry.ObjectSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
        // Every required entry must match an explicit rule by rulesAreEqual. One miss throws
        // before any ACE is added or removed.
        foreach (var aceToSetData in requiredAccessControlListEntries ?? Array.Empty<AccessControlListEntryData>())
        {
            bool aceFound = false;
            var ace = convertToActiveDirectoryAccessRule(aceToSetData);
            foreach (ActiveDirectoryAccessRule rule in accessRules)
            {
                if (!rulesAreEqual(rule, ace)) continue;
                aceFound = true;
                break;
            }

            if (!aceFound) throw new Exception("required access rule for acl change not found");
        }

        // Inherited entries are skipped, because only explicit rules can be added to this object's
        // own DACL. AddAccessRule may merge the rule with a compatible existing one.
        foreach (var aceData in addAccessControlListEntries?.Where(entry => !entry.IsInherited)
                                ?? Array.Empty<AccessControlListEntryData>())
        {
            var ace = convertToActiveDirectoryAccessRule(aceData);
            directoryEntry.ObjectSecurity.AddAccessRule(ace);
            aclChanged = true;
        }

        // Each entry to remove is matched against a freshly read explicit rule list. Only the
        // first equal rule is removed, so duplicates need repeated entries.
        foreach (var aceData in removeAccessControlListEntries?.Where(entry => !entry.IsInherited)
                                ?? Array.Empty<AccessControlListEntryData>())
        {
            var ace = convertToActiveDirectoryAccessRule(aceData);
            // The list is read again per entry because the previous RemoveAccessRule changed the
            // security descriptor.
            foreach (ActiveDirectoryAccessRule rule in directoryEntry.ObjectSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                if (!rulesAreEqual(ace, rule)) continue;
                directoryEntry.ObjectSecurity.RemoveAccessRule(rule);
                aclChanged = true;
                break;
            }
        }

        // The descriptor is written back only if at least one rule was added or removed. Otherwise
        // no server call is made.
        if (aclChanged) directoryEntry.CommitChanges();
    }

    /// <param name="directoryEntryLdapPath">ldapPath for DirectoryEntry</param>
    /// <param name="filterPropertyName">ldap property name to filter with</param>
    /// <param name="filterPropertyValue">value of filterPropertyName</param>
    /// <param name="outputPropertyName">ldap property name which should be returned</param>
    /// <exception cref="Exception">
    ///     exception is throw if object is not found
    ///     method FindAll with filter which would find multiple results or find none.
    /// </exception>
    /// <returns>array of found results</returns>
    public string[] SearchObjectProperty(string directoryEntryLdapPath, string filterPropertyName, string filterPropertyValue, string outputPropertyName)
    {
        // An empty path uses the parameterless DirectoryEntry as the search root. Otherwise the
        // path is upper-cased before binding.
        using var directoryEntry = string.IsNullOrEmpty(directoryEntryLdapPath) ? new DirectoryEntry() : new DirectoryEntry(directoryEntryLdapPath.ToUpper());
        using var directorySearcher = new DirectorySearcher(directoryEntry);
        // Special characters of the value are replaced by LDAP hex escapes. The backslash goes
        // first so the escapes added afterwards are not escaped again; "a*b" becomes "a\2ab". The
        // property name is inserted as given.
        directorySearcher.Filter = $"({filterPropertyName}={filterPropertyValue.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("/", "\\2f")})";
        directorySearcher.PropertiesToLoad.Add(outputPropertyName);
        using var searchResultCollection = directorySearcher.FindAll();
        // Exactly one match is required. No match throws, and more than one logs every matching
        // path before throwing.
        if (searchResultCollection.Count == 0) throw new Exception($"No matching object found for condition {directorySearcher.Filter}");

        if (searchResultCollection.Count > 1)
        {
            var matchingObjects = new List<string>();
            foreach (SearchResult objectSearchResult in searchResultCollection)
                matchingObjects.Add(objectSearchResult.Path);

            LogInfo($@"Ambiguous matching object found: {string.Join(", ", matchingObjects)}");

            throw new Exception($"Ambiguous matching objects found for condition {directorySearcher.Filter}");
        }

        var result = searchResultCollection[0];
        ResultPropertyValueCollection resultProperty = result.Properties[outputPropertyName];
        if (resultProperty.Count == 0) throw new Exception($"Object does not contain any value for the requested property \"{outputPropertyName}\"");
        // Every value goes through the same conversion as GetProperties. Conversions that fail
        // come back as null elements here, because this method does not filter them.
        return resultProperty.Cast<object>().Select(propertyValue => convertPropertyValueToString(outputPropertyName, propertyValue)).ToArray();
    }

    /// <summary>
    /// Builds configuration data from the forest schema and the extended rights. This happens only
    /// for domain-level URIs; for any other URI both arrays are returned empty.
    /// </summary>
    public TechnologyConfigurationData GetTechnologyConfiguration(string uri, string propertyNameRegex)
    {
        List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>();
        List<PropertyConfigurationData> propertyConfigurations = new List<PropertyConfigurationData>();
        // The caller's pattern is replaced by the anchored merged list, so only properties named
        // in the load list get a PropertyConfigurationData. Every property still appears in the
        // configuration values.
        propertyNameRegex = EnhancePropertyNameToLoadRegex(propertyNameRegex, out var propertiesToLoad);

        // Same CN=/OU= test as DeleteObject. A URI with neither counts as the domain itself.
        if (!(uri.ToUpper().Contains("CN=") || uri.ToUpper().Contains("OU=")))
        {
            using Forest forest = Forest.GetCurrentForest();
            using ActiveDirectorySchema schema = forest.Schema;
            // The order of AddRange calls sets the order of ConfigurationValues: object classes
            // (id 1), properties (id 2), then extended rights (ids 3 to 5).
            getAllProperties(schema, propertyNameRegex, out var properties, out propertyConfigurations);
            configurationValues.AddRange(getAllObjectClasses(schema));
            configurationValues.AddRange(properties);
            configurationValues.AddRange(getAllExtendedRights()); // not from schema
        }

        return new TechnologyConfigurationData { ConfigurationValues = configurationValues.ToArray(), PropertyConfigurations = propertyConfigurations.ToArray() };
    }

    public string BuildParentLdapPathFromChildPath(string childLdapPath)
    {
        try
        {
            string[] pathParts = childLdapPath.Split('/');
            int lastPartIndex = pathParts.Length - 1;
            // An escaped comma is replaced first so it is not taken as the RDN separator. An
            // escaped comma that lies in the parent part is returned in its \2C form.
            string lastPathPart = pathParts[lastPartIndex].Replace(@"\,", @"\2C");
            // Without a comma, IndexOf gives -1, the start index becomes 0, and the segment comes
            // back unchanged.
            int startIndexParentPath = lastPathPart.IndexOf(',', 0) + 1;
            pathParts[lastPartIndex] = lastPathPart.Substring(startIndexParentPath);
            return string.Join("/", pathParts);
        }
        catch (Exception ex)
        {
            logger?.Error(GetType().Name, "can't build parent ldap path from childLdapPath \"" + childLdapPath + "\" " + ex.Message);
            return null;
        }
    }

    public string BuildObjectLdapPath(string parentLdapPath, string name, bool objectIsOu)
    {
        string namePrefix = objectIsOu ? "OU=" : "CN=";
        try
        {
            string[] pathParts = parentLdapPath.Split('/');
            int prefixPathIndex = pathParts.Length - 1;
            string parentPathPart = pathParts[prefixPathIndex];
            // Splitting on '/' also splits the scheme ("LDAP:", "", host, DN). Joining with '/'
            // restores it, and only the last part is changed.
            pathParts[prefixPathIndex] = namePrefix + name + "," + parentPathPart;
            return string.Join("/", pathParts);
        }
        catch (Exception ex)
        {
            logger?.Error(GetType().Name, "can't build ldap path from parentLdapPath \"" + parentLdapPath + "\" " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// determine if objectClass is an organizational unit;
    /// </summary>
    /// <param name="objectClass">object class being tested</param>
    /// <returns>true if objectClass is ou; otherwise false</returns>
    /// <exception cref="ArgumentException">thrown if objectClass is null or empty</exception>
    public bool IsOu(string objectClass)
    {
        // A null or empty class is rejected rather than treated as not-OU.
        if (string.IsNullOrEmpty(objectClass))
            throw new ArgumentException("objectClass is null or empty");
        
        // Upper-casing both sides makes the test case-insensitive, so "organizationalUnit" and
        // "ORGANIZATIONALUNIT" both return true.
        return objectClass.ToUpper() == "ORGANIZATIONALUNIT";
    }

    protected override void Load()
    {
        base.Load();
        // After this, logError and the ?. logging calls reach the framework logger instead of the
        // console or nothing.
        logger = ServiceManager.GetFeature<ILogger>(true, false);
    }

    /// <summary>
    /// Turns the rules of a security descriptor into AccessControlListEntryData. Each rule has its
    /// flags packed into HierarchyFlags, and its object-type GUIDs go into ExtendedProperties under
    /// the two key constants.
    /// </summary>
    private AccessControlListEntryData[] extractAccessControlListEntryData(ActiveDirectorySecurity directorySecurity, bool includeExplicit, bool includeInherited)
    {
        var aceData = new List<AccessControlListEntryData>();
        foreach (ActiveDirectoryAccessRule ace in directorySecurity.GetAccessRules(includeExplicit,
                                                                                   includeInherited,
                                                                                   typeof(SecurityIdentifier)))
        {
            string inheritedObjectType = ace.InheritedObjectType.ToString().Trim('{', '}'); // fix serialization issues
            string objectType = ace.ObjectType.ToString().Trim('{', '}');
            string accountId = ace.IdentityReference.ToString();
            // A rule with only ContainerInherit or only ObjectInherit is reported as both. None,
            // or the two already combined, passes through unchanged.
            InheritanceFlags inheritanceFlags = ace.InheritanceFlags == InheritanceFlags.ContainerInherit || ace.InheritanceFlags == InheritanceFlags.ObjectInherit
                                                    ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                                                    : ace.InheritanceFlags;
            // HierarchyFlags keeps inheritance flags in bits 0–1 and propagation flags from bit 2
            // up. ContainerInherit|ObjectInherit (3) with InheritOnly (2) gives 3 | 2<<2 = 11.
            // AccessType is 0 for Allow and 1 for Deny, and Rights and AccessMask both hold the
            // rights as a decimal string.
            var aceEntry = new AccessControlListEntryData
                           {
                               AccountReference = new AccountReferenceData { Id = accountId, Type = 1 },
                               IsInherited = ace.IsInherited,
                               HierarchyFlags = (byte)((byte)inheritanceFlags | (byte)ace.PropagationFlags << 2),
                               AccessType = (byte)ace.AccessControlType,
                               Rights = ((uint)ace.ActiveDirectoryRights).ToString(),
                               AccessMask = ((uint)ace.ActiveDirectoryRights).ToString(),
                               ExtendedProperties = new Dictionary<string, string> { { AceObjectTypeKeyName, objectType }, { AceInheritedObjectTypeKeyName, inheritedObjectType } },
                               Purpose = 0
                           };
            aceData.Add(aceEntry);
        }

        return aceData.ToArray();
    }

    /// <summary>
    /// Rebuilds an ActiveDirectoryAccessRule from the data produced by
    /// extractAccessControlListEntryData. The account id must be SID text, and Rights must be an
    /// unsigned decimal string, or the constructors and parsing throw.
    /// </summary>
    private ActiveDirectoryAccessRule convertToActiveDirectoryAccessRule(AccessControlListEntryData accessControlListEntry)
    {
        var accountId = new SecurityIdentifier(accessControlListEntry.AccountReference.Id);
        var activeDirectoryRights = (ActiveDirectoryRights)uint.Parse(accessControlListEntry.Rights);
        // Any AccessType other than 0 becomes Deny.
        var accessControlType = accessControlListEntry.AccessType == 0
                                    ? AccessControlType.Allow
                                    : AccessControlType.Deny;
        // Unpacks HierarchyFlags the reverse way: 11 gives 11 & 3 = 3 for inheritance and 11 >> 2
        // = 2 (InheritOnly) for propagation, which maps to Descendents.
        var activeDirectorySecurityType = convertToActiveDirectorySecurityInheritance((InheritanceFlags)(accessControlListEntry.HierarchyFlags & (byte)(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)),
                                                                                      (PropagationFlags)(accessControlListEntry.HierarchyFlags >> 2));

        ActiveDirectoryAccessRule ace;
        // Picks the constructor by which GUID texts are non-empty. A Guid.Empty string, as written
        // by extractAccessControlListEntryData and prepareExtendedProperties, is non-empty and
        // still selects a GUID-taking constructor.
        switch (accessControlListEntry.ExtendedProperties)
        {
            case null:
                ace = new ActiveDirectoryAccessRule(accountId, activeDirectoryRights, accessControlType, activeDirectorySecurityType);
                break;
            // With an inherited object type present, the object type is also passed if present.
            // Otherwise the constructor taking only the inherited type is used.
            case { } extendedProperties when extendedProperties.ContainsKey(AceInheritedObjectTypeKeyName) && !string.IsNullOrEmpty(accessControlListEntry.ExtendedProperties[AceInheritedObjectTypeKeyName]):
            {
                if (extendedProperties.ContainsKey(AceObjectTypeKeyName) && !string.IsNullOrEmpty(accessControlListEntry.ExtendedProperties[AceObjectTypeKeyName]))
                    ace = new ActiveDirectoryAccessRule(accountId, activeDirectoryRights, accessControlType, new Guid(accessControlListEntry.ExtendedProperties[AceObjectTypeKeyName]), activeDirectorySecurityType, new Guid(accessControlListEntry.ExtendedProperties[AceInheritedObjectTypeKeyName]));
                else
                    ace = new ActiveDirectoryAccessRule(accountId,
                                                        activeDirectoryRights,
                                                        accessControlType,
                                                        activeDirectorySecurityType,
                                                        new Guid(accessControlListEntry.ExtendedProperties[AceInheritedObjectTypeKeyName]));
                break;
            }
            // Only an object type is present, so the inherited object type is left unset.
            case { } extendedProperties when extendedProperties.ContainsKey(AceObjectTypeKeyName) && !string.IsNullOrEmpty(accessControlListEntry.ExtendedProperties[AceObjectTypeKeyName]):
                ace = new ActiveDirectoryAccessRule(accountId, activeDirectoryRights, accessControlType, new Guid(accessControlListEntry.ExtendedProperties[AceObjectTypeKeyName]), activeDirectorySecurityType);
                break;
            // A dictionary that lacks both keys, or has both empty, gives the same plain rule as a
            // null dictionary.
            default:
                ace = new ActiveDirectoryAccessRule(accountId, activeDirectoryRights, accessControlType, activeDirectorySecurityType);
                break;
        }

        return ace;
    }

    /// <summary>
    /// Two rules are equal when type, rights, identity, inheritance and propagation settings and
    /// IsInherited all match. Object-type GUIDs are not compared, so rules that differ only in
    /// those count as equal.
    /// </summary>
    private bool rulesAreEqual(ActiveDirectoryAccessRule ruleA, ActiveDirectoryAccessRule ruleB)
    {
        if (ruleA.AccessControlType.Equals(ruleB.AccessControlType)
            && ruleA.ActiveDirectoryRights.Equals(ruleB.ActiveDirectoryRights)
            && ruleA.IdentityReference.Equals(ruleB.IdentityReference)
            && ruleA.InheritanceFlags.Equals(ruleB.InheritanceFlags)
            && ruleA.InheritanceType.Equals(ruleB.InheritanceType)
            && ruleA.IsInherited.Equals(ruleB.IsInherited)
            && ruleA.PropagationFlags.Equals(ruleB.PropagationFlags)) return true;

        return false;
    }

    /// <summary>
    /// Turns an account reference into a SID. Type 1 is SID text; Type 0 is an account name whose
    /// domain part comes from GetClaim. Any other type is logged and rejected.
    /// </summary>
    private SecurityIdentifier setSecurityIdentifier(AccountReferenceData accountReference)
    {
        if (accountReference == null || string.IsNullOrEmpty(accountReference.Id))
            throw new ArgumentNullException(nameof(accountReference));

        SecurityIdentifier si;
        switch (accountReference.Type)
        {
            case 1: //SecurityIdentifier
                si = new SecurityIdentifier(accountReference.Id);
                break;
            case 0: // Account
                // NTAccount takes the domain as its first argument. Translate throws if the name
                // cannot be resolved, and that exception reaches ChangeSecurity's caller.
                si = (SecurityIdentifier)
                new NTAccount(accountReference.GetClaim(ServiceManager),
                              accountReference.Id)
                                   .Translate(typeof(SecurityIdentifier));
                break;
            default:
                string message = $"Wrong AccountReference AccessType {accountReference.Type} for setting new SecurityIdentifier";
                LogError(message);
                throw new NotSupportedAccountReferenceFormat(message);
        }

        return si;
    }

    /// <summary>
    /// Replaces oldOwner with newOwner on this entry, then walks its children when it is an OU or
    /// container. Each entry is committed separately, so a failure deep in the tree leaves the
    /// changes above it in place.
    /// </summary>
    private void changeOwner(DirectoryEntry directoryEntry, SecurityIdentifier oldOwner, SecurityIdentifier newOwner, bool changeChildrenOwner, bool changeDocumentsOwner)
    {
        var currentOwner = directoryEntry.ObjectSecurity.GetOwner(typeof(SecurityIdentifier));
        // Entries owned by anyone other than oldOwner are left as they are, but their children are
        // still visited.
        if (oldOwner.Equals(currentOwner))
        {
            directoryEntry.ObjectSecurity.SetOwner(newOwner);
            directoryEntry.CommitChanges();
        }

        PropertyValueCollection objectClasses = directoryEntry.Properties["objectClass"];

        // Only organizationalUnit and container entries are descended into. Any other object, for
        // example a group, ends the recursion.
        if (!objectClasses.Contains("organizationalUnit") && !objectClasses.Contains("container")) return;

        foreach (DirectoryEntry childOfDirectoryEntry in directoryEntry.Children)
        {
            // Container children recurse only with changeChildrenOwner, and other children only
            // with changeDocumentsOwner. When changeChildrenOwner is false, documents inside
            // nested containers are not reached.
            if (childOfDirectoryEntry.Properties["objectClass"].Contains("organizationalUnit") || childOfDirectoryEntry.Properties["objectClass"].Contains("container"))
            {
                if (changeChildrenOwner) changeOwner(childOfDirectoryEntry, oldOwner, newOwner, true, changeDocumentsOwner);
            }
            else if (changeDocumentsOwner) changeOwner(childOfDirectoryEntry, oldOwner, newOwner, changeChildrenOwner, true);
        }
    }

    /// <summary>
    /// Makes sure both GUID keys exist on an entry, filling a missing key with the Guid.Empty
    /// string. A null dictionary is replaced by one holding both keys.
    /// </summary>
    private void prepareExtendedProperties(AccessControlListEntryData accessControlListEntry)
    {
        if (accessControlListEntry.ExtendedProperties == null)
        {
            accessControlListEntry.ExtendedProperties = new Dictionary<string, string>
                                                        {
                                                            { AceInheritedObjectTypeKeyName, Guid.Empty.ToString() },
                                                            { AceObjectTypeKeyName, Guid.Empty.ToString() }
                                                        };
            return;
        }

        if (!accessControlListEntry.ExtendedProperties.ContainsKey(AceInheritedObjectTypeKeyName)) accessControlListEntry.ExtendedProperties[AceInheritedObjectTypeKeyName] = Guid.Empty.ToString();
        if (!accessControlListEntry.ExtendedProperties.ContainsKey(AceObjectTypeKeyName)) accessControlListEntry.ExtendedProperties[AceObjectTypeKeyName] = Guid.Empty.ToString();
    }

    /// <summary>
    /// Converts one raw attribute value to text. It looks up and caches the schema, unwraps COM
    /// values, then either applies a named converter or formats common primitive types. Errors come
    /// back as null.
    /// </summary>
    private string convertPropertyValueToString(string propertyName, object propertyValue)
    {
        // The schema lookup runs once per property name and needs the current forest. Without a
        // schema, convertValue leaves COM objects as they are.
        var propertySchema = propertySchemas.GetOrAdd(propertyName, getPropertySchema);
        propertyValue = convertValue(propertySchema, propertyValue);

        #region try extended converter

        // Without a named converter, strings pass through, string arrays are joined with ';', and
        // integers and dates use invariant formatting. Any other type falls through to ToString
        // below.
        if (!valueToStringConverter.TryGetValue(propertyName, out Func<object, string> converter))
        {
            switch (propertyValue)
            {
                case string s:
                    return s;
                case string[] list:
                    return string.Join(";", list);
                case int n:
                    return n.ToString();
                case long n:
                    return n.ToString();
                case DateTime d:
                    return d.ToString(CultureInfo.InvariantCulture);
            }
        }

        try
        {
            // For a converter that throws, such as the long cast on a value convertValue turned
            // into null, the error is logged and null returned. convertProperties then drops that
            // value.
            return converter?.Invoke(propertyValue) ?? (propertyValue?.ToString());
        }
        catch (Exception ex)
        {
            LogError($"Error while converting property '{propertyName}' value {propertyValue}: {ex.Message}");
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Parses text into the CLR type the schema syntax expects for writing. Unknown properties,
    /// syntaxes not listed, and parse failures all yield null rather than throwing.
    /// </summary>
    private object convertPropertyValueToObject(string propertyName, string propertyValue)
    {
        // The schema is fetched before the null check, so even a null value warms the cache for
        // this name.
        var propertySchema = propertySchemas.GetOrAdd(propertyName, getPropertySchema);

        if (propertyValue == null)
            return null;

        try
        {
            // A null schema makes the switch value null. No case matches, and the method falls
            // through to return null.
            switch (propertySchema?.Syntax)
            {
                case ActiveDirectorySyntax.Bool:
                    return bool.Parse(propertyValue);
                case ActiveDirectorySyntax.CaseExactString:
                    return propertyValue;
                case ActiveDirectorySyntax.CaseIgnoreString:
                    return propertyValue;
                case ActiveDirectorySyntax.NumericString:
                    return propertyValue;
                case ActiveDirectorySyntax.DirectoryString:
                    return propertyValue;
                case ActiveDirectorySyntax.OctetString:
                    return propertyValue;
                case ActiveDirectorySyntax.Enumeration:
                    // Enumeration syntax is written as uint, so "4" becomes 4u. Negative text
                    // throws and returns null through the catch.
                    return uint.Parse(propertyValue);
                case ActiveDirectorySyntax.Int:
                    return int.Parse(propertyValue);
                case ActiveDirectorySyntax.Int64:
                    // Int64 uses TryParse, so "abc" gives null without going through the catch.
                    return long.TryParse(propertyValue, out long longValue) ? longValue : null;
                case ActiveDirectorySyntax.Oid:
                    return propertyValue;
                case ActiveDirectorySyntax.DN:
                    return propertyValue;
                case ActiveDirectorySyntax.IA5String:
                    return propertyValue;
                case ActiveDirectorySyntax.PrintableString:
                    return propertyValue;
                case ActiveDirectorySyntax.AccessPointDN:
                    return propertyValue;
                case ActiveDirectorySyntax.ORName:
                    return propertyValue;
                case ActiveDirectorySyntax.PresentationAddress:
                    return propertyValue;
            }
        }
        catch
        {
            // Bool and Int parse failures end here. For example, "yes" for a Bool property gives
            // null.
            return null;
        }

        // Reached for syntaxes such as SecurityDescriptor, GeneralizedTime or DNWithBinary, which
        // this method does not write.
        return null;
    }

    /// <summary>
    /// Builds the name → string[] result from a search result's property collection.
    /// Range-retrieval keys are folded into their base name, and the keys are filtered by the
    /// anchored regex.
    /// </summary>
    private IDictionary<string, string[]> convertProperties(DirectoryEntry schemaEntry, IDictionary propertyCollection, Regex propertyNameRegex)
    {
        var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (object key in propertyCollection.Keys)
            {
                if (!(propertyCollection[key] is ICollection propertyValues)) continue;
                var propertyName = key.ToString();
                // Ranged keys such as "member;range=0-1499" and a later "member;range=1500-*" are
                // both stored under "member". The second batch is appended to the first.
                if (propertyName.StartsWith("member;", StringComparison.OrdinalIgnoreCase) || propertyName.Equals("member"))
                    propertyName = "member";
                else if (propertyName.StartsWith("memberOf;", StringComparison.OrdinalIgnoreCase) || propertyName.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
                    propertyName = "memberOf";

                // The filter runs after folding, so a pattern containing ^member$ also accepts
                // ranged member keys.
                if (!propertyNameRegex.IsMatch(propertyName)) continue;

                var convertedValues = new List<string>();
                // Values gathered earlier under the same folded name are kept first, so the final
                // array keeps the order in which the ranges arrived.
                if (result.TryGetValue(propertyName, out var previousValue)) convertedValues.AddRange(previousValue);

                try
                {
                    foreach (object propertyValue in propertyValues)
                    {
                        string convertedValue = convertPropertyValueToString(propertyName, propertyValue);
                        // Values whose conversion gives null, such as security descriptors, are
                        // left out rather than stored as null.
                        if (convertedValue != null) convertedValues.Add(convertedValue);
                    }

                    result[propertyName] = convertedValues.ToArray();
                }
                catch (Exception ex)
                {
                    // An error inside one property's values is logged. That property keeps only
                    // what the dictionary already held for it, and the loop continues with the
                    // next key.
                    LogError(ex.Message);
                }
            }
        }
        catch
        {
            // ignore because there must be the mandatory properties
            if (!result.ContainsKey("distinguishedName") || !result.ContainsKey("objectGuid") || (!result.ContainsKey("name") && !result.ContainsKey("cn") || !result.ContainsKey("objectClass"))) throw new Exception("Mandatory properties are missing !");
        }

        return result;
    }

    /// <summary>
    /// Looks the name up in the current forest's schema and disposes the forest and schema objects
    /// afterwards. Any failure is logged and returned as null, and propertySchemas then keeps that
    /// null.
    /// </summary>
    private ActiveDirectorySchemaProperty getPropertySchema(string propertyName)
    {
        try
        {
            using Forest forest = Forest.GetCurrentForest();
            using ActiveDirectorySchema schema = forest.Schema;
            return schema.FindProperty(propertyName);
        }
        catch (Exception ex)
        {
            logError("Failed to get schema for property '" + propertyName + "': " + ex.Message);
            return null;
        }
    }

    // IAdsLargeInteger, IAdsDNWithString, IAdsDNWithBinary
    private static class ActiveDirectoryComInterfaces
    {
        /// <summary>
        /// COM interface declarations that let convertValue read parts of ADSI value objects
        /// through their dispatch ids. The Guid attribute gives the interface id used for the
        /// QueryInterface when a __ComObject is cast.
        /// </summary>
        [ComImport]
        [TypeLibType((short)4160)]
        [Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
        internal interface IADsLargeInteger
        {
            /// <summary>
            /// Property values are fetched by dispatch id: 2 and 3 here read the two 32-bit halves
            /// of the large integer.
            /// </summary>
            [DispId(2)]
            int HighPart { get; set; }

            [DispId(3)]
            int LowPart { get; set; }
        }

        [Guid("370DF02E-F934-11D2-BA96-00C04FB6D0D1")]
        [TypeLibType((short)4160)]
        [ComImport]
        internal interface IADsDNWithString
        {
            [DispId(2)]
            string StringValue
            {
                [return: MarshalAs(UnmanagedType.BStr)]
                [DispId(2)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                get;
                [param: In]
                [param: MarshalAs(UnmanagedType.BStr)]
                [DispId(2)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                set;
            }

            [DispId(3)]
            string DNString
            {
                [return: MarshalAs(UnmanagedType.BStr)]
                [DispId(3)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                get;
                [param: In]
                [param: MarshalAs(UnmanagedType.BStr)]
                [DispId(3)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                set;
            }
        }

        [TypeLibType((short)4160)]
        [ComImport]
        [Guid("7E99C0A2-F935-11D2-BA96-00C04FB6D0D1")]
        internal interface IADsDNWithBinary
        {
            [DispId(2)]
            object BinaryValue
            {
                [return: MarshalAs(UnmanagedType.Struct)]
                [DispId(2)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                get;
                [param: In]
                [param: MarshalAs(UnmanagedType.Struct)]
                [DispId(2)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                set;
            }

            [DispId(3)]
            string DNString
            {
                [return: MarshalAs(UnmanagedType.BStr)]
                [DispId(3)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                get;
                [param: In]
                [param: MarshalAs(UnmanagedType.BStr)]
                [DispId(3)]
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                set;
            }
        }
    }

    /// <summary>
    /// Unwraps ADSI COM wrappers into .NET values according to the schema syntax. Anything that is
    /// not a __ComObject is returned as it is.
    /// </summary>
    private object convertValue(ActiveDirectorySchemaProperty propertySchema, object propertyValue)
    {
        if (propertyValue == null) return null;

        // Type name matching avoids referencing the internal COM wrapper type. Only wrapped values
        // reach the switch.
        if (!propertyValue.GetType().Name.Equals("__ComObject", StringComparison.OrdinalIgnoreCase))
            return propertyValue;

        try
        {
            switch (propertySchema?.Syntax)
            {
                // Combines the halves into one Int64 with BitConverter's byte order. High 0 with
                // low -1 gives 4294967295, because the low half is copied as its four raw bytes.
                case ActiveDirectorySyntax.Int64:
                    var propertyValueInt64 = (ActiveDirectoryComInterfaces.IADsLargeInteger)propertyValue;
                    var bytes = new byte[8];
                    var high = propertyValueInt64.HighPart;
                    var low = propertyValueInt64.LowPart;
                    BitConverter.GetBytes(high).CopyTo(bytes, 4);
                    BitConverter.GetBytes(low).CopyTo(bytes, 0);
                    return BitConverter.ToInt64(bytes, 0);

                case ActiveDirectorySyntax.SecurityDescriptor:
                    // Security descriptors are dropped here, so GetProperties never returns them.
                    // ACLs come only from GetAcl.
                    return null;

                case ActiveDirectorySyntax.DNWithBinary:
                    var propertyValueDnWithBinary = (ActiveDirectoryComInterfaces.IADsDNWithBinary)propertyValue;
                    // Only the DN part is kept for DN-with-binary and DN-with-string values; the
                    // binary or string part is discarded.
                    return propertyValueDnWithBinary.DNString;

                case ActiveDirectorySyntax.DNWithString:
                    var propertyValueDnWithString = (ActiveDirectoryComInterfaces.IADsDNWithString)propertyValue;
                    return propertyValueDnWithString.DNString;

                default:
                    return propertyValue;
            }
        }
        catch
        {
            // A failed cast or COM call yields null, which convertProperties then omits.
            return null;
        }
    }

    /// <summary>
    /// Maps inheritance and propagation flags to the single enum the ActiveDirectoryAccessRule
    /// constructors take. Without inheritance flags, propagation flags are ignored.
    /// </summary>
    private ActiveDirectorySecurityInheritance convertToActiveDirectorySecurityInheritance(InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
    {
        if (inheritanceFlags == InheritanceFlags.None) return ActiveDirectorySecurityInheritance.None;

        switch (propagationFlags)
        {
            case PropagationFlags.None:
                return ActiveDirectorySecurityInheritance.All;

            case PropagationFlags.InheritOnly:
                return ActiveDirectorySecurityInheritance.Descendents;

            case PropagationFlags.NoPropagateInherit:
                return ActiveDirectorySecurityInheritance.SelfAndChildren;

            // NoPropagateInherit with InheritOnly means direct children only and not the object
            // itself.
            case PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly:
                return ActiveDirectorySecurityInheritance.Children;

            default:
                // Propagation values above 3, which a large HierarchyFlags can produce after the
                // shift by 2, throw here and abort ChangeSecurity.
                throw new ArgumentOutOfRangeException(nameof(propagationFlags), propagationFlags, $"invalid {nameof(PropagationFlags)}");
        }
    }

    /// <summary>
    /// Writes groupType from the first value given. Enum.TryParse accepts either a member name or a
    /// numeric string. A missing or unparseable value is logged, and the method returns without
    /// changing anything.
    /// </summary>
    private void setGroupType(DirectoryEntry entry, string[] valuesToSet)
    {
        //CONCEPT: Groups are as tricky as the Hydras severed heads

        var valueToSetString = valuesToSet.FirstOrDefault();
        if (!Enum.TryParse(valueToSetString, out ActiveDirectoryGroupType valueToSet))
        {
            logError("Unable to set groupType of entry '" + entry.Path + "': groupType-value '" + valueToSetString + "' can not be converted to ActiveDirectoryGroupType");
            return;
        }

        var originValue = entry.Properties["groupType"].Value;
        // A group with no groupType yet, such as one just added by CreateObject, gets the value
        // staged directly. SetProperties commits it later.
        if(originValue==null)
        {
            entry.Properties["groupType"].Value = valueToSet;
            return;
        }

        // If the stored value cannot be parsed, originEnumValue stays at its default. That only
        // affects the Universal test below.
        Enum.TryParse(originValue.ToString(), out ActiveDirectoryGroupType originEnumValue);

        if ((valueToSet & ActiveDirectoryGroupType.Universal) == ActiveDirectoryGroupType.Universal || (originEnumValue & ActiveDirectoryGroupType.Universal) == ActiveDirectoryGroupType.Universal)
        {
            //Universal Groups are OpenSource - no need for a Trick to change this value!
            entry.Properties["groupType"].Value = valueToSet;
            return;
        }

        //Every non Universal Group is dependent to the Domain, to set this attribute you need to Trick the Domain
        //This is done by Setting an manipulated Value to the Attribute and then Setting the Original Value

        ActiveDirectoryGroupType trickValue = (valueToSet & ActiveDirectoryGroupType.Security) == ActiveDirectoryGroupType.Security
                                                  ? ActiveDirectoryGroupType.Security | ActiveDirectoryGroupType.Universal
                                                  : ActiveDirectoryGroupType.Universal;

        // The intermediate universal value keeps the Security bit when the target has it. It is
        // committed on its own before the final value, so the server sees two separate changes.
        entry.Properties["groupType"].Value = trickValue;
        entry.CommitChanges();

        // This second commit writes the requested value. Both commits also send any other
        // properties SetProperties had already staged.
        entry.Properties["groupType"].Value = valueToSet;
        entry.CommitChanges();
    }

    private string extractDistinguishedName(string ldapPath)
    {
        return ldapPath.Split('/').LastOrDefault();
    }

    /// <summary>
    /// Two nulls are equal, and one null is not. Otherwise key sets must match exactly and values
    /// must be equal by string ==.
    /// </summary>
    private bool dictionariesEqual(Dictionary<string, string> x, Dictionary<string, string> y)
    {
        if (x == null && y == null) return true;
        if (x == null || y == null) return false;
        if (x.Count != y.Count) return false;
        // After the count check, the two Except tests catch keys that differ when the counts
        // match. For example, {a,b} and {a,c} both have 2 keys but differ.
        if (x.Keys.Except(y.Keys).Any()) return false;
        if (y.Keys.Except(x.Keys).Any()) return false;

        foreach (string key in x.Keys)
            if (x[key] != y[key])
                return false;

        return true;
    }

    /// <summary>
    /// Goes to the framework logger once Load has run; before that, messages go to the console.
    /// </summary>
    private void logError(string errorMessage)
    {
        if (logger != null)
            logger.Error(GetType().Name, errorMessage);
        else
            Console.WriteLine(errorMessage);
    }

    /// <summary>
    /// Lists every schema class as configuration id 1, with its schema GUID and name. On an error,
    /// the classes read so far are kept and returned.
    /// </summary>
    private TechnologyConfigurationValueData[] getAllObjectClasses(ActiveDirectorySchema schema)
    {
        var allObjects = new List<TechnologyConfigurationValueData>();

        try
        {
            foreach (ActiveDirectorySchemaClass act in schema.FindAllClasses())
                allObjects.Add(new TechnologyConfigurationValueData(1, act.SchemaGuid.ToString(), act.Name));
        }
        catch (Exception ex)
        {
            logger?.Error(GetType().Name, $"errors reading object classes from schema: {ex}");
        }

        logger?.Debug(GetType().Name, $"{allObjects.Count} object class schemas found");

        return allObjects.ToArray();
    }

    /// <summary>
    /// Lists every schema attribute as configuration id 2 and adds a PropertyConfigurationData for
    /// names the pattern accepts. If the schema API fails, it falls back to an LDAP search of the
    /// schema naming context.
    /// </summary>
    private void getAllProperties(ActiveDirectorySchema schema,
                                  string propertyNameRegex,
                                  out List<TechnologyConfigurationValueData> configurationValues,
                                  out List<PropertyConfigurationData> propertyConfigurations)
    {
        configurationValues = new();
        propertyConfigurations = new();

        try
        {
            ReadOnlyActiveDirectorySchemaPropertyCollection allProperties = schema.FindAllProperties();
            // findAllProperties does not work for non administrative user accounts, because of missing read rights
            var regex = new System.Text.RegularExpressions.Regex(propertyNameRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Every attribute is listed, but only matching ones get a lower-cased configuration
            // entry.
            foreach (ActiveDirectorySchemaProperty adProp in allProperties)
            {
                configurationValues.Add(new TechnologyConfigurationValueData(2, adProp.SchemaGuid.ToString(), adProp.Name));
                if (regex.IsMatch(adProp.Name))
                    propertyConfigurations.Add(new PropertyConfigurationData
                                               {
                                                   TechnologyId = 1,
                                                   Name = adProp.Name.ToLower(),
                                                   DisplayName = adProp.CommonName,
                                                   DataType = 0,
                                                   IsHidden = hiddenPropertyNames.Contains(adProp.Name),
                                                   IsSingleValue = adProp.IsSingleValued
                                               });
            }
        }
        catch (Exception ex)
        {
            logger?.Error(GetType().Name, $"errors reading properties from schema: {ex}");
            logger?.Info(GetType().Name, "try another way to read properties...");
            // Values collected before the failure are discarded so the fallback does not duplicate
            // them. The fallback's out argument replaces propertyConfigurations as a whole.
            configurationValues.Clear();

            try
            {
                using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    string schemaNamingContext = (string)rootDSE.Properties["schemaNamingContext"].Value;
                    using (DirectoryEntry schemaRoot = new DirectoryEntry("LDAP://" + schemaNamingContext))
                    {
                        // The fallback returns ldapDisplayName → GUID text pairs. They are stored
                        // with id 2 like the schema API path, but with the GUID as value and the
                        // name as key.
                        var result = GetPropertiesForAllAttributesFromSchema(schemaRoot, propertyNameRegex, out propertyConfigurations);
                        foreach (var attribute in result)
                        {
                            configurationValues.Add(new(2, attribute.Value, attribute.Key));
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                logger?.Error(GetType().Name, $"errors reading properties from schema using another way: {ex2}");
            }
        }

        logger?.Debug(GetType().Name, $"{configurationValues.Count} property schemas found");
    }

    /// <summary>
    /// Reads the extended-rights entries from the configuration naming context. Each one whose
    /// validAccesses value is one of the three handled cases is mapped to a configuration id;
    /// others are logged and skipped.
    /// </summary>
    private TechnologyConfigurationValueData[] getAllExtendedRights()
    {
        var rights = new List<TechnologyConfigurationValueData>();
        string extendedRightsContainer = null;

        try
        {
            // read all extended rights
            using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
            {
                // root entry for extended rights
                var configurationNamingContext = (string)rootDSE.Properties["configurationNamingContext"].Value;
                // The container path is built from RootDSE, so it follows whichever forest the
                // process binds to by default.
                extendedRightsContainer = "LDAP://CN=Extended-Rights," + configurationNamingContext;
            }

            using (DirectoryEntry abc = new DirectoryEntry(extendedRightsContainer))
            {
                abc.RefreshCache();
                foreach (DirectoryEntry child in abc.Children)
                {
                    int configId;
                    // validAccesses 1<<3 maps to id 5, 0x30 to id 4, and 1<<8 to id 3. A child
                    // without validAccesses fails the int cast, which ends the loop; the rights
                    // found so far are still returned.
                    switch ((int)child.Properties["validAccesses"].Value)
                    {
                        case 1 << 3:
                            configId = 5;
                            break;
                        case 0x30:
                            configId = 4;
                            break;
                        case 1 << 8:
                            configId = 3;
                            break;
                        default:
                            // Substring(3) strips the three-character "CN=" prefix from the RDN,
                            // so "CN=Foo" is reported as "Foo".
                            logger?.Debug(GetType().Name, $"unexpected validAccesses found: {(int)child.Properties["validAccesses"].Value} for {child.Name.Substring(3)}");
                            configId = -1;
                            break;
                    }

                    if (configId != -1)
                        rights.Add(new TechnologyConfigurationValueData(configId, child.Properties["rightsGuid"].Value.ToString(), child.Name.Substring(3)));
                }
            }
        }
        catch (Exception ex2)
        {
            logger?.Error(GetType().Name, $"errors reading extended rights using path {extendedRightsContainer}: {ex2}");
        }

        logger?.Debug(GetType().Name, $"{rights.Count} extended rights found");
        return rights.ToArray();
    }

    /// <summary>
    /// Searches attributeSchema objects directly under the schema root. It returns ldapDisplayName
    /// → schemaIDGUID text and adds a PropertyConfigurationData for names the pattern accepts. On
    /// an error it returns what was collected so far.
    /// </summary>
    public Dictionary<string, string> GetPropertiesForAllAttributesFromSchema(DirectoryEntry schemaRoot, string propertyNameRegex, out List<PropertyConfigurationData> propertyConfigurations)
    {
        Dictionary<string, string> propertiesGuidDict = new Dictionary<string, string>();
        propertyConfigurations = new();

        try
        {
            DirectorySearcher ds = new DirectorySearcher(schemaRoot);

            // Setting a page size turns on paged results, so more entries come back than a single
            // response would hold.
            ds.PageSize = 1000; // load all
            ds.SearchScope = SearchScope.OneLevel;

            // objectCategory selects attribute definitions only; class definitions in the same
            // container are excluded.
            ds.Filter = "(objectCategory=attributeSchema)";
            ds.PropertiesToLoad.AddRange(new string[] { "adminDisplayName", "ldapdisplayname", "schemaidguid", "isSingleValued" });

            Regex regex = new Regex(propertyNameRegex, RegexOptions.IgnoreCase);

            using (var resultCollection = ds.FindAll())
            {
                foreach (SearchResult res in resultCollection)
                {
                    if (res.Properties.PropertyNames != null)
                    {
                        string adminDisplayName = null;
                        string ldapDisplayName = null;
                        string scemaIdGuid = null;
                        bool isSingleValued = false;
                        foreach (var propertyName in res.Properties.PropertyNames)
                        {
                            ResultPropertyValueCollection resultPropertyValueCollection = res.Properties[(string)propertyName];
                            // Result property names are compared lower-cased, so the casing the
                            // server uses for adminDisplayName or schemaIDGUID does not matter.
                            switch (((string)propertyName).ToLower())
                            {
                                case "admindisplayname":
                                    {
                                        adminDisplayName = resultPropertyValueCollection[0].ToString();
                                        break;
                                    }

                                case "ldapdisplayname":
                                    {
                                        ldapDisplayName = resultPropertyValueCollection[0].ToString();
                                        break;
                                    }

                                case "schemaidguid":
                                    {
                                        // schemaIDGUID is stored as 16 raw bytes. The Guid
                                        // constructor reads them in the GUID's own byte layout to
                                        // produce the usual text form.
                                        var guid = new Guid((byte[])resultPropertyValueCollection[0]);
                                        scemaIdGuid = guid.ToString();
                                        break;
                                    }

                                case "issinglevalued":
                                    {
                                        isSingleValued = Convert.ToBoolean(resultPropertyValueCollection[0]);
                                        break;
                                    }
                            }
                        }

                        // Entries without an ldapDisplayName are skipped. A later entry with the
                        // same name overwrites the earlier GUID.
                        if(ldapDisplayName != null)
                        {
                            propertiesGuidDict[ldapDisplayName] = scemaIdGuid;

                            // A missing adminDisplayName falls back to the LDAP name for
                            // DisplayName. The name is kept in its original casing.
                            if (regex.IsMatch(ldapDisplayName))
                                propertyConfigurations.Add(new PropertyConfigurationData
                                                           {
                                                               TechnologyId = 1,
                                                               Name = ldapDisplayName,
                                                               DisplayName = adminDisplayName ?? ldapDisplayName,
                                                               DataType = 0,
                                                               IsHidden = hiddenPropertyNames.Contains(ldapDisplayName),
                                                               IsSingleValue = isSingleValued
                                                           });
                        }
                    }
                }
                LogInfo($"{propertiesGuidDict.Count} attributes found");
            }

        }
        catch (Exception ex)
        {
            // Bind or search errors are only logged. The caller then receives an empty or partial
            // dictionary.
            logError(ex.Message);
        }

        return propertiesGuidDict;
    }

    #endregion
}
