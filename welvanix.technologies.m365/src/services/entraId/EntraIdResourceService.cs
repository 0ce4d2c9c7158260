/*
 * Presents an Entra ID tenant, read through a Graph service wrapper, as a tree of scan resources:
 * the tenant root, fixed containers such as Users or Groups, then one resource per directory
 * object, each filled with typed properties and an access control list. It also applies property,
 * membership and delete changes. Each EntraIdResourceContainer bundles the list, get, update and
 * fill delegates for one object kind, and the container id parsed from a uri selects it.
 * PropertyHandlers gathers every EntityPropertyHandler member by reflection so handlers can be
 * found by name. ACL tables are built once under aclLock on first use, and the user and
 * application lookups are cached behind their own locks.
 */
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.io;
using welvanix.technologies.core.constants;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.technologies.core;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.scanner;
using ResourceData = welvanix.technologies.core.data.scanner.ResourceData;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.converter;
using welvanix.technologies.m365.extensions;
using Microsoft.Graph.Models;
using Microsoft.Graph.Beta.Models;
using UnifiedRoleDefinition = Microsoft.Graph.Beta.Models.UnifiedRoleDefinition;
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.m365.constants;
using welvanix.technologies.m365.connector.entraId;
using welvanix.technologies.core.data.modification;
using System.Reflection;
using Microsoft.Graph.Users;
using Microsoft.Kiota.Abstractions;

namespace welvanix.technologies.m365.services.entraId
{
    /// <summary>
    /// Instance state depends on the Graph service given to the constructor, which the base class
    /// exposes as GraphService. That state covers the license handlers built from the tenant name,
    /// the lazily cached user, application and service principal lookups, and the ACL tables.
    /// </summary>
    public class EntraIdResourceService : HasGraphService
    {
        /// <summary>
        /// Name is the key each handler gets in PropertyHandlers, so it is also the property name
        /// that ChangeObjectProperties accepts. EntityPropertyName ties this handler to Entity.Id.
        /// FillResource adds it to every resource: the uri for the tenant root, the container id
        /// for containers and the object id for objects.
        /// </summary>
        public static readonly EntityPropertyHandler EntraId = new StringPropertyHandler
        {
            EntityPropertyName = nameof(Entity.Id),
            Name = "entraId",
            DisplayName = "Object ID",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler Description = new StringPropertyHandler
        {
            Name = "description",
            DisplayName = "Description"
        };
        public static readonly EntityPropertyHandler AccountEnabled = new BoolPropertyHandler
        {
            Name = "accountEnabled",
            DisplayName = "Account Enabled"
        };
        public static readonly EntityPropertyHandler DisplayName = new StringPropertyHandler
        {
            Name = "displayName",
            DisplayName = "Display Name"
        };
        public static readonly EntityPropertyHandler GivenName = new StringPropertyHandler
        {
            Name = "givenName",
            DisplayName = "First Name"
        };
        public static readonly EntityPropertyHandler Surname = new StringPropertyHandler
        {
            Name = "surname",
            DisplayName = "Last Name"
        };
        public static readonly EntityPropertyHandler UserPrincipalName = new StringPropertyHandler
        {
            Name = "userPrincipalName",
            DisplayName = "User Principal Name"
        };
        public static readonly EntityPropertyHandler UserType = new StringPropertyHandler
        {
            Name = "userType",
            DisplayName = "User Type"
        };
        public static readonly EntityPropertyHandler Identities = new IdentitiesPropertyHandler
        {
            Name = "identities",
            DisplayName = "Identities",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler CreatedDateTime = new DateTimePropertyHandler
        {
            Name = "createdDateTime",
            DisplayName = "Created Date Time",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler CreationType = new StringPropertyHandler
        {
            Name = "creationType",
            DisplayName = "Creation Type",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler LastPasswordChangeDateTime = new DateTimePropertyHandler
        {
            Name = "lastPasswordChangeDateTime",
            DisplayName = "Last Password Change Date Time",
            IsReadOnly = true
        };
        /// <summary>
        /// Registered as invitationState but bound through EntityPropertyName to
        /// User.ExternalUserState, so the name shown and the native member differ.
        /// </summary>
        public static readonly EntityPropertyHandler InvitationState = new StringPropertyHandler
        {
            EntityPropertyName = nameof(User.ExternalUserState),
            Name = "invitationState",
            DisplayName = "Invitation State",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler PasswordPolicies = new StringPropertyHandler
        {
            Name = "passwordPolicies",
            DisplayName = "Password Policies",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler PreferredLanguage = new StringPropertyHandler
        {
            Name = "preferredLanguage",
            DisplayName = "Preferred Language"
        };
        /// <summary>
        /// This handler and the two user sign-in handlers below it all read User.SignInActivity and
        /// differ only in handler type. FillUserResource copies SignInActivity from the
        /// UserSignInActivities cache before adding properties, so a user without a cache entry
        /// keeps whatever GetUser returned for that member.
        /// </summary>
        public static readonly EntityPropertyHandler LastInteractiveSignInDateTime = new LastInteractiveSignInDateTimePropertyHandler
        {
            EntityPropertyName = nameof(User.SignInActivity),
            Name = "lastInteractiveSignInDateTime",
            DisplayName = "Last Interactive Sign In"
        };
        public static readonly EntityPropertyHandler ApproximateLastSignInDateTime = new DateTimePropertyHandler
        {
            Name = "approximateLastSignInDateTime",
            DisplayName = "Approximate Last Sign In",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler LastNonInteractiveSignInDateTime = new LastNonInteractiveSignInDateTimePropertyHandler
        {
            EntityPropertyName = nameof(User.SignInActivity),
            Name = "lastNonInteractiveSignInDateTime",
            DisplayName = "Last Non Interactive Sign In"
        };
        public static readonly EntityPropertyHandler LastSignInDateTime = new LastSignInDateTimePropertyHandler
        {
            EntityPropertyName = nameof(User.SignInActivity),
            Name = "lastSignInDateTime",
            DisplayName = "Last Sign In",
            IsHidden = true
        };

        /// <summary>
        /// Bound to a member named "LastSignInActivity". FillApplicationResource applies this
        /// handler and the next one to the ServicePrincipalSignInActivity found by AppId, not to
        /// the Application itself.
        /// </summary>
        public static readonly EntityPropertyHandler ApplicationLastSignInDateTime = new LastInteractiveSignInDateTimePropertyHandler
        {
            EntityPropertyName = "LastSignInActivity",
            Name = "applicationLastSignInDateTime",
            DisplayName = "Last Sign In Date Time"
        };
        public static readonly EntityPropertyHandler ApplicationLastNonInteractiveSignInDateTime = new LastNonInteractiveSignInDateTimePropertyHandler
        {
            EntityPropertyName = "LastSignInActivity",
            Name = "applicationLastNonInteractiveSignInDateTime",
            DisplayName = "Last Non Interactive Sign In Date Time",
            IsReadOnly = true
        };

        /// <summary>
        /// Reads User.AuthorizationInfo and is read-only. FillUserResource is the only fill method
        /// here that lists it.
        /// </summary>
        public static readonly EntityPropertyHandler CertificateUserIds = new CertificateUserIdsPropertyHandler
        {
            EntityPropertyName = nameof(User.AuthorizationInfo),
            Name = "certificateUserIds",
            DisplayName = "Certificate User Ids",
            IsReadOnly = true
        };
        /// <summary>
        /// These six handlers are instance properties because they need the tenant name, and two of
        /// them also need the subscribed SKUs. initialize sets them in the constructor, so they are
        /// already set by the time PropertyHandlers collects them by reflection.
        /// </summary>
        public EntityPropertyHandler AssignedLicenses { get; private set; }
        public EntityPropertyHandler InheritedLicenses { get; private set; }
        public EntityPropertyHandler InheritedLicenseGroups { get; private set; }
        public EntityPropertyHandler AssignedPlans { get; private set; }
        public EntityPropertyHandler ProvisionedPlans { get; private set; }
        public EntityPropertyHandler ServicePlans { get; private set; }
        /// <summary>
        /// Built lazily under appRoleAssignmentsLock from the full service principal list and then
        /// kept for the life of this instance. Building PropertyHandlers reads every handler
        /// property, which includes this getter, so building that dictionary also triggers the
        /// GetServicePrincipals call.
        /// </summary>
        public EntityPropertyHandler AppRoleAssignments
        {
            get
            {
                lock (appRoleAssignmentsLock)
                {
                    if (appRoleAssignments != null) return appRoleAssignments;

                    appRoleAssignments = new AppRoleAssignmentsPropertyHandler(GraphService.GetServicePrincipals());
                    return appRoleAssignments;
                }
            }
        }
        /// <summary>
        /// Backing field for AppRoleAssignments. It is null until the first read, and it is
        /// private, so the reflection in PropertyHandlers sees only the public property.
        /// </summary>
        private EntityPropertyHandler appRoleAssignments;

        public static readonly EntityPropertyHandler JobTitle = new StringPropertyHandler
        {
            Name = "jobTitle",
            DisplayName = "Job Title"
        };
        public static readonly EntityPropertyHandler CompanyName = new StringPropertyHandler
        {
            Name = "companyName",
            DisplayName = "Company Name"
        };
        public static readonly EntityPropertyHandler Department = new StringPropertyHandler
        {
            Name = "department",
            DisplayName = "Department"
        };
        public static readonly EntityPropertyHandler EmployeeId = new StringPropertyHandler
        {
            Name = "employeeId",
            DisplayName = "Employee Id"
        };
        public static readonly EntityPropertyHandler EmployeeType = new StringPropertyHandler
        {
            Name = "employeeType",
            DisplayName = "Employee Type"
        };
        public static readonly EntityPropertyHandler HireDate = new DateTimePropertyHandler
        {
            Name = "hireDate",
            DisplayName = "Hire Date"
        };
        /// <summary>
        /// CostCenter and Division both read User.EmployeeOrgData and are told apart only by their
        /// handler types.
        /// </summary>
        public static readonly EntityPropertyHandler CostCenter = new CostCenterPropertyHandler
        {
            EntityPropertyName = nameof(User.EmployeeOrgData),
            Name = "costCenter",
            DisplayName = "Cost Center"
        };
        public static readonly EntityPropertyHandler Division = new DivisionPropertyHandler
        {
            EntityPropertyName = nameof(User.EmployeeOrgData),
            Name = "division",
            DisplayName = "Division"
        };
        public static readonly EntityPropertyHandler OfficeLocation = new StringPropertyHandler
        {
            Name = "officeLocation",
            DisplayName = "Office Location"
        };
        /// <summary>
        /// Used by both FillUserResource and FillOrgContactResource, so a single handler serves
        /// both the User and OrgContact manager members.
        /// </summary>
        public static readonly EntityPropertyHandler Manager = new DirectoryObjectPropertyHandler
        {
            Name = "manager",
            DisplayName = "Manager"
        };
        public static readonly EntityPropertyHandler Mail = new StringPropertyHandler
        {
            Name = "mail",
            DisplayName = "Mail"
        };
        public static readonly EntityPropertyHandler MailNickname = new StringPropertyHandler
        {
            Name = "mailNickname",
            DisplayName = "Mail Nickname"
        };
        public static readonly EntityPropertyHandler StreetAddress = new StringPropertyHandler
        {
            Name = "streetAddress",
            DisplayName = "Street Address"
        };
        public static readonly EntityPropertyHandler City = new StringPropertyHandler
        {
            Name = "city",
            DisplayName = "City"
        };
        public static readonly EntityPropertyHandler State = new StringPropertyHandler
        {
            Name = "state",
            DisplayName = "State"
        };
        public static readonly EntityPropertyHandler Country = new StringPropertyHandler
        {
            Name = "country",
            DisplayName = "Country"
        };
        public static readonly EntityPropertyHandler BusinessPhones = new StringListPropertyHandler
        {
            Name = "businessPhones",
            DisplayName = "Business Phones"
        };
        public static readonly EntityPropertyHandler MobilePhone = new StringPropertyHandler
        {
            Name = "mobilePhone",
            DisplayName = "Mobile Phone"
        };
        public static readonly EntityPropertyHandler OtherMails = new StringListPropertyHandler
        {
            Name = "otherMails",
            DisplayName = "Other Mails"
        };
        public static readonly EntityPropertyHandler ProxyAddresses = new StringListPropertyHandler
        {
            Name = "proxyAddresses",
            DisplayName = "Proxy Addresses"
        };
        public static readonly EntityPropertyHandler FaxNumber = new StringPropertyHandler
        {
            Name = "faxNumber",
            DisplayName = "Fax Number"
        };
        public static readonly EntityPropertyHandler ImAddresses = new StringListPropertyHandler
        {
            Name = "imAddresses",
            DisplayName = "Im Addresses"
        };
        public static readonly EntityPropertyHandler AgeGroup = new StringPropertyHandler
        {
            Name = "ageGroup",
            DisplayName = "Age Group"
        };
        public static readonly EntityPropertyHandler LegalAgeGroupClassification = new StringPropertyHandler
        {
            Name = "legalAgeGroupClassification",
            DisplayName = "Legal Age Group Classification"
        };
        public static readonly EntityPropertyHandler ConsentProvidedForMinor = new StringPropertyHandler
        {
            Name = "consentProvidedForMinor",
            DisplayName = "Consent Provided For Minor"
        };
        public static readonly EntityPropertyHandler UsageLocation = new StringPropertyHandler
        {
            Name = "usageLocation",
            DisplayName = "Usage Location"
        };
        public static readonly EntityPropertyHandler PreferredDataLocation = new StringPropertyHandler
        {
            Name = "preferredDataLocation",
            DisplayName = "Preferred Data Location"
        };
        public static readonly EntityPropertyHandler OnPremisesSecurityIdentifier = new StringPropertyHandler
        {
            Name = "onPremisesSecurityIdentifier",
            DisplayName = "On Premises Security Identifier",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler OnPremisesSyncEnabled = new StringPropertyHandler
        {
            Name = "onPremisesSyncEnabled",
            DisplayName = "On Premises Sync Enabled",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler OnPremisesLastSyncDateTime = new DateTimePropertyHandler
        {
            Name = "onPremisesLastSyncDateTime",
            DisplayName = "On Premises Last Sync Date Time",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler OnPremisesImmutableId = new StringPropertyHandler
        {
            Name = "onPremisesImmutableId",
            DisplayName = "On Premises Immutable Id",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler OnPremisesDistinguishedName = new StringPropertyHandler
        {
            Name = "onPremisesDistinguishedName",
            DisplayName = "On Premises Distinguished Name",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler OnPremisesUserPrincipalName = new StringPropertyHandler
        {
            Name = "onPremisesUserPrincipalName",
            DisplayName = "On Premises User Principal Name",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler DeletedPlans = new DeletedPlansPropertyHandler
        {
            Name = "deletedPlans",
            DisplayName = "Deleted Plans"
        };
        /// <summary>
        /// Hidden handlers such as this one are still registered in PropertyHandlers and are still
        /// filled. IsHidden is carried in the handler and does not affect whether the value is
        /// collected.
        /// </summary>
        public static readonly EntityPropertyHandler AssignedLicenseNames = new AssignedLicenseNamesPropertyHandler
        {
            Name = "assignedLicenseNames",
            DisplayName = "Assigned License Names",
            IsHidden = true
        };
        public static readonly EntityPropertyHandler MembershipRule = new StringPropertyHandler
        {
            Name = "membershipRule",
            DisplayName = "Membership Rule"
        };
        public static readonly EntityPropertyHandler Visibility = new StringPropertyHandler
        {
            Name = "visibility",
            DisplayName = "Visibility"
        };
        public static readonly EntityPropertyHandler RoleTemplateId = new StringPropertyHandler
        {
            Name = "roleTemplateId",
            DisplayName = "Role Template Id"
        };
        public static readonly EntityPropertyHandler ApplicationId = new StringPropertyHandler
        {
            Name = "appId",
            DisplayName = "Application ID",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler DeviceId = new StringPropertyHandler
        {
            Name = "deviceId",
            DisplayName = "Device Id",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler SignInAudience = new StringPropertyHandler
        {
            Name = "signInAudience",
            DisplayName = "Sign In Audience",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler AppliesTo = new StringPropertyHandler
        {
            Name = "appliesTo",
            DisplayName = "Applies To",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler ConsumedUnits = new IntegerPropertyHandler
        {
            Name = "consumedUnits",
            DisplayName = "Consumed Units",
            IsReadOnly = true
        };
        /// <summary>
        /// Members is read-only here. Membership is changed through ChangeGroupMembership, not
        /// through ChangeObjectProperties.
        /// </summary>
        public static readonly EntityPropertyHandler Members = new DirectoryObjectsPropertyHandler
        {
            Name = "members",
            DisplayName = "Members",
            IsReadOnly = true
        };
        /// <summary>
        /// This handler and the next two are bound to the same "Members" list as Members and are
        /// hidden. FillDirectoryRoleResource adds all four, so one member list yields several
        /// derived views.
        /// </summary>
        public static readonly EntityPropertyHandler MemberUserPrincipalNames = new MemberUserPrincipalNamesPropertyHandler
        {
            Name = "memberUserPrincipalNames",
            DisplayName = "Member User Principal Names",
            EntityPropertyName = "Members",
            IsHidden = true,
        };
        public static readonly EntityPropertyHandler MemberUserMails = new MemberUserMailsPropertyHandler
        {
            Name = "memberUserMails",
            DisplayName = "Member User Mails",
            EntityPropertyName = "Members",
            IsHidden = true,
        };
        public static readonly EntityPropertyHandler OnPremMembers = new OnPremMembersEntityPropertyHandler
        {
            Name = "onPremMembers",
            DisplayName = "On Prem Members",
            EntityPropertyName = "Members",
            IsHidden = true,
        };
        public static readonly EntityPropertyHandler OwnedDevices = new DirectoryObjectsPropertyHandler
        {
            Name = "ownedDevices",
            DisplayName = "Owned Devices",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler RegisteredDevices = new DirectoryObjectsPropertyHandler
        {
            Name = "registeredDevices",
            DisplayName = "Registered Devices",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler CapabilityStatus = new StringPropertyHandler
        {
            Name = "capabilityStatus",
            DisplayName = "Capability Status"
        };
        public static readonly EntityPropertyHandler SkuId = new StringPropertyHandler
        {
            Name = "skuId",
            DisplayName = "Sku Id",
            IsReadOnly = true

        };
        public static readonly EntityPropertyHandler SkuPartNumber = new StringPropertyHandler
        {
            Name = "skuPartNumber",
            DisplayName = "Sku Part Number",
            IsReadOnly = true
        };
        /// <summary>
        /// The three prepaid handlers all read SubscribedSku.PrepaidUnits and differ only by
        /// handler type. FillSubscribedSkuResource is the only method that adds them.
        /// </summary>
        public static readonly EntityPropertyHandler PrepaidUnitsEnabled = new PrepaidUnitsEnabledPropertyHandler
        {
            EntityPropertyName = nameof(SubscribedSku.PrepaidUnits),
            Name = "prepaidUnitsEnabled",
            DisplayName = "Prepaid Units Enabled",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler PrepaidUnitsSuspended = new PrepaidUnitsSuspendedPropertyHandler
        {
            EntityPropertyName = nameof(SubscribedSku.PrepaidUnits),
            Name = "prepaidUnitsSuspended",
            DisplayName = "Prepaid Units Suspended",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler PrepaidUnitsWarning = new PrepaidUnitsWarningPropertyHandler
        {
            EntityPropertyName = nameof(SubscribedSku.PrepaidUnits),
            Name = "prepaidUnitsWarning",
            DisplayName = "Prepaid Units Warning",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler Addresses = new AdressesPropertyHandler
        {
            Name = "addresses",
            DisplayName = "Addresses",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler Phones = new PhonesPropertyHandler
        {
            Name = "phones",
            DisplayName = "Phones",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler DeviceOwnership = new StringPropertyHandler
        {
            Name = "deviceOwnership",
            DisplayName = "Device Ownership",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler RegisteredUsers = new DirectoryObjectsPropertyHandler
        {
            Name = "registeredUsers",
            DisplayName = "Registered Users",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler DeviceCategory = new StringPropertyHandler
        {
            Name = "deviceCategory",
            DisplayName = "Device Category"
        };
        public static readonly EntityPropertyHandler Info = new StringPropertyHandler
        {
            Name = "info",
            DisplayName = "Info"
        };
        public static readonly EntityPropertyHandler AppDescription = new StringPropertyHandler
        {
            Name = "appDescription",
            DisplayName = "AppDescription",
        };
        public static readonly EntityPropertyHandler ServicePrincipalType = new StringPropertyHandler
        {
            Name = "servicePrincipalType",
            DisplayName = "Service Principal Type",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler ServicePrincipalNames = new StringListPropertyHandler
        {
            Name = "servicePrincipalNames",
            DisplayName = "Service Principal Names",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler GroupTypes = new StringListPropertyHandler
        {
            Name = "groupTypes",
            DisplayName = "Group Types",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler Tags = new StringListPropertyHandler
        {
            Name = "tags",
            DisplayName = "Tags",
            IsReadOnly = true
        };

        public static readonly EntityPropertyHandler MailEnabled = new BoolPropertyHandler
        {
            Name = "mailEnabled",
            DisplayName = "Mail Enabled"
        };
        public static readonly EntityPropertyHandler SecurityEnabled = new BoolPropertyHandler
        {
            Name = "securityEnabled",
            DisplayName = "Security Enabled"
        };
        public static readonly EntityPropertyHandler ScopedMembers = new ScopedMembersPropertyHandler
        {
            Name = "scopedMembers",
            DisplayName = "Scoped Members",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler AppPasswordCredentials = new PasswordCredentialsPropertyHandler
        {
            EntityPropertyName = nameof(Application.PasswordCredentials),
            Name = "appPasswordCredentials",
            DisplayName = "Password Credentials"
        };
        public static readonly EntityPropertyHandler AppRoles = new AppRolesPropertyHandler
        {
            Name = "appRoles",
            DisplayName = "AppRoles"
        };
        public static readonly EntityPropertyHandler ProvisioningStatus = new StringPropertyHandler
        {
            Name = "provisioningStatus",
            DisplayName = "Provisioning Status",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler ServicePlanName = new ServicePlanNamePropertyHandler
        {
            Name = "servicePlanName",
            DisplayName = "Service Plan Name",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler LicenseName = new LicenseNamePropertyHandler
        {
            Name = "licenseName",
            DisplayName = "License Name",
            IsReadOnly = true
        };
        /// <summary>
        /// This handler and the next one read UnifiedRoleDefinition members.
        /// FillDirectoryRoleResource adds them only when a role definition with the role's template
        /// id is found.
        /// </summary>
        public static readonly EntityPropertyHandler IsBuiltInRole = new BoolPropertyHandler
        {
            EntityPropertyName = nameof(UnifiedRoleDefinition.IsBuiltIn),
            Name = "isBuiltInRole",
            DisplayName = "Is BuiltIn Role",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler IsPrivilegedRole = new BoolPropertyHandler
        {
            EntityPropertyName = nameof(UnifiedRoleDefinition.IsPrivileged),
            Name = "isPrivilegedRole",
            DisplayName = "Is Privileged Role",
            IsReadOnly = true
        };
        /// <summary>
        /// Static field initializers run in textual order, so this field must stay above the four
        /// count handlers that read it. If it were moved below them, they would read the bool
        /// default of false no matter what value is written here.
        /// </summary>
        private static readonly bool bestPracticesPropertiesHidden = false;
        /// <summary>
        /// The four count handlers below are filled only on the Roles container resource, by
        /// FillRolesContainerResource, and never on a single object.
        /// </summary>
        public static readonly EntityPropertyHandler GlobalAdminCount = new IntegerPropertyHandler
        {
            Name = "globalAdminCount",
            DisplayName = "Number of Global Admins",
            IsReadOnly = true,
            IsHidden = bestPracticesPropertiesHidden
        };
        public static readonly EntityPropertyHandler PrivilegedRoleAssignmentsCount = new IntegerPropertyHandler
        {
            Name = "privilegedRoleAssignmentsCount",
            DisplayName = "Number of Privileged Role Assignments",
            IsReadOnly = true,
            IsHidden = bestPracticesPropertiesHidden
        };
        public static readonly EntityPropertyHandler DirectUserRoleAssignmentsCount = new IntegerPropertyHandler
        {
            Name = "directUserRoleAssignmentsCount",
            DisplayName = "Number of Direct User Role Assignments",
            IsReadOnly = true,
            IsHidden = bestPracticesPropertiesHidden
        };
        public static readonly EntityPropertyHandler OnpremAccountsRoleAssignmentsCount = new IntegerPropertyHandler
        {
            Name = "onpremAccountsRoleAssignmentsCount",
            DisplayName = "Number of Onprem Accounts Role Assignments",
            IsReadOnly = true,
            IsHidden = bestPracticesPropertiesHidden
        };
        public static readonly EntityPropertyHandler IsTrial = new BoolPropertyHandler
        {
            Name = "isTrial",
            DisplayName = "Is Trial",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler NextLifecycleDateTime = new DateTimePropertyHandler
        {
            Name = "nextLifecycleDateTime",
            DisplayName = "Next Lifecycle DateTime",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler TotalLicenses = new IntegerPropertyHandler
        {
            Name = "totalLicenses",
            DisplayName = "Total Licenses",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler SubscriptionStatus = new StringPropertyHandler
        {
            Name = "status",
            DisplayName = "Status",
            IsReadOnly = true
        };
        public static readonly EntityPropertyHandler dummyProp = new StringPropertyHandler
        {
            Name = "dummy",
            DisplayName = "Dummy"
        };

        /// <summary>
        /// Cache behind PropertyHandlers. It stays null until the first read of that property.
        /// </summary>
        public Dictionary<string, EntityPropertyHandler> propertyHandlers;
        /// <summary>
        /// userSignInActivities and userLicenseStates are both keyed by user id.
        /// getSelectedUserProperties fills them together under userSelectedPropertiesLock.
        /// </summary>
        private Dictionary<string, SignInActivity> userSignInActivities;
        private Dictionary<string, List<LicenseAssignmentState>> userLicenseStates;
        /// <summary>
        /// Keyed by application AppId and filled once by the ApplicationSignInActivities getter.
        /// </summary>
        private Dictionary<string, ServicePrincipalSignInActivity> applicationSignInActivities;
        /// <summary>
        /// Maps an application AppId to its matching service principal. The value can be null when
        /// no service principal shares that AppId.
        /// </summary>
        private Dictionary<string, ServicePrincipal> appIdServicePrincipal;
        private readonly object appRoleAssignmentsLock = new object();
        /// <summary>
        /// The fill methods compare the count of each prefetched relation with 20, or with 100 for
        /// user registered devices. A null list, or one of exactly that size, is fetched again in
        /// full; any other count is kept as it is. Example: a group with 12 members keeps its list,
        /// while one with exactly 20 triggers GetGroupMembers.
        /// </summary>
        public const int DefaultMaxRelationResponseCount = 20;
        public const int DefaultMaxRegisteredDevicesRelationResponseCount = 100;
        /// <summary>
        /// Copied into every ACE that getAces creates. Other ACEs copy it from their source.
        /// </summary>
        public const byte DefaultHierarchyFlags = 7;
        /// <summary>
        /// Only role actions that start with this prefix, compared case-insensitively, are turned
        /// into ACEs.
        /// </summary>
        public const string PermissionScopeMicrosoftDirectory = "microsoft.directory";
        /// <summary>
        /// Key of the extended property that holds the property path split off a role action.
        /// Example: "manager/update" yields the value "manager".
        /// </summary>
        public const string ExtendedPropertyNameAppliesToProperty = "appliesToProperty";
        /// <summary>
        /// These condition strings are compared exactly with RolePermission.Condition. Self ACEs
        /// are applied to the entity itself and owner ACEs to the entity's owners in GetEntityAcl.
        /// </summary>
        public const string PermissionConditionResourceIsSelf = "$ResourceIsSelf";
        public const string PermissionConditionSubjectIsOwner = "$SubjectIsOwner";
        /// <summary>
        /// Suffix table for getAces, which takes the first entry that an action ends with. Longer
        /// forms such as "allProperties/read" and "standard/read" must stay ahead of their suffix
        /// "read". Otherwise "allProperties/read" would match "read" and be split into the property
        /// "allProperties" with the right "read".
        /// </summary>
        private readonly string[] Permissions = new string[]
                {
                    "allProperties/allTasks",
                    "allProperties/update",
                    "allProperties/read",
                    "standard/read",
                    "standard/limitedRead",
                    "standard/restrictedRead",
                    "basic/update",
                    "read",
                    "limitedRead",
                    "restrictedRead",
                    "create",
                    "delete",
                    "update",
                    "createAsOwner",
                    "convertExternalToInternalMemberUser",
                    "assignLicense",
                    "disable",
                    "enable",
                    "inviteGuest",
                    "invalidateAllRefreshTokens",
                    "reprocessLicenseAssignment",
                    "restore",
                    "manage",
                    "changePassword",
                    "getPasswordSingleSignOnCredentials",
                    "managePasswordSingleSignOnCredentials",
                    "activateServicePlan",
                    "managePermissionGrantsForAll.microsoft-application-admin",
                    "managePermissionGrantsForAll.microsoft-company-admin"
                };
        /// <summary>
        /// These locks guard separate lazy caches. User sign-ins and license states share
        /// userSelectedPropertiesLock because one loader fills both maps.
        /// </summary>
        private readonly object userSelectedPropertiesLock = new object();
        private readonly object applicationSignInActivitiesLock = new object();
        private readonly object appIdServicePrincipalLock = new object();
        /// <summary>
        /// One entry per container. Users and Guest-Users share type User and permission type
        /// "users", so both get the same container ACL. Licenses keeps only SKUs whose AppliesTo
        /// equals "User". Subscriptions and Service-Plans have no-op updates and find one object by
        /// scanning the full list. Only Roles adds container data, through
        /// FillRolesContainerResource. permissionType must match the entity-type segment of role
        /// actions, because getEntityPermissions drops actions for types that no container
        /// declares.
        /// </summary>
        private readonly List<EntraIdResourceContainer> ResourceContainers = new List<EntraIdResourceContainer>
        {
            new EntraIdResourceContainer (
                nativeObjectType: typeof(Application),
                containerName: "App-Registrations",
                permissionType: "applications",
                getNativeObjects: (service) => service.GetApplications(),
                getNativeObject: (service,id) => service.GetApplication(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateApplication(id,updateEntity as Microsoft.Graph.Models.Application),
                fillResource: (service, data, entity) => service.FillApplicationResource(ref data, entity as Application),
                FolderObjectType: ResourceTypes.EntraIdApplicationDirectory
            ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(Device),
                containerName: "Devices",
                permissionType: "devices",
                getNativeObjects: (service) => service.GetDevices(),
                getNativeObject: (service, id) => service.GetDevice(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateDevice(id,updateEntity as Microsoft.Graph.Models.Device),
                fillResource: (service, data, entity) => service.FillDeviceResource(ref data, entity as Device),
                FolderObjectType: ResourceTypes.EntraIdDeviceDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(ServicePrincipal),
                containerName: "Applications",
                permissionType: "servicePrincipals",
                getNativeObjects: (service) => service.GetServicePrincipals().ToArray(),
                getNativeObject: (service, id) => service.GetServicePrincipal(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateServicePrincipal(id,updateEntity as Microsoft.Graph.Models.ServicePrincipal),
                fillResource: (service, data, entity) => service.FillServicePrincipalResource(ref data, entity as ServicePrincipal),
                FolderObjectType: ResourceTypes.EntraIdEnterpriseApplicationDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(Group),
                containerName: "Groups",
                permissionType: "groups",
                getNativeObjects: (service) => service.GetGroups(),
                getNativeObject: (service, id) => service.GetGroup(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateGroup(id,updateEntity as Microsoft.Graph.Models.Group),
                fillResource: (service, data, entity) => service.FillGroupResource(ref data, entity as Group),
                FolderObjectType: ResourceTypes.EntraIdSecurityGroupsDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(SubscribedSku),
                containerName: "Licenses",
                permissionType: "subscribedSkus",
                getNativeObjects: (M365Tenant) => M365Tenant.GetSubscribedSkus().Where(sku => sku.AppliesTo.Equals("User")).ToArray(),
                getNativeObject: (M365Tenant, id) => M365Tenant.GetSubscribedSku(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateSubscribedSku(id,updateEntity as Microsoft.Graph.Models.SubscribedSku),
                fillResource: (service, data, entity) => service.FillSubscribedSkuResource(ref data, entity as SubscribedSku),
                FolderObjectType: ResourceTypes.EntraIdLicensesDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(CompanySubscription),
                containerName: "Subscriptions",
                permissionType: "subscriptions",
                getNativeObjects: (service) => service.GetCompanySubscriptions(),
                getNativeObject: (service, id) => service.GetCompanySubscriptions().FirstOrDefault(subscription => subscription.Id == id),
                updateNativeObject:(service,id,updateEntity) => { return; },
                fillResource: (service, data, entity) => service.FillSubscriptionResource(ref data, entity as CompanySubscription),
                FolderObjectType: ResourceTypes.EntraIdLicensesDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(ServicePlanInfo),
                containerName: "Service-Plans",
                permissionType: "subscribedSkus",
                getNativeObjects: (service) => service.GetServicePlans(),
                getNativeObject: (service, id) => service.GetServicePlans().FirstOrDefault(plan => plan.ServicePlanId?.ToString().Equals(id)??false),
                updateNativeObject:(service,id,updateEntity) => { return; },
                fillResource: (service, data, entity) => service.FillServicePlanResource(ref data, entity as ServicePlanInfo),
                FolderObjectType: ResourceTypes.EntraIdLicensesDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(OrgContact),
                containerName: "Organizational-Contacts",
                permissionType: "orgContacts",
                getNativeObjects: (service) => service.GetOrgContacts(),
                getNativeObject: (service,id) => service.GetOrgContact(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateOrgContact(id,updateEntity as Microsoft.Graph.Models.OrgContact),
                fillResource: (service, data, entity) => service.FillOrgContactResource(ref data, entity as OrgContact),
                FolderObjectType: ResourceTypes.EntraIdUsersDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(User),
                containerName: "Users",
                permissionType: "users",
                getNativeObjects: (service) => service.GetUsers(configuration =>
                {
                    // The listing only needs ids to build child uris. The full user is fetched
                    // later by GetUser, through InitializeScanResource or FillResource. Top sets
                    // the page size to 999.
                    configuration.QueryParameters.Top = 999;
                    configuration.QueryParameters.Filter = "userType eq 'Member'";
                    configuration.QueryParameters.Select = new string[] {"id"};
                }),
                getNativeObject: (service, id) => service.GetUser(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateUser(id,updateEntity as Microsoft.Graph.Models.User),
                fillResource: (service, data, entity) => service.FillUserResource(ref data, entity as User),
                FolderObjectType: ResourceTypes.EntraIdUsersDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(User),
                containerName: "Guest-Users",
                permissionType: "users",
                getNativeObjects: (service) => service.GetUsers(configuration =>
                {
                    // Same query as the Users container, but filtered to guests, so every user is
                    // listed under exactly one of the two containers by userType.
                    configuration.QueryParameters.Top = 999;
                    configuration.QueryParameters.Filter = "userType eq 'Guest'";
                    configuration.QueryParameters.Select = new string[] {"id"};
                }),
                getNativeObject: (service, id) => service.GetUser(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateUser(id,updateEntity as Microsoft.Graph.Models.User),
                fillResource: (service, data, entity) => service.FillUserResource(ref data, entity as User),
                FolderObjectType: ResourceTypes.EntraIdUsersDirectory
                ),
            new EntraIdResourceContainer(
                nativeObjectType: typeof(DirectoryRole),
                containerName: "Roles",
                permissionType: "directoryRoles",
                getNativeObjects: (service) => service.GetDirectoryRoles(),
                getNativeObject: (service, id) => service.GetDirectoryRole(id),
                updateNativeObject:(service,id,updateEntity) => service.UpdateRole(id,updateEntity as Microsoft.Graph.Models.DirectoryRole),
                fillResource: (service, data, entity) => service.FillDirectoryRoleResource(ref data, entity as DirectoryRole),
                FolderObjectType: ResourceTypes.EntraIdSecurityGroupsDirectory,
                fillRootContainerResource: (service,data,nativeObject) => service.FillRolesContainerResource(ref data, nativeObject)
                )
        };


        /// <summary>
        /// All four ACE tables are keyed by entity type, such as "users". The container table holds
        /// ACEs addressed to directory role ids. The entity table holds inherited copies of those
        /// ACEs. The self and owner tables hold ACEs whose account id is a role template id, which
        /// GetEntityAcl re-addresses to a real account.
        /// </summary>
        public Dictionary<string, List<AccessControlListEntryData>> ContainerDirectoryRoleAces = new ();
        public Dictionary<string, List<AccessControlListEntryData>> EntityDirectoryRoleAces = new ();
        public Dictionary<string, List<AccessControlListEntryData>> EntitySelfTemplateIdAces = new ();
        public Dictionary<string, List<AccessControlListEntryData>> EntityOwnerTemplateIdAces = new ();
        /// <summary>
        /// Maps an entity id to the template ids of the roles it holds. initializeAcls also gives
        /// every member user one fixed template id and every guest another, so that self ACEs
        /// defined for those templates reach them.
        /// </summary>
        public Dictionary<string, string[]> EntityIdMemberOfRoleTemplateIds = new ();
        /// <summary>
        /// aclLock guards the ACL tables, and aclsGenerated makes initializeAcls run only once for
        /// the life of this instance.
        /// </summary>
        private readonly object aclLock = new object();
        private bool aclsGenerated = false;

        /// <summary>
        /// initialize runs at construction and makes two Graph calls, for the tenant name and the
        /// subscribed SKUs. No exception from those calls is caught here.
        /// </summary>
        public EntraIdResourceService(IDisposable graphService) : base(graphService)
        {
            initialize();
        }
        /// <summary>
        /// Accepts only an object that is already an EntraIdResourceService, or a type derived from
        /// it. Any other object throws, with its runtime type named in the message.
        /// </summary>
        public static EntraIdResourceService FromResourceConnection(IDisposable resourceConnection)
        {
            if (resourceConnection is EntraIdResourceService service) return service;
            throw new Exception($"resourceConnection object of type '{resourceConnection.GetType()}' can not be cast into '{nameof(EntraIdResourceService)}'");
        }
        /// <summary>
        /// Built on the first read and then reused. If the build failed, the empty dictionary from
        /// the catch block is reused instead.
        /// </summary>
        public Dictionary<string, EntityPropertyHandler> PropertyHandlers
        {
            get
            {
                if (propertyHandlers != null) return propertyHandlers;
                
                try
                {
                    // Type.GetMembers returns public instance and static members. Only fields and
                    // properties declared as EntityPropertyHandler are kept and read, which covers
                    // the static handlers, the instance handlers set by initialize, and
                    // AppRoleAssignments. Null values drop out at OfType. Handlers are keyed by
                    // Name, so two handlers with the same Name make ToDictionary throw.
                    propertyHandlers = GetType()
                        .GetMembers()
                        .Where(prop => prop is FieldInfo fi && fi.FieldType == typeof(EntityPropertyHandler) || prop is PropertyInfo pi && pi.PropertyType == typeof(EntityPropertyHandler))
                        .Select(memberInfo => memberInfo is FieldInfo fi ? fi.GetValue(this) : memberInfo is PropertyInfo pi ? pi.GetValue(this) : "NULL")
                        .OfType<EntityPropertyHandler>()
                        .ToDictionary(
                            handler => handler.Name,
                            handler => handler
                        );
                }
                catch (Exception ex)
                {
                    // On any failure an empty dictionary is cached. Every later
                    // ChangeObjectProperties lookup then reports that no handler was found.
                    Console.WriteLine($"GetPropertyHandlers error: {ex}");
                    propertyHandlers = new Dictionary<string, EntityPropertyHandler>();
                }
                return propertyHandlers;
            }
        }
        /// <summary>
        /// The first read of either this property or UserLicenseStates loads both maps.
        /// getSelectedUserProperties assigns both fields before querying, so after a failed load
        /// later reads return the empty or partial maps and do not retry.
        /// </summary>
        public Dictionary<string, SignInActivity> UserSignInActivities
        {
            get
            {
                lock (userSelectedPropertiesLock)
                {
                    if (userSignInActivities != null) return userSignInActivities;
                    getSelectedUserProperties();
                    return userSignInActivities;
                }
            }
        }
        public Dictionary<string, List<LicenseAssignmentState>> UserLicenseStates
        {
            get
            {
                lock (userSelectedPropertiesLock)
                {
                    if (userLicenseStates != null) return userLicenseStates;
                    getSelectedUserProperties();
                    return userLicenseStates;
                }
            }
        }
        public Dictionary<string, ServicePrincipalSignInActivity> ApplicationSignInActivities
        {
            get
            {
                lock (applicationSignInActivitiesLock)
                {
                    if (applicationSignInActivities != null) return applicationSignInActivities;

                    try
                    {
                        // One call fetches all service principal sign-in activities, keyed by
                        // AppId. Any error, including two entries with the same AppId, is logged
                        // and leaves an empty cached map, so no application gets sign-in
                        // properties.
                        applicationSignInActivities = GraphService.GetServicePrincipalSignInActivities().ToDictionary(activity => activity.AppId, activity => activity);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"ApplicationSignInActivities error: {ex.TryGetODataMessage()}");
                        applicationSignInActivities = new Dictionary<string, ServicePrincipalSignInActivity>();
                    }
                    return applicationSignInActivities;
                }
            }
        }
        public Dictionary<string, ServicePrincipal> AppIdServicePrincipal
        {
            get
            {
                lock (appIdServicePrincipalLock)
                {
                    if (appIdServicePrincipal != null) return appIdServicePrincipal;

                    try
                    {
                        var servicePrincipals = GraphService.GetServicePrincipals();
                        var applications = GraphService.GetApplications();
                        // Each application's AppId maps to the first service principal with the
                        // same AppId, or to null when there is none. In that case TryGetValue
                        // still returns true, with a null value. Duplicate AppIds among
                        // applications, or a failed call, leave an empty cached map.
                        appIdServicePrincipal = applications.ToDictionary(app => app.AppId, app => servicePrincipals.FirstOrDefault(sp => sp.AppId.Equals(app.AppId)));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"AppRoleAssignments error: {ex.TryGetODataMessage()}");
                        appIdServicePrincipal = new Dictionary<string, ServicePrincipal>();
                    }
                    return appIdServicePrincipal;
                }
            }
        }
        /// <summary>
        /// The checks run in order: tenant uri, container uri, object uri. An object's type comes
        /// from its container's ObjectType, and a uri matching none of the three throws.
        /// </summary>
        public int GetObjectType(ScanResourceData scanResource)
        {
            if (scanResource.Uri.IsTenantUri()) return ResourceTypes.EntraIdTenantDirectory;
            if (scanResource.Uri.IsEntraIdContainerUri(out var containerId)) return ResourceTypes.EntraIdResourceDirectory;
            if (scanResource.Uri.IsEntraIdObjectUri(out containerId, out var _)) return GetContainer(containerId).ObjectType;
            throw new Exception($"ObjectType of EntraID object with uri '{scanResource.Uri}' can not be determined");
        }
        /// <summary>
        /// Returns one configuration entry per registered handler, so hidden handlers and the
        /// instance license handlers are included.
        /// </summary>
        public PropertyConfigurationData[] GetPropertyConfigurationData()
        {
            return PropertyHandlers.Values.Select(handler => handler.ConfigurationData).ToArray();
        }
        public EntraIdResourceContainer GetContainer(string containerId)
        {
            // Matches the container id with case-sensitive Equals. An unknown id throws
            // NotImplementedException, so every caller that passes a parsed id stops at an unknown
            // container.
            return ResourceContainers.FirstOrDefault(container => containerId.Equals(container.Id)) ?? throw new NotImplementedException($"container '{containerId}' not implemented for EntraID");
        }
        public void InitializeScanResource(ScanResourceData scanResource)
        {
            // Tenant and container uris carry no native object and are left untouched.
            if (!scanResource.Uri.IsEntraIdObjectUri(out var containerId, out var objectId)) return;

            try
            {
                scanResource.NativeObject = GetContainer(containerId).GetNativeObject(GraphService, objectId);
            }
            catch (Exception ex)
            {
                // On failure an Exception object is stored as NativeObject instead of being
                // thrown. FillResource later fails its type check on it, and that message names
                // Exception as the type.
                scanResource.NativeObject = new Exception($"Unable to resolve scanResource.Uri '{scanResource.Uri}'", ex);
            }
        }
        public ScanResourceData[] GetChildrenObjects(ScanResourceData scanResource)
        {
            // The uri counts as the tenant root when it equals a verified domain name of any
            // organization. Child uris are built from GetTenantName rather than from
            // scanResource.Uri, so they start with the tenant name even when the root was reached
            // through another verified domain.
            if (GraphService
                .GetOrganizations()
                .Any(organization => organization.VerifiedDomains.Any(domain => domain.Name == scanResource.Uri)))
            {
                var tenant = GraphService.GetTenantName();
                return ResourceContainers.Select(container => new ScanResourceData
                {
                    Depth = scanResource.Depth + 1,
                    SiteId = scanResource.SiteId,
                    IsFolder = true,
                    Uri = tenant + "/" + container.Id
                }).ToArray();
            }
            if (scanResource.Uri.IsEntraIdContainerUri(out var containerId))
            {
                // Yields one non-folder child per native object, with uri "<container uri>/<object
                // id>", so each child can later be parsed as an object uri for the same container.
                return GetContainer(containerId)
                    .GetNativeObjects(GraphService)
                    .Select(nativeObject => new ScanResourceData
                    {
                        Depth = scanResource.Depth + 1,
                        SiteId = scanResource.SiteId,
                        IsFolder = false,
                        Uri = scanResource.Uri + "/" + nativeObject.GetId()
                    }).ToArray();
            }
            // Object uris, and any other uri, have no children.
            return Array.Empty<ScanResourceData>();
        }
        public void FillResource(ref ResourceData resource, ScanResourceData scanResource)
        {
            // The uri is set first so that it is present even when a later branch throws.
            resource.Uri = scanResource.Uri;

            // Tenant root: the name and EntraId are both the uri, and no container ACEs are
            // attached here.
            if (scanResource.Uri.IsTenantUri())
            {
                resource.Name = scanResource.Uri;
                resource.AddProperty(EntraId, scanResource.Uri);
                //Root of EntraId contains no data. All Sub containers however contain rights on root (GetContainerAcl).
                resource.Acl = new AccessControlListData { Aces = Array.Empty<AccessControlListEntryData>() };
                resource.RemoveEmptyPropertyData();
                return;
            }
            // Container: the ACL comes from the ACEs stored for the container's permission type.
            // FillContainerResource may add more properties; of the containers here, only Roles
            // supplies a root fill delegate.
            if (scanResource.Uri.IsEntraIdContainerUri(out var containerId))
            {
                resource.Name = containerId;
                var container = GetContainer(containerId);
                resource.Acl = GetContainerAcl(container.PermissionType);
                resource.AddProperty(EntraId, container.Id);
                container.FillContainerResource(this, resource, scanResource);
                resource.RemoveEmptyPropertyData();
                return;
            }
            if (scanResource.Uri.IsEntraIdObjectUri(out containerId, out var objectId))
            {
                // NativeObject may already have been set by InitializeScanResource during
                // scanning. Otherwise it is resolved now, which can store an Exception in its
                // place.
                if (scanResource.NativeObject == null) InitializeScanResource(scanResource);
                var nativeObject = scanResource.NativeObject;
                if (nativeObject == null)
                {
                    throw new Exception($"unable to fill resource. uri: '{scanResource.Uri}' --> NativeObject is null");
                }
                var nativeObjectType = GetContainer(containerId).NativeObjectType;
                // Requires exact type equality, so a derived type is rejected too. An Exception
                // stored by InitializeScanResource fails here, and the message names Exception as
                // the type.
                if (nativeObject.GetType() != nativeObjectType)
                {
                    throw new Exception($"unable to fill resource. uri: '{scanResource.Uri}' --> NativeObject should be of type {nativeObjectType.Name}... but is of type {nativeObject?.GetType().Name}");
                }

                // Name and EntraId are set before the container fill. A fill failure keeps the
                // properties added so far, records one error on the resource and lets the method
                // return normally.
                try
                {
                    resource.Name = nativeObject.GetDisplayName();
                    resource.AddProperty(EntraId, nativeObject.GetId());
                    GetContainer(containerId).FillResource(this, resource, nativeObject);
                }
                catch (Exception ex)
                {
                    // Replaces any Errors already on the resource. HResult and the full exception
                    // text go into the native fields.
                    resource.Errors = new[]
                    {
                            new MessageData
                            {
                                TechnologyId = TechnologyIds.EntraId,
                                NativeCode = ex.HResult,
                                NativeMessage = ex.ToString(),
                                Message = "Resource loaded partially:".ToLanguageString(nativeObject.GetDisplayName())
                            }
                        };
                }

                resource.RemoveEmptyPropertyData();
                return;
            }
            // Reached only when the uri is neither the tenant root, nor a container, nor an object
            // uri.
            throw new Exception($"unable to fill resource. uri '{scanResource.Uri}' --> could not be identified as tenant, container or EntraID-Object");
        }
        /// <summary>
        /// Refreshes capped relations and attaches the cached sign-in and license data before
        /// adding properties, because handlers such as the sign-in ones read those members from the
        /// user object itself.
        /// </summary>
        public void FillUserResource(ref ResourceData resource, User user)
        {
            var properties = new[]
            {
                    DisplayName,
                    AccountEnabled,
                    GivenName,
                    Surname,
                    UserPrincipalName,
                    UserType,
                    Identities,
                    CreatedDateTime,
                    CreationType,
                    LastPasswordChangeDateTime,
                    InvitationState,
                    AssignedLicenses,
                    AssignedPlans,
                    DeletedPlans,
                    AssignedLicenseNames,
                    InheritedLicenses,
                    InheritedLicenseGroups,
                    PasswordPolicies,
                    PreferredLanguage,
                    CertificateUserIds,
                    JobTitle,
                    CompanyName,
                    Department,
                    EmployeeId,
                    EmployeeType,
                    HireDate,
                    CostCenter,
                    Division,
                    OfficeLocation,
                    Manager,
                    Mail,
                    MailNickname,
                    StreetAddress,
                    City,
                    State,
                    Country,
                    BusinessPhones,
                    MobilePhone,
                    OtherMails,
                    ProxyAddresses,
                    FaxNumber,
                    ImAddresses,
                    AgeGroup,
                    LegalAgeGroupClassification,
                    ConsentProvidedForMinor,
                    UsageLocation,
                    PreferredDataLocation,
                    OnPremisesSyncEnabled,
                    OnPremisesLastSyncDateTime,
                    OnPremisesImmutableId,
                    OnPremisesSecurityIdentifier,
                    OnPremisesDistinguishedName,
                    OnPremisesUserPrincipalName,
                    OwnedDevices,
                    RegisteredDevices,
                    LastInteractiveSignInDateTime,
                    LastNonInteractiveSignInDateTime,
                    LastSignInDateTime
                };

            // Owned devices use the cap of 20 and registered devices the cap of 100. A null result
            // from the fetch leaves the relation null.
            user.OwnedDevices = user.OwnedDevices is {Count: not DefaultMaxRelationResponseCount} ? user.OwnedDevices : GraphService.GetUserOwnedDevices(user.Id)?.ToList();
            user.RegisteredDevices = user.RegisteredDevices is {Count: not DefaultMaxRegisteredDevicesRelationResponseCount} ? user.RegisteredDevices : GraphService.GetUserRegisteredDevices(user.Id)?.ToList();

            // Users with no entry in a cache keep whatever GetUser returned for that member.
            if (UserSignInActivities.TryGetValue(user.Id, out var signInActivity)) user.SignInActivity = signInActivity;
            if (UserLicenseStates.TryGetValue(user.Id, out var licenseAssignmentStates)) user.LicenseAssignmentStates = licenseAssignmentStates;

            resource.AddProperties(user, properties);
            // Users get no owners, so their ACL holds only self ACEs for the templates they hold,
            // plus the inherited role ACEs for "users".
            resource.Acl = GetEntityAcl("users", user.Id);
        }
        public void FillGroupResource(ref ResourceData resource, Group group)
        {
            // Members feed the Members handler, and owners feed the ACL. Each is fetched again
            // only when null or exactly 20 long.
            group.Members = group.Members is {Count : not DefaultMaxRelationResponseCount} ? group.Members : GraphService.GetGroupMembers(group.Id).ToList();
            group.Owners = group.Owners is {Count : not DefaultMaxRelationResponseCount} ? group.Owners : GraphService.GetGroupOwners(group.Id).ToList();

            var properties = new[]
            {
                    DisplayName,
                    AssignedLicenses,
                    CreatedDateTime,
                    Description,
                    GroupTypes,
                    Mail,
                    MailEnabled,
                    MailNickname,
                    MembershipRule,
                    Members,
                    OnPremisesLastSyncDateTime,
                    OnPremisesSyncEnabled,
                    OnPremisesSecurityIdentifier,
                    SecurityEnabled,
                    Visibility,
                };
            resource.AddProperties(group, properties);

            // Passing the owners makes the first owner the OwnerAccountReference and gives each
            // other owner an explicit Owner ACE.
            resource.Acl = GetEntityAcl("groups", group.Id, group.Owners?.ToArray());
        }
        public void FillDirectoryRoleResource(ref ResourceData resource, DirectoryRole directoryRole)
        {
            // Only members are refreshed here, because roles are passed to GetEntityAcl without
            // owners.
            directoryRole.Members = directoryRole.Members is {Count : not DefaultMaxRelationResponseCount} ? directoryRole.Members : GraphService.GetDirectoryRoleMembers(directoryRole.Id).ToList();

            var properties = new[]
            {
                    DisplayName,
                    Description,
                    Members,
                    RoleTemplateId,
                    ScopedMembers,
                    MemberUserPrincipalNames,
                    MemberUserMails,
                    OnPremMembers
                };
            resource.AddProperties(directoryRole, properties);
            resource.Acl = GetEntityAcl("directoryRoles", directoryRole.Id);
            // Fetches all role definitions on each call and matches on TemplateId. When nothing
            // matches, IsBuiltInRole and IsPrivilegedRole are simply left off.
            var unifiedRoleDefinition = GraphService.GetRoleDefinitions().FirstOrDefault(definition => definition.TemplateId.Equals(directoryRole.RoleTemplateId));
            if (unifiedRoleDefinition == null) return;

            properties = new[]
            {
                    IsBuiltInRole,
                    IsPrivilegedRole
                };

            resource.AddProperties(unifiedRoleDefinition, properties);
        }
        public void FillApplicationResource(ref ResourceData resource, Application application)
        {
            // Owners are refreshed here and later passed to GetEntityAcl.
            application.Owners = application.Owners is {Count : not DefaultMaxRelationResponseCount} ? application.Owners : GraphService.GetApplicationOwners(application.Id).ToList();

            var properties = new[]
            {
                    DisplayName,
                    Description,
                    ApplicationId,
                    Info,
                    AppPasswordCredentials,
                    CreatedDateTime
                };
            var signInActivityProperties = new[]
            {
                    ApplicationLastSignInDateTime,
                    ApplicationLastNonInteractiveSignInDateTime
                };
            var appRoleAssignmentProperties = new[]
            {
                    AppRoleAssignments
                };
            resource.AddProperties(application, properties);
            // Sign-in handlers are applied to the activity record found by AppId. They are skipped
            // when ApplicationSignInActivities has no entry.
            if (ApplicationSignInActivities.TryGetValue(application.AppId, out var signInActivity))
            {
                resource.AddProperties(signInActivity, signInActivityProperties);
            }
            // AppRoleAssignments is applied to the service principal matched by AppId. That value
            // may be null when no service principal shares the AppId.
            if (AppIdServicePrincipal.TryGetValue(application.AppId, out var servicePrincipal))
            {
                resource.AddProperties(servicePrincipal, appRoleAssignmentProperties);
            }

            resource.Acl = GetEntityAcl("applications", application.Id, application.Owners?.ToArray());
        }
        public void FillDeviceResource(ref ResourceData resource, Device device)
        {
            // A device's RegisteredOwners act as its owners for ACL purposes, with the same
            // cap-of-20 refresh rule.
            device.RegisteredOwners = device.RegisteredOwners is { Count : not DefaultMaxRelationResponseCount } ? device.RegisteredOwners : GraphService.GetDeviceRegisteredOwners(device.Id).ToList();

            var properties = new[]
            {
                    DisplayName,
                    AccountEnabled,
                    ApproximateLastSignInDateTime,
                    DeviceId,
                    DeviceCategory,
                    DeviceOwnership,
                    OnPremisesSyncEnabled,
                    OnPremisesLastSyncDateTime,
                    RegisteredUsers
                };
            resource.AddProperties(device, properties);
            resource.Acl = GetEntityAcl("devices", device.Id, device.RegisteredOwners?.ToArray());
        }
        public void FillServicePrincipalResource(ref ResourceData resource, ServicePrincipal servicePrincipal)
        {
            // Service principals list AppRoleAssignments directly on their own object, unlike
            // applications, which reach it through AppIdServicePrincipal.
            servicePrincipal.Owners = servicePrincipal.Owners is {Count : not DefaultMaxRelationResponseCount} ? servicePrincipal.Owners : GraphService.GetServicePrincipalOwners(servicePrincipal.Id).ToList();

            var properties = new[]
            {
                    DisplayName,
                    AccountEnabled,
                    AppDescription,
                    ApplicationId,
                    Description,
                    Info,
                    ServicePrincipalType,
                    ServicePrincipalNames,
                    SignInAudience,
                    AppRoles,
                    Tags,
                    AppRoleAssignments
                };
            resource.AddProperties(servicePrincipal, properties);
            resource.Acl = GetEntityAcl("servicePrincipals", servicePrincipal.Id, servicePrincipal.Owners?.ToArray());
        }
        public void FillOrgContactResource(ref ResourceData resource, OrgContact orgContact)
        {
            var properties = new[]
            {
                    DisplayName,
                    Addresses,
                    CompanyName,
                    Department,
                    GivenName,
                    JobTitle,
                    Mail,
                    MailNickname,
                    Manager,
                    OnPremisesLastSyncDateTime,
                    OnPremisesSyncEnabled,
                    Phones,
                    Surname
                };
            resource.AddProperties(orgContact, properties);
            // Org contacts have no owners passed, so only self and inherited role ACEs apply.
            resource.Acl = GetEntityAcl("orgContacts", orgContact.Id);
        }
        /// <summary>
        /// Despite its name, the parameter is a CompanySubscription. Its ACL uses the
        /// "subscriptions" entity type.
        /// </summary>
        public void FillSubscriptionResource(ref ResourceData resource, CompanySubscription subscribedSku)
        {
            var properties = new[]
            {
                    LicenseName,
                    SkuId,
                    SkuPartNumber,
                    CreatedDateTime,
                    IsTrial,
                    NextLifecycleDateTime,
                    TotalLicenses,
                    SubscriptionStatus
                };
            resource.AddProperties(subscribedSku, properties);
            resource.Acl = GetEntityAcl("subscriptions", subscribedSku.Id);
        }
        public void FillSubscribedSkuResource(ref ResourceData resource, SubscribedSku subscribedSku)
        {
            var properties = new[]
            {
                    LicenseName,
                    AppliesTo,
                    CapabilityStatus,
                    ConsumedUnits,
                    PrepaidUnitsEnabled,
                    PrepaidUnitsSuspended,
                    PrepaidUnitsWarning,
                    SkuId,
                    SkuPartNumber,
                    ServicePlans,
                };
            resource.AddProperties(subscribedSku, properties);
            // Uses the entity type "subscribedSkus", which matches the Licenses container's
            // permission type.
            resource.Acl = GetEntityAcl("subscribedSkus", subscribedSku.Id);
        }
        public void FillServicePlanResource(ref ResourceData resource, ServicePlanInfo servicePlan)
        {
            var properties = new[]
            {
                    AppliesTo,
                    ProvisioningStatus,
                    ServicePlanName,
                };
            resource.AddProperties(servicePlan, properties);
            // Service plans share the "subscribedSkus" entity type with Licenses. The entity id
            // comes from GetId rather than an Id member.
            resource.Acl = GetEntityAcl("subscribedSkus", servicePlan.GetId());
        }
        public void FillRolesContainerResource(ref ResourceData resource, object nativeObject)
        {
            // Collects the template ids of all privileged role definitions, which are used below
            // to count privileged assignments.
            var privilegedTemplateIds = GraphService
                .GetRoleDefinitions()
                .Where(definition => definition.IsPrivileged == true)
                .Select(definition => definition.TemplateId)
                .ToArray();
            var directoryRoles = GraphService.GetDirectoryRoles();
            // First throws when no directory role has this template id. The count includes every
            // member type, not just users.
            var globalAdminsCount = directoryRoles.First(role => role.RoleTemplateId.Equals("62e90394-69f5-4237-9190-012177145e10")).Members.Count;
            // Sums member counts across roles with a privileged template, so a principal holding
            // two privileged roles counts twice. Example: privileged roles with 3 and 2 members
            // give 5.
            var privilegedRoleAssignmentsCount = directoryRoles.Where(role => privilegedTemplateIds.Contains(role.RoleTemplateId)).Sum(role => role.Members.Count);
            // Counts only members that are User objects. Groups assigned to a role are not
            // expanded.
            var directUserRoleAssignmentsCount = directoryRoles.Sum(role => role.Members.Count(member => member is User));
            // Counts users with an OnPremisesDistinguishedName and groups with an
            // OnPremisesSamAccountName. Example: members [user with DN, cloud-only user, group
            // with SamAccountName] count 2 here and 2 as direct users.
            var onpremAccountsRoleAssignmentsCount = directoryRoles.Sum(role => role.Members.Count(member => member is User userMember && !string.IsNullOrEmpty(userMember.OnPremisesDistinguishedName) || member is Group groupMember && !string.IsNullOrEmpty(groupMember.OnPremisesSamAccountName)));
            resource.AddProperty(GlobalAdminCount, globalAdminsCount);
            resource.AddProperty(PrivilegedRoleAssignmentsCount, privilegedRoleAssignmentsCount);
            resource.AddProperty(DirectUserRoleAssignmentsCount, directUserRoleAssignmentsCount);
            resource.AddProperty(OnpremAccountsRoleAssignmentsCount, onpremAccountsRoleAssignmentsCount);
        }
        /// <summary>
        /// Builds a blank native object of the container's type, sets each requested property on it
        /// through its handler, then sends that partly filled object as the update for the object
        /// id parsed from the uri.
        /// </summary>
        public ModifyResultData[] ChangeObjectProperties(string objectUri, ModifyObjectPropertyData[] propertyChanges)
        {
            var results = new List<ModifyResultData>();
            if (!objectUri.IsEntraIdObjectUri(out var containerId, out var objectId)) return results.AddUriNotFound();
            var container = GetContainer(containerId)!;
            // Needs a public parameterless constructor. Without one, the method returns a single
            // error before any property is touched.
            var constructor = container.NativeObjectType.GetConstructor(Type.EmptyTypes);
            if (constructor == null) return results.AddUnspecificError($"no default constructor found for type '{container.NativeObjectType}'");
            // as Entity yields null when the container's type does not derive from Entity. That
            // null is then passed on to SetProperty and to the update delegate.
            var instance = constructor.Invoke(null) as Entity;
            foreach (var changeObjectPropertyData in propertyChanges)
            {
                // An unknown property name and a failed set are both recorded, and the loop moves
                // on. The update is still sent afterwards, so the results can hold errors together
                // with a success.
                if (!PropertyHandlers.TryGetValue(changeObjectPropertyData.PropertyName, out var handler))
                {
                    results.AddUnspecificError($"no property-handler found for property-name '{changeObjectPropertyData.PropertyName}'");
                    continue;
                }
                try
                {
                    handler.SetProperty(instance, changeObjectPropertyData.NewValue);
                }
                catch (Exception exception)
                {
                    results.AddException(new Exception($"unable to set property '{changeObjectPropertyData.PropertyName}' of object '{objectUri}'", exception));
                }
            }
            try
            {
                // Subscriptions and Service-Plans have no-op update delegates, so for them success
                // is reported without any Graph call.
                container.UpdateNativeObject(GraphService, objectId, instance);
                results.AddSuccess();
            }
            catch (Exception exception)
            {
                results.AddException(exception);
            }
            return results.ToArray();
        }
        public ModifyResultData[] ChangeGroupMembership(string objectUri, AccountReferenceData[] groupAccountReferences, AccountReferenceData[][] removeMembers, AccountReferenceData[][] addMembers)
        {
            var results = new List<ModifyResultData>();
            // GetContainer is called only so that an unknown container id throws before anything
            // is changed.
            if (!objectUri.IsEntraIdObjectUri(out var containerId, out var objectId)) return results.AddUriNotFound();
            GetContainer(containerId);

            // The target's guid reference must equal the object id in the uri, ignoring case.
            // Otherwise nothing is changed and a single error is returned.
            var containerObjectId = groupAccountReferences.FirstOrDefault(data => data.Type == AccountReferenceTypes.GuidType)?.Id;
            if (containerObjectId == null || !containerObjectId.Equals(objectId, StringComparison.OrdinalIgnoreCase))
            {
                return results.AddUnspecificError($"IDs not matching\r\nfrom account reference: '{containerObjectId}'\r\nfrom objectUri: '{objectId}");
            }

            // Removals run before additions, and each entry is the reference set for one member.
            // The method stops at the first member it cannot resolve or the first unsupported
            // container. Changes already made stay in place, and no success is added.
            foreach (var memberGroupReferenceData in removeMembers ?? Array.Empty<AccountReferenceData[]>())
            {
                var memberObjectId = memberGroupReferenceData.FirstOrDefault(reference => reference.Type == AccountReferenceTypes.GuidType)?.Id;
                var memberPrincipalName = memberGroupReferenceData.FirstOrDefault(reference => reference.Type == AccountReferenceTypes.NameType)?.Id;
                // The name fallback loads all users with id, UserPrincipalName and mail. It
                // matches mail exactly, or the UPN with case-sensitive Equals, and takes the first
                // hit.
                if (memberObjectId == null && memberPrincipalName != null)
                {
                    memberObjectId = GraphService
                        .GetUsers(configuration => configuration.QueryParameters.Select = new[] { "id", "UserPrincipalName", "mail" })
                       .FirstOrDefault(user => user.Mail == memberPrincipalName || user.UserPrincipalName.Equals(memberPrincipalName))?.Id;
                }
                if (memberObjectId == null)
                {
                    return results.AddUnspecificError($"unable to retrieve object id (guid or principal) of member to be removed.\r\naccount references:\r\n{memberGroupReferenceData.ToJsonString(Newtonsoft.Json.Formatting.Indented)}");
                }
                // Only the Groups and Roles containers support membership changes. Any other
                // container returns an error on its first member.
                switch (containerId)
                {
                    case "Groups":
                        GraphService.RemoveGroupMember(containerObjectId, memberObjectId);
                        break;
                    case "Roles":
                        GraphService.RemoveRoleMember(containerObjectId, memberObjectId);
                        break;
                    default:
                        return results.AddUnspecificError($"remove member not implemented for '{containerId}");
                }
            }
            // Additions need a guid reference. There is no name lookup as there is for removals.
            foreach (var addMemberGroupReferenceData in addMembers ?? Array.Empty<AccountReferenceData[]>())
            {
                var memberObjectId = addMemberGroupReferenceData.FirstOrDefault(reference => reference.Type == AccountReferenceTypes.GuidType)?.Id;
                if (memberObjectId == null)
                {
                    return results.AddUnspecificError($"unable to retrieve object id (guid) of member to be added:\r\n{addMemberGroupReferenceData.ToJsonString(Newtonsoft.Json.Formatting.Indented)}");
                }
                switch (containerId)
                {
                    case "Groups":
                        GraphService.AddGroupMember(containerObjectId, memberObjectId);
                        break;
                    case "Roles":
                        GraphService.AddRoleMember(containerObjectId, memberObjectId);
                        break;
                    default:
                        return results.AddUnspecificError($"add member not implemented for '{containerId}");
                }
            }
            // Success is added only after every removal and addition has gone through.
            return results.AddSuccess();
        }
        public ModifyResultData[] DeleteObject(string objectUri)
        {
            var results = new List<ModifyResultData>();

            if (!objectUri.IsEntraIdObjectUri(out var containerId, out var objectId)) return results.AddUriNotFound();
            // The container id is parsed but not checked, so any object uri deletes the directory
            // object with that id.
            GraphService.DeleteDirectoryObject(objectId);

            return results.AddSuccess();
        }
        private void initialize()
        {
            // The tenant name and subscribed SKUs are fetched once here and passed to the license
            // and plan handlers they configure.
            var tenantName = GraphService.GetTenantName();
            AssignedPlans = new AssignedPlansPropertyHandler(tenantName);
            ProvisionedPlans = new ProvisionedPlansPropertyHelper(tenantName);
            ServicePlans = new ServicePlansPropertyHandler(tenantName);
            InheritedLicenseGroups = new InheritedLicenseGroupsPropertyHandler(tenantName);
            var subscribedSkus = GraphService.GetSubscribedSkus();
            AssignedLicenses = new AssignedLicensesPropertyHandler(tenantName, subscribedSkus);
            InheritedLicenses = new InheritedLicensesPropertyHandler(tenantName, subscribedSkus);
        }
        /// <summary>
        /// Builds every ACL table in one pass: role membership per entity, self and owner ACEs per
        /// template, and container ACEs per activated role. It runs once, from GetContainerAcl or
        /// GetEntityAcl, while those callers hold aclLock.
        /// </summary>
        private void initializeAcls()
        {
            var allUsers = GraphService.GetUsers(configuration =>
            {
                configuration.QueryParameters.Top = 999;
                configuration.QueryParameters.Filter = "userType eq 'Member'";
                configuration.QueryParameters.Select = new string[] { "id" };
            });
            var allGuests = GraphService.GetUsers(configuration =>
            {
                configuration.QueryParameters.Top = 999;
                configuration.QueryParameters.Filter = "userType eq 'Guest'";
                configuration.QueryParameters.Select = new string[] { "id" };
            });
            var directoryRoles = GraphService.GetDirectoryRoles();
            // Makes one Graph request per directory role, keyed by role id, and reuses the result
            // for every definition below.
            var roleMembers = directoryRoles.ToDictionary(role => role.Id, role => GraphService.GetDirectoryRoleMembers(role.Id).GetIds());
            var roleDefinitions = GraphService.GetRoleDefinitions();
            lock (aclLock)
            {
                // Member users get one fixed template id and guests another. The self and owner
                // ACEs of those templates then reach every user of that kind.
                foreach (var user in allUsers)
                {
                    EntityIdMemberOfRoleTemplateIds.AddValueDistinct(user.Id, "a0b1b346-4d3e-4e8b-98f8-753987be4970");
                }

                foreach (var user in allGuests)
                {
                    EntityIdMemberOfRoleTemplateIds.AddValueDistinct(user.Id, "10dae51f-b6af-4016-8d66-8c2a99b929b3");
                }

                // Self and owner ACEs are gathered from every definition, even ones with no
                // activated directory role in the tenant.
                foreach (var definition in roleDefinitions)
                {
                    var condition = new[] { definition.TemplateId };
                    // The condition array holds the template id, so these ACEs carry the template
                    // id as their account. GetEntityAcl matches on it and re-addresses each one to
                    // the entity or owner.
                    EntitySelfTemplateIdAces.Merge(getEntityTypeAces(definition, condition, PermissionConditionResourceIsSelf), addToExisting);
                    EntityOwnerTemplateIdAces.Merge(getEntityTypeAces(definition, condition, PermissionConditionSubjectIsOwner), addToExisting);

                    // Finds the directory roles activated from this template. Without one, the
                    // definition adds no container ACEs and no memberships.
                    var roleIds = directoryRoles.Where(role => role.RoleTemplateId.Equals(definition.TemplateId)).Select(role => role.Id).ToArray();
                    if (!roleIds.Any()) continue;
                    foreach (var roleId in roleIds)
                        foreach (var memberId in roleMembers[roleId])
                        {
                            // AddValueDistinct keeps each template id once per member, even when
                            // the member holds several roles from the same template.
                            EntityIdMemberOfRoleTemplateIds.AddValueDistinct(memberId, definition.TemplateId);
                        }
                    // Unconditional actions become container ACEs, one per action and role id,
                    // each addressed to the directory role id.
                    ContainerDirectoryRoleAces.Merge(getEntityTypeAces(definition, roleIds), addToExisting);
                }

                // Entity ACEs are copies of the container ACEs flagged IsInherited, so every
                // object in a container shows its role rights as inherited.
                EntityDirectoryRoleAces = ContainerDirectoryRoleAces.ToDictionary(pair => pair.Key, pair => pair.Value.Select(copyAndSetInheritance).ToList());
            }
            aclsGenerated = true;
        }
        /// <summary>
        /// Fills both user caches from one bulk user query, keeping only users whose value is
        /// non-null.
        /// </summary>
        private void getSelectedUserProperties()
        {
            userSignInActivities = new Dictionary<string, SignInActivity>();
            userLicenseStates = new Dictionary<string, List<LicenseAssignmentState>>();
            // The outer catch discards any error, so the maps keep whatever was added before the
            // failure.
            try
            {
                User[] users;
                try
                {
                    users = GraphService.GetUsers(configuration =>
                    {
                        configuration.QueryParameters.Top = 999;
                        configuration.QueryParameters.Select = new[] { "SignInActivity", "LicenseAssignmentStates" };
                    });
                }
                catch
                {
                    // Any failure of the first query leads to a retry without SignInActivity, in
                    // which case the sign-in map stays empty.
                    users = GraphService.GetUsers(configuration =>
                    {
                        configuration.QueryParameters.Top = 999;
                        configuration.QueryParameters.Select = new[] { "LicenseAssignmentStates" };
                        
                    });
                }
                foreach (var user in users)
                {
                    // Dictionary.Add throws on a repeated user id. The outer catch then ends the
                    // loop, leaving both maps partly filled.
                    if (user.SignInActivity != null) userSignInActivities.Add(user.Id, user.SignInActivity);
                    if (user.LicenseAssignmentStates != null) userLicenseStates.Add(user.Id, user.LicenseAssignmentStates);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Turns one role definition's actions into ACEs grouped by entity type. Example:
        /// "microsoft.directory/users/manager/update" with ids [R] gives the key "users" and an ACE
        /// for account R with Rights "update" and appliesToProperty "manager".
        /// </summary>
        private Dictionary<string, List<AccessControlListEntryData>> getEntityTypeAces(
            UnifiedRoleDefinition definition,
            string[] entityIds,
            string condition = null)
        {
            var aces = new Dictionary<string, List<AccessControlListEntryData>>();
            foreach (var kvp in getEntityPermissions(definition, condition))
            {
                var list = new List<AccessControlListEntryData>();
                foreach (var permission in kvp.Value)
                {
                    list.AddRange(getAces(permission, entityIds));
                }

                if (!aces.ContainsKey(kvp.Key))
                {
                    aces.Add(kvp.Key, list);
                }
                else
                {
                    aces[kvp.Key].AddRange(list);
                }
            }
            return aces;
        }
        private Dictionary<string, List<string>> getEntityPermissions(UnifiedRoleDefinition definition, string condition)
        {
            var permissions = new Dictionary<string, List<string>>();
            // Takes only the first RolePermission whose Condition equals the argument, null
            // meaning unconditional. Later RolePermissions with the same condition are ignored,
            // and a missing one yields no actions.
            foreach (var permission in definition.RolePermissions.FirstOrDefault(permission => permission.Condition == condition)?.AllowedResourceActions ?? new List<string>())
            {
                if (!permission.StartsWith(PermissionScopeMicrosoftDirectory, StringComparison.OrdinalIgnoreCase)) continue;

                // Example: "microsoft.directory/groups/members/update" splits into
                // [microsoft.directory, groups, members, update]. The entity type is "groups" and
                // the id is "members/update".
                var permissionParts = permission.Split('/');
                string entityType = permissionParts[1];
                // Actions for entity types that no container declares, such as types outside this
                // service, are dropped.
                if (!ResourceContainers.Any(container => container.PermissionType.Equals(entityType))) continue;

                var id = string.Join("/", permissionParts.Skip(2));
                if (!permissions.ContainsKey(entityType))
                {
                    permissions.Add(entityType, new List<string> { id });
                }
                else
                {
                    permissions[entityType].Add(id);
                }

            }
            return permissions;
        }
        /// <summary>
        /// Splits an action path into a standard right from Permissions and an optional property
        /// prefix, then addresses the resulting ACE to each given id.
        /// </summary>
        private AccessControlListEntryData[] getAces(string resourcePermission, params string[] entityIds)
        {
            // Example: "allProperties/read" matches that full entry, so Rights is
            // "allProperties/read" and no property is set. "manager/update" matches "update",
            // leaving "manager".
            var standardizedPermission = Permissions.FirstOrDefault(resourcePermission.EndsWith) ?? string.Empty;
            // When nothing in Permissions matches, the raw action becomes the right and no
            // property is split off.
            var appliesToProperty = string.IsNullOrEmpty(standardizedPermission) ? null
                : standardizedPermission.Length == resourcePermission.Length ? null
                : resourcePermission.Substring(0, resourcePermission.Length - standardizedPermission.Length).Trim('/');
            var ace = new AccessControlListEntryData
            {
                HierarchyFlags = DefaultHierarchyFlags,
                AccessType = AccessControlListEntryTypes.AllowType,
                ExtendedProperties = string.IsNullOrEmpty(appliesToProperty) ? null : new Dictionary<string, string> { { ExtendedPropertyNameAppliesToProperty, appliesToProperty } },
                Rights = string.IsNullOrEmpty(standardizedPermission) ? resourcePermission : standardizedPermission
            };

            // Without ids, one ACE with no account is returned. Otherwise there is one copy per
            // id, each with a guid account reference.
            return entityIds is null or {Length: <= 0} ? new[]{ace} : entityIds.Select(roleId => copyAndSetAccount(ace, roleId)).ToArray();
        }
        /// <summary>
        /// Copies every field and sets IsInherited. ExtendedProperties is a dictionary, so the copy
        /// shares the same instance as the source ACE.
        /// </summary>
        private AccessControlListEntryData copyAndSetInheritance(AccessControlListEntryData ace)
        {
            return new AccessControlListEntryData
            {
                IsInherited = true,
                HierarchyFlags = ace.HierarchyFlags,
                AccessType = ace.AccessType,
                AccessMask = ace.AccessMask,
                AccessRightCategoryId = ace.AccessRightCategoryId,
                AccountReference = ace.AccountReference,
                ExtendedProperties = ace.ExtendedProperties,
                Purpose = ace.Purpose,
                Rights = ace.Rights
            };
        }
        /// <summary>
        /// Copies every field except the account, which is replaced by a guid reference to
        /// accountId. The source ACE is left unchanged.
        /// </summary>
        private AccessControlListEntryData copyAndSetAccount(AccessControlListEntryData ace, string accountId)
        {
            return new AccessControlListEntryData
            {
                AccountReference = new AccountReferenceData
                {
                    Id = accountId,
                    Type = AccountReferenceTypes.GuidType
                },
                IsInherited = ace.IsInherited,
                HierarchyFlags = ace.HierarchyFlags,
                AccessType = ace.AccessType,
                AccessMask = ace.AccessMask,
                AccessRightCategoryId = ace.AccessRightCategoryId,
                ExtendedProperties = ace.ExtendedProperties,
                Purpose = ace.Purpose,
                Rights = ace.Rights
            };
        }
        /// <summary>
        /// Merge callback: appends the added ACEs to the list already stored under the same key and
        /// returns false.
        /// </summary>
        private bool addToExisting(string key, List<AccessControlListEntryData> existing, List<AccessControlListEntryData> added)
        {
            existing.AddRange(added);
            return false;
        }
        public AccessControlListData GetContainerAcl(string entityType)
        {
            lock (aclLock)
            {
                // The first caller builds the tables while holding the lock, so concurrent callers
                // wait and then see the finished tables.
                if (!aclsGenerated) initializeAcls();
                var acls = new List<AccessControlListEntryData>();
                // Only container ACEs from unconditional role actions appear here. Self and owner
                // ACEs need a specific entity and are added only by GetEntityAcl.
                if (ContainerDirectoryRoleAces.TryGetValue(entityType, out var roleAces))
                {
                    acls.AddRange(roleAces);
                }

                return new AccessControlListData
                {
                    Aces = acls.ToArray(),
                    TechnologyId = TechnologyIds.EntraId,
                };
            }
        }
        /// <summary>
        /// Combines four sources: Owner ACEs for owners after the first, owner-conditional role
        /// ACEs for each owner, self-conditional ACEs for the entity, and inherited role ACEs for
        /// the entity type.
        /// </summary>
        public AccessControlListData GetEntityAcl(string entityType, string entityId, DirectoryObject[] owners = null)
        {
            lock (aclLock)
            {
                if (!aclsGenerated) initializeAcls();
                var acls = new List<AccessControlListEntryData>();
                // The first owner becomes OwnerAccountReference, so only owners after it get an
                // explicit Owner ACE with Purpose 2. Example: owners [A, B, C] give ACEs for B and
                // C, with A as owner reference.
                if (owners is { Length: > 1 })
                {
                    acls.AddRange(owners
                        .Skip(1)
                        .Select(owner => new AccessControlListEntryData
                        {
                            Rights = M365Permissions.Owner,
                            AccessType = AccessControlListEntryTypes.AllowType,
                            AccountReference = new AccountReferenceData
                            {
                                Id = owner.Id,
                                Type = AccountReferenceTypes.GuidType
                            },
                            Purpose = 2
                        }).ToArray());
                }
                // Every owner, including the first, gets the owner-conditional ACEs of each
                // template it holds, each re-addressed from the template id to the owner's id.
                foreach (var owner in owners ?? Array.Empty<DirectoryRole>())
                {
                    if (EntityIdMemberOfRoleTemplateIds.TryGetValue(owner.Id, out var memberRoleTemplateIds))
                    {
                        foreach (var templateId in memberRoleTemplateIds)
                        {
                            if (EntityOwnerTemplateIdAces.ContainsKey(entityType))
                            {
                                acls.AddRange(EntityOwnerTemplateIdAces[entityType].Where(ace => ace.AccountReference.Id.Equals(templateId))
                                    .Select(ace => copyAndSetAccount(ace, owner.Id)).ToArray());
                            }
                        }
                    }
                }
                // The entity gets the self-conditional ACEs of each template it holds. For a
                // member user this includes the fixed template id added in initializeAcls.
                if (EntityIdMemberOfRoleTemplateIds.TryGetValue(entityId, out var memberTemplateIds))
                {
                    foreach (var templateId in memberTemplateIds)
                    {
                        if (EntitySelfTemplateIdAces.ContainsKey(entityType))
                        {
                            acls.AddRange(EntitySelfTemplateIdAces[entityType].Where(ace => ace.AccountReference.Id.Equals(templateId))
                                .Select(ace => copyAndSetAccount(ace, entityId)).ToArray());
                        }
                    }
                }
                // Adds the inherited copies of the container's role ACEs. AddRange copies the
                // entries, so the shared table list itself is not changed.
                if (EntityDirectoryRoleAces.TryGetValue(entityType, out var directoryRoleAces))
                {
                    acls.AddRange(directoryRoleAces);
                }

                // The owner reference is null when there are no owners, or when the first owner
                // entry is null.
                return new AccessControlListData
                {
                    Aces = acls.ToArray(),
                    OwnerAccountReference = owners?.FirstOrDefault() == null ? null : new AccountReferenceData { Id = owners.First().Id, Type = AccountReferenceTypes.GuidType },
                    TechnologyId = TechnologyIds.EntraId,
                };
            }
        }
    }
}
