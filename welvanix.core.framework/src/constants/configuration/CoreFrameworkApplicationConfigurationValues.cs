/*
 * Defines the core framework's application configuration values and registers each one's metadata
 * with ApplicationConfigurationValueRegistry. Each value has a numeric id exposed as a static
 * property: message bus settings are numbered from 10000 and mail settings from 11000. The static
 * constructor builds one ApplicationConfigurationValueData per id and hands it to the registry.
 * Each entry holds the value's dotted path, CLR type name, default, slash-separated category,
 * display name, description lines and usage level. That constructor runs only when the class is
 * first touched, so the registry holds these entries only after some code has read one of the ids.
 */
using welvanix.core.framework.data.configuration;
using welvanix.core.framework.services.configuration;
// ReSharper disable ConvertToConstant.Global (module.def)

namespace welvanix.core.framework.constants.configuration
{
  public static class CoreFrameworkApplicationConfigurationValues
  {
    /// <summary>
    /// The ids are get-only static properties, not constants. A const would be compiled into the
    /// reading code, reading it would not run the static constructor, and the registrations below
    /// could then be skipped.
    /// </summary>
    public static int MessageBusType { get; } = 10000;
    public static int NetMqEnableStatistics { get; } = 10001;
    public static int NetMqPort { get; } = 10002;
    public static int NetMqInProcessBroker { get; } = 10003;
    public static int NetMqHostName { get; } = 10004;
    public static int NetMqSslEnabled { get; } = 10005;
    public static int NetMqSslIgnoredErrors { get; } = 10006;
    public static int NetMqTenant { get; } = 10007;
    public static int NetMqUser { get; } = 10008;
    public static int NetMqPassword { get; } = 10009;
    public static int RabbitMqSslIgnoredErrors { get; } = 10010;

    /// <summary>
    /// Mail ids leave gaps (11003 to 11009, 11013 to 11019), which groups server, client and
    /// distribution list settings by tens.
    /// </summary>
    public static int MailServerName { get; } = 11000;
    public static int MailServerPort { get; } = 11001;
    public static int MailServerSslEnabled { get; } = 11002;
    public static int MailClientSendTimeout { get; } = 11010;
    public static int MailClientSenderCredentialUserName { get; } = 11011;
    public static int MailClientSenderMailAddress { get; } = 11012;
    public static int MailDistributionListCaroService { get; } = 11020;

    /// <summary>
    /// Runs once, after the property initializers above, so each Id read below already holds its
    /// number.
    /// </summary>
    static CoreFrameworkApplicationConfigurationValues()
    {
      // The variable is reused, but each block assigns a new object, so every registration
      // receives its own instance.
      ApplicationConfigurationValueData r;

      // TypeName must match the runtime type of DefaultValue, which is a string here. The
      // description lines list the accepted names, and the default selects the in-process netMQ
      // bus.
      r = new ApplicationConfigurationValueData
      {
        Id = MessageBusType,
        Path = "messageBusType",
        TypeName = "System.String",
        DefaultValue = "inProcessNetMQ",
        IsStorageEnabled = false,
        Category = "Communication",
        Name = "MessageBusType",
        Description = new[]
        {
          "Select the message bus implementation for the whole application.",
          "Possible values are:",
          "- inMemory: the built in simple message bus for unit testing.",
          "- inProcessNetMQ: The netMQ implementation for one 'all-in-one' process applications.",
          "- netMQ: The netMQ implementation for multi processes on one single host.",
          "- rabbitMQ: The external RabbitMQ for multi process and multi host applications"
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // Boolean values carry a boxed bool default that matches System.Boolean. The dotted path
      // places the value under the netMq section, mirroring its category.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqEnableStatistics,
        Path = "netMq.enableStatistics",
        TypeName = "System.Boolean",
        DefaultValue = false,
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqEnableStatistics",
        Description = new[]
        {
          "Enables (true) or disables (false) the netMQ statistics calculation. ATTENTION: statistics consume memory!"
        },
        UsageLevel = 2
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // The default 23456 is a boxed int that matches System.Int32. Together with NetMqHostName,
      // this value locates the broker.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqPort,
        Path = "netMq.port",
        TypeName = "System.Int32",
        DefaultValue = 23456,
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqPort",
        Description = new[]
        {
          "Specifies the TCP/IP port for the netMQ-Broker."
        },
        UsageLevel = 16
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // Defaults to true, so unless it is configured otherwise the current process runs a netMQ
      // broker.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqInProcessBroker,
        Path = "netMq.inProcessBroker",
        TypeName = "System.Boolean",
        DefaultValue = true,
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqInProcessBroker",
        Description = new[]
        {
          "Enables (true) or disables (false) the netMQ broker for the current process."
        },
        UsageLevel = 1,
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // The default host is localhost, which fits the single-host netMQ modes named in the message
      // bus description.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqHostName,
        Path = "netMq.hostName",
        TypeName = "System.String",
        DefaultValue = "localhost",
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqHostName",
        Description = new[]
        {
          "Specifies the host name the netMQ broker is running on."
        },
        UsageLevel = 2
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // SSL for broker connections is off by default.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqSslEnabled,
        Path = "netMq.ssl.enabled",
        TypeName = "System.Boolean",
        DefaultValue = false,
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqSslEnabled",
        Description = new[]
        {
          "Enables (true) or disables (false) SSL for the netMQ broker connections."
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // Stored as a single integer rather than a list. The RabbitMQ value further down has the
      // same type and default.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqSslIgnoredErrors,
        Path = "netMq.ssl.ignoredErrors",
        TypeName = "System.Int32",
        DefaultValue = 7,
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqSslIgnoredErrors",
        Description = new[]
        {
          "The value for errors to be ignored."
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // Tenant, user and password all have built-in defaults. Like every message bus value, each
      // is registered with IsStorageEnabled false.
      r = new ApplicationConfigurationValueData
      {
        Id = NetMqTenant,
        Path = "netMq.tenant",
        TypeName = "System.String",
        DefaultValue = "netmq",
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqTenant",
        Description = new[]
        {
          "The tenant name for the netMQ broker."
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      r = new ApplicationConfigurationValueData
      {
        Id = NetMqUser,
        Path = "netMq.user",
        TypeName = "System.String",
        DefaultValue = "netmq",
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqUser",
        Description = new[]
        {
          "The user for the netMQ connection."
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      r = new ApplicationConfigurationValueData
      {
        Id = NetMqPassword,
        Path = "netMq.password",
        TypeName = "System.String",
        DefaultValue = "netMQ",
        IsStorageEnabled = false,
        Category = "Communication/netMQ",
        Name = "NetMqPassword",
        Description = new[]
        {
          "The password for the netMQ connection."
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // This is the only RabbitMQ value, with id 10010, and it has its own Communication/RabbitMQ
      // category.
      r = new ApplicationConfigurationValueData
      {
        Id = RabbitMqSslIgnoredErrors,
        Path = "rabbitMq.ssl.ignoredErrors",
        TypeName = "System.Int32",
        DefaultValue = 7,
        IsStorageEnabled = false,
        Category = "Communication/RabbitMQ",
        Name = "RabbitMqSslIgnoredErrors",
        Description = new[]
        {
          "The value for errors to be ignored."
        },
        UsageLevel = 1
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // The mail values start here. Every one of them has IsStorageEnabled true, unlike the
      // message bus values, and UsageLevel 8. The host name defaults to null, so no server is
      // assumed until one is set.
      r = new ApplicationConfigurationValueData
      {
        Id = MailServerName,
        Path = "mail.server.hostName",
        TypeName = "System.String",
        DefaultValue = null,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailServerName",
        Description = new[]
        {
          "The name of the mail server."
        },
        UsageLevel = 8
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // The default 25 is the standard SMTP port.
      r = new ApplicationConfigurationValueData
      {
        Id = MailServerPort,
        Path = "mail.server.port",
        TypeName = "System.Int32",
        DefaultValue = 25,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailServerPort",
        Description = new[]
        {
          "The port of the mail server."
        },
        UsageLevel = 8
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      r = new ApplicationConfigurationValueData
      {
        Id = MailServerSslEnabled,
        Path = "mail.server.sslEnabled",
        TypeName = "System.Boolean",
        DefaultValue = false,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailServerSslEnabled",
        Description = new[]
        {
          "Indicates, if the communication with the mail server requires SSL."
        },
        UsageLevel = 8
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // An int count of seconds, per its description, with a default of 100 seconds.
      r = new ApplicationConfigurationValueData
      {
        Id = MailClientSendTimeout,
        Path = "mail.client.sendTimeout",
        TypeName = "System.Int32",
        DefaultValue = 100,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailClientSendTimeout",
        Description = new[]
        {
          "Seconds to wait for sending mails."
        },
        UsageLevel = 8
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // Holds only a user name string, with a null default.
      r = new ApplicationConfigurationValueData
      {
        Id = MailClientSenderCredentialUserName,
        Path = "mail.client.senderCredentialUserName",
        TypeName = "System.String",
        DefaultValue = null,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailClientSenderCredentialUserName",
        Description = new[]
        {
          "The credential to use for authentication."
        },
        UsageLevel = 8
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      r = new ApplicationConfigurationValueData
      {
        Id = MailClientSenderMailAddress,
        Path = "mail.client.senderMailAddress",
        TypeName = "System.String",
        DefaultValue = null,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailClientSenderMailAddress",
        Description = new[]
        {
          "The mail address used as sender."
        },
        UsageLevel = 8
      };

      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);

      // A single string, null by default, that holds the recipients for CARO-Service messages.
      r = new ApplicationConfigurationValueData
      {
        Id = MailDistributionListCaroService,
        Path = "mail.distributionList.caroService",
        TypeName = "System.String",
        DefaultValue = null,
        IsStorageEnabled = true,
        Category = "Integrations/Mail",
        Name = "MailDistributionListCaroService",
        Description = new[]
        {
          "The list of mail recipients to receive CARO-Service related messages."
        },
        UsageLevel = 8
      };

      // Last registration. A new value needs its own property above with an unused id and a block
      // here, or it is never registered.
      ApplicationConfigurationValueRegistry.RegisterApplicationConfigurationValue(r);
    }
  }
}
