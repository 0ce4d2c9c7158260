/*
 * Defines the MS SQL configuration unit: seven parameters, each with a validator and string
 * converters, plus defaults, loading, saving, a summary and comparison for one stored database
 * connection record. Loading and saving go through the injected base configuration. The stored
 * record joins server and instance, and domain and user, with backslashes, and loading splits them
 * apart again. TestAndSaveConfiguration saves a changed record, then watches storage health
 * messages for the storage processes to restart, then probes the storage service with a claim
 * request on a separate thread. If that probe fails, it writes the previous record back. The
 * health messages are collected by the message bus handler that Activate registers, under a lock
 * shared with the polling loop, so Activate must have run before a test and save, and Exit ends
 * the subscription.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using welvanix.core.configuration.data;
using welvanix.core.configuration.interfaces;
using welvanix.core.configuration.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.system;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.system;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.storages.mssql.data;

namespace welvanix.core.configuration.mssql.services
{
    /// <summary>
    /// The unit is driven through the overrides of the base unit service; every method below keys
    /// its dictionaries by the parameter name constants that follow.
    /// </summary>
    public sealed class MsSqlConfigurationService : UnitConfigurationService, IMsSqlConfiguration
    {
        /// <summary>
        /// Returned by Name, so it is the name this unit is known by among the configuration units.
        /// </summary>
        public const String UnitName = "MS-SQL";
        /// <summary>
        /// Server and instance are two keys here but one source string in the stored record; see
        /// convertConfiguration and LoadCurrentConfiguration.
        /// </summary>
        public const String ServerParameterName = "dataBase.server";
        public const String InstanceParameterName = "dataBase.instance";
        public const String NameParameterName = "dataBase.name";
        /// <summary>
        /// The domain validator reads this key from the configuration it is given, so the key must
        /// be present there with a Boolean value when the domain is validated.
        /// </summary>
        public const String IntegratedSecurityParameterName = "dataBase.integratedSecurity";
        public const String UserDomainNameParameterName = "dataBase.userDomainName";
        public const String UserNameParameterName = "dataBase.userName";
        /// <summary>
        /// Unlike the other keys, this one holds a PasswordData rather than a string, both in
        /// configuration dictionaries and in the stored record.
        /// </summary>
        public const String UserPasswordParameterName = "dataBase.userPassword";

        /// <summary>
        /// Supplies the host, domain and user names used by CreateDefaultConfiguration.
        /// </summary>
        [InjectedServiceAttribute(RunLevel.Activate)]
        private IEnvironment environment;
        /// <summary>
        /// Used to build PasswordData objects and to read their plain text back. The password
        /// converters read this field when they are called, not when the constructor runs, so they
        /// work once injection has happened.
        /// </summary>
        [InjectedServiceAttribute(RunLevel.Activate)]
        private ICertificates certificates;
        /// <summary>
        /// Holds the stored record: reading its BaseConfiguration property is the load, and
        /// assigning it is the save.
        /// </summary>
        [InjectedServiceAttribute(RunLevel.Activate)]
        private IBaseConfiguration<MsSqlDataBaseConfigurationData> baseConfiguration;
        /// <summary>
        /// Turns localized strings into text in the current UI culture for the exception messages
        /// built during testing.
        /// </summary>
        [InjectedServiceAttribute(RunLevel.Activate)]
        private ILanguageStrings languageStrings;
        /// <summary>
        /// Source of the storage health messages; Activate subscribes to it and Exit unsubscribes.
        /// </summary>
        [InjectedServiceAttribute(RunLevel.Activate)]
        private IMessageBus messageBus;
        /// <summary>
        /// Starts the thread that runs each probe request, so that a request that hangs can be
        /// abandoned.
        /// </summary>
        [InjectedServiceAttribute(RunLevel.Activate)]
        private IThreadCreator threadCreator;
        /// <summary>
        /// Set by both test routines and cleared when they finish; while it is true, the bus
        /// handler also passes each storage message to StatusMessageProcessor.
        /// </summary>
        private Boolean inTesting;
        /// <summary>
        /// Id returned by Subscribe in Activate, which Exit needs in order to unsubscribe the same
        /// consumer.
        /// </summary>
        private Int32 consumerId;

        /// <summary>
        /// Storage health messages keyed by process id, each list kept in TimeStamp order. It is
        /// written by the bus handler and read by the wait loop, every access locks this
        /// dictionary, and it is cleared before each save.
        /// </summary>
        private readonly Dictionary<Int32, List<MicroServiceHealthNotificationData>> storageMessages = new Dictionary<Int32, List<MicroServiceHealthNotificationData>>();

        /// <summary>
        /// Position of this unit among the configuration units.
        /// </summary>
        public override Int32 Order { get; } = 20;

        /// <summary>
        /// Always the UnitName constant.
        /// </summary>
        public override String Name { get; } = UnitName;

        /// <summary>
        /// Filled once in the constructor with the seven parameter definitions, each keyed by its
        /// own Name.
        /// </summary>
        public override Dictionary<String, ConfigurationParameterData> Parameters { get; }

        /// <summary>
        /// Builds the parameter definitions. Labels and descriptions come from numeric language
        /// string ids, each validator returns null when the value is valid or a localized message
        /// when it is not, and the converters map between stored text and typed values.
        /// </summary>
        public MsSqlConfigurationService()
        {
            // In every entry the dictionary key and the Name property use the same constant, so a
            // lookup by key and a lookup by parameter name agree.
            this.Parameters = new Dictionary<String, ConfigurationParameterData>()
                              {
                                  // source
                                  {
                                      MsSqlConfigurationService.ServerParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.ServerParameterName,
                                          Label = 300.ToLanguageString(),
                                          Description = 301.ToLanguageString(),
                                          HideInputValue = false,
                                          DataType = typeof(System.String),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // A value that is not a string makes the cast throw,
                                                              // and the catch below turns that exception's message
                                                              // into the validation text.
                                                              try
                                                              {
                                                                  // The cast accepts null, so the null check below
                                                                  // handles a missing value.
                                                                  String serverName = (String) value;

                                                                  // Both null and "" are rejected, because a stored
                                                                  // source needs a server part.
                                                                  if (String.IsNullOrEmpty(serverName))
                                                                      return 302.ToLanguageString();

                                                                  // The server name must not hold a backslash; the
                                                                  // instance has its own field and the two are joined
                                                                  // with a backslash when saved.
                                                                  if (serverName.IndexOf('\\') >= 0)
                                                                      return 303.ToLanguageString();

                                                                  // Null signals a valid value to the caller.
                                                                  return null;
                                                              }
                                                              catch (Exception e)
                                                              {
                                                                  // Exceptions are returned as the message instead of
                                                                  // leaving the validator, so a bad value shows up as
                                                                  // a field error.
                                                                  return e.Message.ToLanguageString();
                                                              }
                                                          },
                                          ConvertFromString = (String value) => value,
                                          ConvertToString = (Object value) => (String) value
                                      }
                                  },
                                  {
                                      MsSqlConfigurationService.InstanceParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.InstanceParameterName,
                                          Label = 305.ToLanguageString(),
                                          Description = 306.ToLanguageString(),
                                          HideInputValue = false,
                                          DataType = typeof(System.String),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // Same pattern as the server check: a failed cast
                                                              // comes back as the exception message.
                                                              try
                                                              {
                                                                  String instanceName = (String) value;
                                                                  // An empty instance is allowed and means the default
                                                                  // instance; null would throw here and come back as
                                                                  // the exception message.
                                                                  if (instanceName.IndexOf('\\') >= 0)
                                                                      return 308.ToLanguageString();
                                                                  // Any instance without a backslash passes, for
                                                                  // example "SQL1" or "".
                                                                  return null;
                                                              }
                                                              catch (Exception e)
                                                              {
                                                                  return e.Message.ToLanguageString();
                                                              }
                                                          },
                                          ConvertFromString = (String value) => value,
                                          ConvertToString = (Object value) => (String) value
                                      }
                                  },
                                  {
                                      MsSqlConfigurationService.NameParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.NameParameterName,
                                          Label = 310.ToLanguageString(),
                                          Description = 311.ToLanguageString(),
                                          HideInputValue = false,
                                          DataType = typeof(System.String),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // A non-string value is caught below and reported
                                                              // through its exception message.
                                                              try
                                                              {
                                                                  // The cast accepts null; the next check rejects it.
                                                                  String database = (String) value;

                                                                  // Null and empty names get the same message.
                                                                  if (String.IsNullOrEmpty(database))
                                                                      return 312.ToLanguageString();

                                                                  // Database names may hold only letters, digits,
                                                                  // underscore and hyphen.
                                                                  if (!database.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                                                                      return 313.ToLanguageString();

                                                                  // For example "sales_db-2" passes, and "sales db"
                                                                  // fails on the space.
                                                                  return null;
                                                              }
                                                              catch (Exception e)
                                                              {
                                                                  // The exception text is wrapped as a language string
                                                                  // and returned as the validation result.
                                                                  return e.Message.ToLanguageString();
                                                              }
                                                          },
                                          ConvertFromString = (String value) => value,
                                          ConvertToString = (Object value) => (String) value
                                      }
                                  },
                                  {
                                      MsSqlConfigurationService.IntegratedSecurityParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.IntegratedSecurityParameterName,
                                          Label = 320.ToLanguageString(),
                                          Description = 321.ToLanguageString(),
                                          HideInputValue = false,
                                          DataType = typeof(System.Boolean),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // Every value passes here. The value reaches this
                                                              // point as a Boolean from ConvertFromString below,
                                                              // which gives true only for "1", lowercase "y", and
                                                              // "true" or "yes" in any case, so "Y" or "0" give
                                                              // false.
                                                              return null;
                                                          },
                                          ConvertFromString = (String value) => value == "1" || value == "y" || String.Equals(value, Boolean.TrueString, StringComparison.OrdinalIgnoreCase) || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase),
                                          ConvertToString = (Object value) => value.ToString()
                                      }
                                  },
                                  {
                                      MsSqlConfigurationService.UserDomainNameParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.UserDomainNameParameterName,
                                          Label = 330.ToLanguageString(),
                                          Description = 331.ToLanguageString(),
                                          HideInputValue = false,
                                          DataType = typeof(System.String),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // The domain is checked only with integrated
                                                              // security, and then must be a string of letters,
                                                              // digits, '_', '.' or '-'; an empty domain passes.
                                                              if ((Boolean) configuration[MsSqlConfigurationService.IntegratedSecurityParameterName])
                                                              {
                                                                  // A null or non-string value fails the pattern test
                                                                  // and gets the message. For example "corp.local"
                                                                  // passes, and "corp\x" fails on the backslash. The
                                                                  // integrated security lookup and cast are not inside
                                                                  // a try, so a missing key or a non-Boolean value
                                                                  // throws out of this validator.
                                                                  if (!(value is String s && s.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-'))) return 332.ToLanguageString();
                                                              }
                                                              // Also reached without integrated security, whatever
                                                              // the domain holds.
                                                              return null;
                                                          },
                                          ConvertFromString = (String value) => value,
                                          ConvertToString = (Object value) => (String) value
                                      }
                                  },
                                  {
                                      MsSqlConfigurationService.UserNameParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.UserNameParameterName,
                                          Label = 340.ToLanguageString(),
                                          Description = 341.ToLanguageString(),
                                          HideInputValue = false,
                                          DataType = typeof(System.String),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // A null user name passes; an empty string also
                                                              // passes since All is true on no characters.
                                                              if (value != null)
                                                              {
                                                                  // A non-string value fails the pattern and gets the
                                                                  // message. For example "app.user" passes, and "app
                                                                  // user" fails on the space.
                                                                  if (!(value is String s && s.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-'))) return 342.ToLanguageString();
                                                              }
                                                              // Null means the user name is accepted.
                                                              return null;
                                                          },
                                          ConvertFromString = (String value) => value,
                                          ConvertToString = (Object value) => (String) value
                                      }
                                  },
                                  {
                                      MsSqlConfigurationService.UserPasswordParameterName,
                                      new ConfigurationParameterData()
                                      {
                                          Name = MsSqlConfigurationService.UserPasswordParameterName,
                                          Label = 350.ToLanguageString(),
                                          Description = 351.ToLanguageString(),
                                          HideInputValue = true,
                                          DataType = typeof(PasswordData),
                                          Validator = (Object value, Dictionary<String, Object> configuration) =>
                                                          {
                                                              // A password is required: null or empty data is
                                                              // rejected.
                                                              if (value != null && !String.IsNullOrEmpty(((PasswordData)value).Data))
                                                                  return null;

                                                              // Reached for a null value or a PasswordData with
                                                              // null or empty Data. The cast above has no try, so
                                                              // a value of another type throws instead of
                                                              // returning a message.
                                                              return 352.ToLanguageString();
                                                          },
                                          ConvertFromString = (String value) =>
                                                              {
                                                                  // A missing string converts to null, which the
                                                                  // validator then rejects.
                                                                  if (value == null)
                                                                      return null;

                                                                  // The text is wrapped as a secure string inside
                                                                  // PasswordData together with the certificates;
                                                                  // ConvertToString reverses this through GetPassword
                                                                  // and gives null for a null value.
                                                                  return new PasswordData(this.certificates, value.ToSecureString());
                                                              },
                                          ConvertToString = (Object value) => ((PasswordData) value)?.GetPassword(this.certificates)
                                      }
                                  }
                              };
        }

        /// <summary>
        /// Defaults use this machine as the server, the default instance, integrated security with
        /// the current user, and an empty password that the password validator rejects.
        /// </summary>
        public override Dictionary<String, Object> CreateDefaultConfiguration()
        {
            // The seven keys match Parameters. The database name is a fixed literal, and the
            // domain and user come from the current environment, so a default under integrated
            // security names the account running this process.
            return new Dictionary<String, Object>()
                   {
                       { MsSqlConfigurationService.ServerParameterName, this.environment.DnsHostName },
                       { MsSqlConfigurationService.InstanceParameterName, String.Empty },
                       { MsSqlConfigurationService.NameParameterName, "caroDB" },
                       { MsSqlConfigurationService.IntegratedSecurityParameterName, true },
                       { MsSqlConfigurationService.UserDomainNameParameterName, this.environment.UserDomainName },
                       { MsSqlConfigurationService.UserNameParameterName, this.environment.UserName },
                       { MsSqlConfigurationService.UserPasswordParameterName, new PasswordData(certificates, String.Empty.ToSecureString()) }
                   };
        }

        /// <summary>
        /// Reads the stored record and maps it back onto the seven parameter keys. An empty
        /// dictionary stands for "nothing stored or unreadable", and TestAndSaveConfiguration
        /// relies on that to skip restoring.
        /// </summary>
        public override Dictionary<String, Object> LoadCurrentConfiguration()
        {
            // Every failure inside, including a throwing base configuration, ends in the catch
            // below.
            try
            {
                // The null-conditional chain below copes with a missing record or source, and a
                // null record gives the empty dictionary.
                MsSqlDataBaseConfigurationData data = baseConfiguration.BaseConfiguration;
                // The stored source is split at the backslash: "db01\SQL1" gives server "db01" and
                // instance "SQL1"; without a backslash the instance is empty.
                String[] dataSource= data?.DataBaseSource?.Split('\\');
                // More than one backslash is not split apart. The source "a\b\c" gives server "a"
                // and an empty instance, and the user "a\b\c" gives an empty domain and the whole
                // string as user. "CORP\app" gives domain "CORP" and user "app". A null UserName
                // gives an empty domain and an empty user, because the lifted null length is not
                // equal to 2.
                return data == null ? new Dictionary<String, Object>() : new Dictionary<String, Object>()
                {
                    {
                        MsSqlConfigurationService.ServerParameterName,
                        dataSource?[0]
                    },
                    {
                        MsSqlConfigurationService.InstanceParameterName,
                        dataSource?.Length == 2 ? dataSource[1] : String.Empty
                    },
                    {
                        MsSqlConfigurationService.NameParameterName,
                        data.DataBaseName
                    },
                    {
                        MsSqlConfigurationService.IntegratedSecurityParameterName,
                        data.IntegratedSecurity
                    },
                    {
                        MsSqlConfigurationService.UserDomainNameParameterName, data.UserName?.Split('\\').Length!=2?String.Empty: (data.UserName)?.Split('\\').FirstOrDefault()??String.Empty
                    },
                    {
                        MsSqlConfigurationService.UserNameParameterName, data.UserName?.Split('\\').Length!=2?(data.UserName??String.Empty): (data.UserName)?.Split('\\').LastOrDefault()??String.Empty
                    },
                    {
                        MsSqlConfigurationService.UserPasswordParameterName,
                        data.Password
                    }
                };
            }
            catch (Exception)
            {
                // Any failure while reading loads as an empty configuration, the same as no stored
                // record.
                return new Dictionary<String, Object>();
            }
        }

        /// <summary>
        /// Builds three display rows, for the data source, the database name and the
        /// authentication. Each key it reads must be present, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public override SummaryData[] GetSummary(Dictionary<String, Object> configuration)
        {
            return new SummaryData[]
                   {
                       new SummaryData()
                       {
                           // Shows "server\instance", or only the server when no instance is set,
                           // matching how the source is stored.
                           Name = 370.ToLanguageString(),
                           Value = String.IsNullOrEmpty((String) configuration[MsSqlConfigurationService.InstanceParameterName])
                                       ? configuration[MsSqlConfigurationService.ServerParameterName].ToString().ToLanguageString()
                                       : $"{configuration[MsSqlConfigurationService.ServerParameterName]}\\{configuration[MsSqlConfigurationService.InstanceParameterName]}".ToLanguageString()
                       },
                       new SummaryData()
                       {
                           Name = 371.ToLanguageString(),
                           Value = configuration[MsSqlConfigurationService.NameParameterName].ToString().ToLanguageString()
                       },
                       new SummaryData()
                       {
                           Name = 372.ToLanguageString(),
                           Value = (Boolean) configuration[MsSqlConfigurationService.IntegratedSecurityParameterName]
                                       ? 373.ToLanguageString(String.IsNullOrEmpty((String) configuration[MsSqlConfigurationService.UserDomainNameParameterName])
                                                                  ? configuration[MsSqlConfigurationService.UserNameParameterName].ToString()
                                                                  : $"{configuration[MsSqlConfigurationService.UserDomainNameParameterName]}\\{configuration[MsSqlConfigurationService.UserNameParameterName]}")
                                       : 374.ToLanguageString(configuration[MsSqlConfigurationService.NameParameterName].ToString().ToLanguageString())
                       }
                   };
        }

        /// <summary>
        /// Equal only when both hold every compared key. Server, instance, database and user names
        /// compare without case; the password compares exactly after decryption. Integrated
        /// security compares by value.
        /// </summary>
        public override Boolean AreConfigurationsEqual(Dictionary<String, Object> config1, Dictionary<String, Object> config2)
        {
            // A missing key gives false before any cast runs, so an empty dictionary from a failed
            // load never equals anything. Once all keys exist, the values must have the expected
            // types, and a null PasswordData makes GetPassword throw. For example "DB01" and
            // "db01" are equal as servers, while the passwords "Abc" and "abc" differ.
            return config1.ContainsKey(MsSqlConfigurationService.ServerParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.ServerParameterName) &&
                   config1.ContainsKey(MsSqlConfigurationService.InstanceParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.InstanceParameterName) &&
                   config1.ContainsKey(MsSqlConfigurationService.NameParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.NameParameterName) &&
                   config1.ContainsKey(MsSqlConfigurationService.IntegratedSecurityParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.IntegratedSecurityParameterName) &&
                   config1.ContainsKey(MsSqlConfigurationService.UserDomainNameParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.UserDomainNameParameterName) &&
                   config1.ContainsKey(MsSqlConfigurationService.UserNameParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.UserNameParameterName) &&
                   config1.ContainsKey(MsSqlConfigurationService.UserPasswordParameterName) &&
                   config2.ContainsKey(MsSqlConfigurationService.UserPasswordParameterName) &&
                   String.Equals((String) config1[MsSqlConfigurationService.ServerParameterName], (String) config2[MsSqlConfigurationService.ServerParameterName], StringComparison.OrdinalIgnoreCase) &&
                   String.Equals((String) config1[MsSqlConfigurationService.InstanceParameterName], (String) config2[MsSqlConfigurationService.InstanceParameterName], StringComparison.OrdinalIgnoreCase) &&
                   String.Equals((String) config1[MsSqlConfigurationService.NameParameterName], (String) config2[MsSqlConfigurationService.NameParameterName], StringComparison.OrdinalIgnoreCase) &&
                   Object.Equals(config1[MsSqlConfigurationService.IntegratedSecurityParameterName], config2[MsSqlConfigurationService.IntegratedSecurityParameterName]) &&
                   String.Equals((String) config1[MsSqlConfigurationService.UserDomainNameParameterName], (String) config2[MsSqlConfigurationService.UserDomainNameParameterName], StringComparison.OrdinalIgnoreCase)
                   && String.Equals((String) config1[MsSqlConfigurationService.UserNameParameterName], (String) config2[MsSqlConfigurationService.UserNameParameterName], StringComparison.OrdinalIgnoreCase)
                   && String.Equals(((PasswordData) config1[MsSqlConfigurationService.UserPasswordParameterName]).GetPassword(certificates), ((PasswordData) config2[MsSqlConfigurationService.UserPasswordParameterName]).GetPassword(certificates), StringComparison.Ordinal);
        }

        /// <summary>
        /// Tests the stored settings without saving, with a 5 second limit; an exception here is
        /// reported against every parameter.
        /// </summary>
        public override Dictionary<String, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress)
        {
            // Exceptions from the inner test, such as a failed thread start, are caught here and
            // reported instead of being thrown to the caller.
            try
            {
                // A fresh stopwatch means the whole five seconds are for this test.
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                // Because the stopwatch starts near zero, the short retry pause in
                // testCurrentConfiguration applies during the first two seconds.
                return this.testCurrentConfiguration(testProgress, stopwatch, TimeSpan.FromSeconds(5));
            }
            catch (Exception e)
            {
                // The error is logged before it is turned into field messages.
                LogError(e.Message);
                // The same text is set on every parameter, so each field shows the failure.
                return new Dictionary<String, LanguageStringData>()
                       {
                           { MsSqlConfigurationService.ServerParameterName, e.Message.ToLanguageString() },
                           { MsSqlConfigurationService.InstanceParameterName, e.Message.ToLanguageString() },
                           { MsSqlConfigurationService.NameParameterName, e.Message.ToLanguageString() },
                           { MsSqlConfigurationService.IntegratedSecurityParameterName, e.Message.ToLanguageString() },
                           { MsSqlConfigurationService.UserDomainNameParameterName, e.Message.ToLanguageString() },
                           { MsSqlConfigurationService.UserNameParameterName, e.Message.ToLanguageString() },
                           { MsSqlConfigurationService.UserPasswordParameterName, e.Message.ToLanguageString() }
                       };
            }
        }

        /// <summary>
        /// Compares the new settings with the stored ones. When they differ, it saves them, waits
        /// for the storage processes to report a restart, then probes the storage service. If the
        /// probe or the wait fails, it writes the previous settings back.
        /// </summary>
        public override Dictionary<String, LanguageStringData> TestAndSaveConfiguration(Dictionary<String, Object> configuration, Action<TimeSpan> testProgress)
        {
            // A load failure is treated like a missing configuration: the new settings then always
            // count as different, and nothing is restored on failure.
            Dictionary<String, Object> currentConfiguration;

            // LoadCurrentConfiguration already catches its own failures, so an empty dictionary is
            // the usual result when nothing can be read.
            try
            {
                // Loaded before anything is saved, so it can be written back if the new settings
                // fail.
                currentConfiguration = this.LoadCurrentConfiguration();
            }
            catch (Exception)
            {
                currentConfiguration = new Dictionary<String, Object>();
            }

            // Filled either by the probe or by the catch below, with one entry per parameter.
            Dictionary<String, LanguageStringData> result;

            // Any exception thrown in the wait, including those built from health messages,
            // becomes the same message on every parameter.
            try
            {
                // Not started yet: it starts right after the save, or at once when nothing
                // changes.
                Stopwatch stopwatch = new Stopwatch();
                // A save and a restart wait only happen when the settings differ; with equal
                // settings only the test request runs, timed from zero.
                if (!this.AreConfigurationsEqual(currentConfiguration, configuration))
                {
                    // Messages from before the save are dropped so the checks below see only the
                    // restart caused by this save.
                    lock (this.storageMessages)
                        this.storageMessages.Clear();
                    // While inTesting is set, each incoming storage health message is also passed
                    // to StatusMessageProcessor so the caller can show progress.
                    this.inTesting = true;
                    // Writes the new record; the loop below then watches the health messages for
                    // the storage processes coming back up.
                    this.saveConfiguration(configuration);
                    // Started after the save, so the time spent saving does not count against the
                    // limits below.
                    stopwatch.Start();
                    // Set only by the restart check inside the loop.
                    Boolean successful = false;

                    // First progress report, at about zero elapsed time.
                    testProgress?.Invoke(stopwatch.Elapsed);

                    // Left by break on success or after 30 seconds, or by a throw when a failed
                    // start is seen.
                    while (true)
                    {
                        // Polls twice a second; messages arrive on the message bus handler from
                        // Activate, and the lock keeps this loop and that handler from touching
                        // the lists at the same time.
                        Thread.Sleep(500);

                        // Error and cause are reset on every pass, so only the current state of
                        // the messages counts.
                        Boolean error = false;
                        LanguageStringData lastMessage = null;

                        // Same lock as the bus handler, so no message is added while the lists are
                        // read.
                        lock (this.storageMessages)
                        {
                            // Inside this loop, storageMessages names one process's list, not the
                            // field.
                            foreach (List<MicroServiceHealthNotificationData> storageMessages in storageMessages.Values)
                            {
                                // A list is looked at only when its oldest message has RunLevel
                                // below 5 and severity Ok; other lists, including empty ones, are
                                // skipped.
                                if (storageMessages.Count > 0 && storageMessages[0].RunLevel < 5 && storageMessages[0].Severity == HealthStates.Ok)
                                {
                                    // The storage process has come back up: its newest message is
                                    // a successful report in the range from ServicesStopped to 7,
                                    // so the restart after saving is treated as done.
                                    if (storageMessages.Last().RunLevel >= (Int32) RunLevel.Activate && storageMessages.Last().RunLevel <= 7 && storageMessages.Last().Severity == HealthStates.Ok)
                                    {
                                        // Setting this flag ends the outer loop after one more
                                        // progress report.
                                        successful = true;
                                        // Leaves only the foreach; the outer loop checks the flag
                                        // below.
                                        break;
                                    }

                                    // The newest message is below StorageService, so this process
                                    // is still starting up again; the wait clock restarts so the
                                    // 30 second limit counts from the latest sign of progress, and
                                    // any error found for an earlier process in this pass is
                                    // discarded.
                                    if (storageMessages.Last().RunLevel < (Int32) RunLevel.Activate)
                                    {
                                        // Restarting the clock also lengthens the later 60 second
                                        // test window, which shares this stopwatch.
                                        stopwatch.Restart();
                                        // An error found for an earlier process in this pass is
                                        // dropped.
                                        error = false;
                                        lastMessage = null;
                                        // Later processes in the dictionary are not checked in
                                        // this pass.
                                        break;
                                    }

                                    // Counted as a failed start only when the process has reached
                                    // Shutdown or beyond, never reported StorageService itself,
                                    // and had a failed message below StorageService before that.
                                    if (storageMessages.Last().RunLevel >= (Int32) RunLevel.Shutdown &&
                                        storageMessages.All(msg => msg.RunLevel != (Int32) RunLevel.Activate) && storageMessages.Any(msg => msg.RunLevel < (Int32) RunLevel.Activate && msg.Severity == HealthStates.Error))
                                    {
                                        // Stays set unless a later process in the same pass is
                                        // seen starting again.
                                        error = true;
                                        // The message before the newest is taken as the cause, on
                                        // the view that the newest one reports the shutdown
                                        // itself; this needs at least two messages, which holds
                                        // here because the first message is below 5 and the newest
                                        // is at Shutdown or above.
                                        lastMessage = storageMessages[storageMessages.Count - 2].Message;
                                    }
                                }
                            }
                        }

                        // A failed start ends the wait at once, without reaching the 30 second
                        // limit.
                        if (error)
                        {
                            // Cleared before the throw so the handler stops forwarding messages;
                            // the throw skips the test, and the catch below fills the result.
                            this.inTesting = false;
                            // The cause is turned into text in the current UI culture and becomes
                            // the message on every parameter.
                            throw new Exception(this.languageStrings.GetLanguageString(lastMessage, CultureInfo.CurrentUICulture));
                        }

                        // Reported once per pass, about every half second.
                        testProgress?.Invoke(stopwatch.Elapsed);

                        // Gives up after 30 seconds without a successful restart; this limit is
                        // reset whenever a process is seen starting again.
                        if (successful || stopwatch.Elapsed.TotalSeconds >= 30)
                            break;
                    }

                    // Cleared on both outcomes of the wait before moving on.
                    this.inTesting = false;

                    // Without a successful restart, the newest failed message from any storage
                    // process becomes the error text; if none was failed, a fixed text is used.
                    if (!successful)
                    {
                        // Gathers the messages of all processes into one list so the newest
                        // failure overall can be found.
                        List<MicroServiceHealthNotificationData> failedMessages = new List<MicroServiceHealthNotificationData>();

                        // Lock again, because the handler may still add messages after the wait.
                        lock (this.storageMessages)
                        {
                            foreach (List<MicroServiceHealthNotificationData> storageMessages in this.storageMessages.Values)
                            {
                                // Copies the references, so the later sort does not reorder the
                                // per-process lists.
                                failedMessages.AddRange(storageMessages);
                            }
                        }

                        // Sorted newest first so FirstOrDefault picks the most recent failure.
                        failedMessages.Sort((m1, m2) => m2.TimeStamp.CompareTo(m1.TimeStamp));

                        // Only Error severity counts; Ok messages and other severities are passed
                        // over.
                        MicroServiceHealthNotificationData lastFailedMessage = failedMessages.FirstOrDefault(message => message.Severity == HealthStates.Error);

                        // The localized cause becomes the error shown on every parameter.
                        if (lastFailedMessage != null)
                            throw new Exception(this.languageStrings.GetLanguageString(lastFailedMessage.Message, CultureInfo.CurrentUICulture));

                        // Used when the wait timed out and no process reported an error.
                        throw new Exception("Any storage service is active!");
                    }
                }
                else
                {
                    // With equal settings the full 60 seconds are for the probe, and the short
                    // retry pause applies in its first two seconds.
                    stopwatch.Start();
                }

                // The test gets 60 seconds on the same stopwatch, so time spent waiting for the
                // restart counts against it.
                result = this.testCurrentConfiguration(testProgress, stopwatch, TimeSpan.FromSeconds(60));
            }
            catch (Exception e)
            {
                // Logs the failure before every parameter gets the same message.
                LogError(e.Message);
                // Mirrors the shape of the probe result, so callers always get the seven keys.
                result = new Dictionary<String, LanguageStringData>()
                         {
                             { MsSqlConfigurationService.ServerParameterName, e.Message.ToLanguageString() },
                             { MsSqlConfigurationService.InstanceParameterName, e.Message.ToLanguageString() },
                             { MsSqlConfigurationService.NameParameterName, e.Message.ToLanguageString() },
                             { MsSqlConfigurationService.IntegratedSecurityParameterName, e.Message.ToLanguageString() },
                             { MsSqlConfigurationService.UserDomainNameParameterName, e.Message.ToLanguageString() },
                             { MsSqlConfigurationService.UserNameParameterName, e.Message.ToLanguageString() },
                             { MsSqlConfigurationService.UserPasswordParameterName, e.Message.ToLanguageString() }
                         };
            }

            // With equal settings nothing was saved, so there is nothing to restore.
            if (this.AreConfigurationsEqual(currentConfiguration, configuration))
                return result;

            // A non-null entry in the result means the test failed; the previous settings are
            // written back, but only when they could be loaded, since an empty dictionary cannot
            // be converted.
            if (result.Values.Any(s => s != null) && currentConfiguration.Count > 0)
                this.saveConfiguration(currentConfiguration);

            // Entries are null when the probe succeeded, and the stored record then keeps the new
            // settings.
            return result;
        }

        /// <summary>
        /// Runs the base activation first, then registers the storage health handler. The returned
        /// consumer id is kept for Exit.
        /// </summary>
        protected override void Activate()
        {
            // Called before the subscription, so the base is active before any message can arrive.
            base.Activate();
            // Keeps every storage health message from the "system" bus, grouped by process id and
            // sorted oldest first, for the restart check in TestAndSaveConfiguration.
            this.consumerId = this.messageBus.Subscribe<MicroServiceHealthNotificationData>("system", notificationMessage =>
                                                                                                                        {
                                                                                                                            // Only messages whose component type includes the
                                                                                                                            // StorageService flag are kept.
                                                                                                                            if ((notificationMessage.ComponentType & CoreSystemComponents.StorageService) != CoreSystemComponents.StorageService)
                                                                                                                                return;
                                                                                                                            // This lock is shared with the polling loop in
                                                                                                                            // TestAndSaveConfiguration.
                                                                                                                            lock (this.storageMessages)
                                                                                                                            {
                                                                                                                                // The first message from a process creates its list.
                                                                                                                                if (!this.storageMessages.TryGetValue(notificationMessage.ProcessId, out List<MicroServiceHealthNotificationData> messages))
                                                                                                                                {
                                                                                                                                    messages = new List<MicroServiceHealthNotificationData>();
                                                                                                                                    // The process id is the key, so each process keeps
                                                                                                                                    // its own history until the next save clears it.
                                                                                                                                    this.storageMessages.Add(notificationMessage.ProcessId, messages);
                                                                                                                                }

                                                                                                                                // Every matching message is kept, whatever its
                                                                                                                                // severity or run level.
                                                                                                                                messages.Add(notificationMessage);
                                                                                                                                // Sorted again after every add, so messages that
                                                                                                                                // arrive out of order still leave the oldest at
                                                                                                                                // index 0 and the newest last, as the restart checks
                                                                                                                                // expect.
                                                                                                                                messages.Sort((m1,
                                                                                                                                               m2) => m1.TimeStamp.CompareTo(m2.TimeStamp));
                                                                                                                            }

                                                                                                                            // Forwarded outside the lock and only during a test;
                                                                                                                            // nothing happens when no status processor is set.
                                                                                                                            if (this.inTesting)
                                                                                                                                this.StatusMessageProcessor?.Invoke(notificationMessage.Severity,
                                                                                                                                                                    notificationMessage.Message);
                                                                                                                        },
                                                              false,
                                                              true,
                                                              new[] { "health" });
        }

        /// <summary>
        /// Ends the subscription made in Activate before the base shuts down.
        /// </summary>
        protected override void Exit()
        {
            // Uses the same topic and tag as the subscription in Activate, together with its
            // consumer id.
            this.messageBus.Unsubscribe(this.consumerId, "system", new[] { "health" });
            // Unsubscribes first, so no message arrives while the base is shutting down.
            base.Exit();
        }

        /// <summary>
        /// Repeats a test request for one claim through the storage service until it answers, gives
        /// a final error, or the stopwatch passes timeout. Returns one entry per parameter, all
        /// null on success, all holding the same message on failure.
        /// </summary>
        private Dictionary<String, LanguageStringData> testCurrentConfiguration(Action<TimeSpan> testProgress, Stopwatch stopwatch, TimeSpan timeout)
        {
            // Shared with the probe thread's closure, it holds the outcome of the latest attempt,
            // and null means success.
            Exception innerException = null;
            // Also set here, so even the plain test without a save forwards health messages while
            // it runs.
            this.inTesting = true;
            // The stopwatch is shared with the caller, so time already used before this call
            // counts against timeout.
            while (stopwatch.Elapsed < timeout)
            {
                // Taken once per attempt, so every progress report within the attempt repeats this
                // value.
                TimeSpan time = stopwatch.Elapsed;

                // The request runs on its own thread so a call that hangs can be cut off after
                // about two seconds.
                Thread testThread = this.threadCreator.StartThread(() =>
                                                                   {
                                                                       try
                                                                       {
                                                                           // The call's result is not used; only whether it
                                                                           // returns or throws decides the outcome.
                                                                           this.ServiceManager.GetFeature<IRpc>(true, false).GetFeatureReference<IClaimStorage>("welvanix.services.storage.claim").GetClaim(1);
                                                                           // Clears an error left by an earlier attempt, so
                                                                           // success always ends with null.
                                                                           innerException = null;
                                                                           // Skips the catches, so the null set above stands.
                                                                           return;
                                                                       }
                                                                       catch (System.Runtime.Remoting.RemotingException)
                                                                       {
                                                                           // Remoting failures are turned into a localized
                                                                           // message and retried below, since the storage
                                                                           // service may not accept calls yet.
                                                                           innerException = new System.Runtime.Remoting.RemotingException(this.languageStrings.GetLanguageString(390.ToLanguageString(), CultureInfo.CurrentUICulture));
                                                                       }
                                                                       catch (StorageException se)
                                                                       {
                                                                           // A StorageException means the service answered but
                                                                           // rejected the settings; it ends the loop with this
                                                                           // error.
                                                                           innerException = se;
                                                                       }
                                                                       catch (NullReferenceException nre)
                                                                       {
                                                                           // Kept as it is and retried below like a remoting
                                                                           // failure.
                                                                           innerException = nre;
                                                                       }
                                                                       catch (Exception)
                                                                       {
                                                                           // Any other error becomes a general localized
                                                                           // message and also ends the loop.
                                                                           innerException = new Exception(this.languageStrings.GetLanguageString(391.ToLanguageString(), CultureInfo.CurrentUICulture));
                                                                       }
                                                                   },
                                                                   false,
                                                                   ThreadPriority.Normal,
                                                                   false,
                                                                   null);

                // Set only when the fourth wait runs out.
                Boolean timeouted = false;
                // Four waits of 500 ms, reporting progress before each; only after the fourth
                // failed wait, about 2 s in all, is the thread aborted and the attempt counted as
                // timed out.
                for (Int32 step = 0; step < 4; ++step)
                {
                    // Reports the attempt's start time before each wait.
                    testProgress?.Invoke(time);

                    // Once the thread has finished, later joins return at once. For example, a
                    // request that ends at 700 ms fails the first wait, returns in the second, and
                    // the last two waits return immediately, so the attempt takes about 700 ms.
                    if (!testThread.Join(500) && step >= 3)
                    {
                        try
                        {
                            // Both calls are tried, and any exception from them is ignored, so the
                            // attempt is still counted as timed out.
                            testThread.Abort();
                            testThread.Interrupt();
                        }
                        catch
                        {
                        }

                        // After the fourth wait the loop ends, so this is set at most once per
                        // attempt.
                        timeouted = true;
                    }
                }

                // A timed-out attempt is tried again at once while time remains; innerException
                // then keeps whatever the aborted thread last set, or a timeout error if none.
                if (timeouted)
                {
                    // A thread that set no error before it was cut off gives a TimeoutException.
                    if (innerException == null)
                        innerException = new TimeoutException();
                    // Skips the retry pause and starts a new attempt if time remains.
                    continue;
                }

                // Success, or an error the service itself reported, ends the loop.
                if (innerException == null || innerException is StorageException)
                    break;
                // Only remoting and null reference errors are retried, on the view that the
                // service is not yet reachable.
                if (!(innerException is System.Runtime.Remoting.RemotingException || innerException is NullReferenceException))
                    break;

                // wait... try again...
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(2))
                {
                    // This pause runs only while the stopwatch is below 2 s, so retries after that
                    // come without delay.
                    testProgress?.Invoke(time);
                    // For example, a remoting failure at 300 ms sleeps until about 2.3 s, in steps
                    // of 500 ms, before the next attempt.
                    Thread.Sleep(500);
                }
            }

            // Cleared on every exit from the loop, so the handler stops forwarding.
            this.inTesting = false;
            // When time runs out, the last error, such as a timeout or a remoting message, fills
            // every entry. On success all entries are null.
            return new Dictionary<String, LanguageStringData>()
                   {
                       { MsSqlConfigurationService.ServerParameterName, innerException?.Message.ToLanguageString() },
                       { MsSqlConfigurationService.InstanceParameterName, innerException?.Message.ToLanguageString() },
                       { MsSqlConfigurationService.NameParameterName, innerException?.Message.ToLanguageString() },
                       { MsSqlConfigurationService.IntegratedSecurityParameterName, innerException?.Message.ToLanguageString() },
                       { MsSqlConfigurationService.UserDomainNameParameterName, innerException?.Message.ToLanguageString() },
                       { MsSqlConfigurationService.UserNameParameterName, innerException?.Message.ToLanguageString() },
                       { MsSqlConfigurationService.UserPasswordParameterName, innerException?.Message.ToLanguageString() },
                   };
        }

        /// <summary>
        /// Converts first and assigns second, so the stored record is replaced only when the
        /// conversion succeeds.
        /// </summary>
        private void saveConfiguration(Dictionary<String, Object> configuration)
        {
            // A missing key or a value of the wrong type throws here, before anything is stored.
            MsSqlDataBaseConfigurationData data = this.convertConfiguration(configuration);
            // Assigning the property is what stores the record; callers compare and restore around
            // this call.
            this.baseConfiguration.BaseConfiguration = data;
        }

        /// <summary>
        /// Builds the stored record: "server\instance" when an instance is set, else only the
        /// server; for example "db01" and "SQL1" give "db01\SQL1".
        /// </summary>
        private MsSqlDataBaseConfigurationData convertConfiguration(Dictionary<String, Object> configuration)
        {
            return new MsSqlDataBaseConfigurationData()
                   {
                       DataBaseSource = String.IsNullOrEmpty((String) configuration[MsSqlConfigurationService.InstanceParameterName])
                                            ? configuration[MsSqlConfigurationService.ServerParameterName].ToString()
                                            : $"{configuration[MsSqlConfigurationService.ServerParameterName]}\\{configuration[MsSqlConfigurationService.InstanceParameterName]}",
                       DataBaseName = (String) configuration[MsSqlConfigurationService.NameParameterName],
                       IntegratedSecurity = (Boolean) configuration[MsSqlConfigurationService.IntegratedSecurityParameterName],
                       UserName = (Boolean) configuration[MsSqlConfigurationService.IntegratedSecurityParameterName] && !String.IsNullOrEmpty((String) configuration[MsSqlConfigurationService.UserDomainNameParameterName])
                                      ? (String) configuration[MsSqlConfigurationService.UserDomainNameParameterName] + "\\" + (String) configuration[MsSqlConfigurationService.UserNameParameterName]
                                      : (String) configuration[MsSqlConfigurationService.UserNameParameterName],
                       Password = (PasswordData) configuration[MsSqlConfigurationService.UserPasswordParameterName]
                   };
        }
    }
}
