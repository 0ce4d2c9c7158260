/*
 * Sends a localized notification mail when the system health notification reports the value 2.
 * Activate registers the handler and Exit unregisters it. On every call, sendMail reads the SMTP
 * settings and recipient list from configuration, checks them and sends the mail synchronously;
 * every failure is logged rather than thrown.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.configuration;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.constants.services;

namespace welvanix.core.framework.services.notificationDestinations;

/// <summary>
/// Implements a mail notification destination.
/// </summary>
public sealed class MailNotificationDestinationService
    : Service
{
    /// <summary>
    /// Holds the ids returned by RegisterNotifyHandler, so that Exit can unregister every handler
    /// added in Activate.
    /// </summary>
    private readonly List<long>
        handlerIds = new();

    /// <summary>
    /// Indicates that start notification mail has been sent.
    /// </summary>
    private bool serviceStartedMailSent;

    /// <summary>
    /// Connects to the environment.
    /// </summary>
    [InjectedService(RunLevel.Activate)]
    private welvanix.core.framework.interfaces.environment.IEnvironment environment;

    [InjectedService(RunLevel.Activate)]
    private ICurrentTime currentTime;

    [InjectedService(RunLevel.Activate)]
    private INotification notification;

    [InjectedService(RunLevel.Activate)]
    private ILanguageStrings languageStrings;

    [InjectedService(RunLevel.Activate)]
    private IApplicationConfiguration applicationConfiguration;

    /// <summary>
    /// Initializes data describing the current instance of type <see cref="MailNotificationDestinationService"/>.
    /// </summary>
    protected override void Activate()
    {
        base.Activate();

        // The handler receives the notification payload as an int.
        handlerIds.Add(
            notification.RegisterNotifyHandler<int>(
                "welvanix.systemHealth.changed",
                systemHealthChanged));
    }

    protected override void Exit()
    {
        foreach (var handlerId in handlerIds)
        {
            notification.UnregisterNotifyHandler(
                handlerId);
        }

        base.Exit();
    }

    /// <summary>
    /// Sends a service started mail on the matching system health change.
    /// </summary>
    /// <param name="currentHealthState">The current health state.</param>
    private void systemHealthChanged(int currentHealthState)
    {
        // Only the value 2 sends a mail, and every notification carrying 2 sends another one.
        if (currentHealthState == 2)
        {
            // The id selects the configuration value that holds the semicolon-separated recipient
            // addresses.
            var mailDistributionListId = CoreFrameworkApplicationConfigurationValues.MailDistributionListCaroService;
            // The body template receives the current UTC time as {0} and the DNS host name as {1},
            // and the message is sent as plain text rather than HTML.
            sendMail(
                mailDistributionListId,
                new()
                {
                    Strings = new()
                    {
                        ["en-US"] = "CARO-Service started",
                        ["en-GB"] = "CARO-Service started",
                        ["de-DE"] = "CARO-Dienst gestartet"
                    }
                },
                new()
                {
                    Strings = new()
                    {
                        ["en-US"] = "The CARO-Service started at {0} (UTC) on host {1}.",
                        ["en-GB"] = "The CARO-Service started at {0} (UTC) on host {1}.",
                        ["de-DE"] = "Der CARO-Dienst wurde am {0} (UTC) auf Host {1} gestartet."
                    },
                    Parameters = new object[]
                    {
                        currentTime.GetCurrentUtcTime(),
                        environment.DnsHostName
                    }
                },
                false);

            serviceStartedMailSent = true;
        }
    }

    /// <summary>
    /// Sends a mail with the specified subject and message.
    /// </summary>
    /// <param name="mailDistributionListId">The mail distribution list id to use for mail notifications.</param>
    /// <param name="subject">The subject of the mail.</param>
    /// <param name="message">The message of the mail.</param>
    /// <param name="isHtmlMessage">Indicates, if the message is already in HTML format.</param>
    private void sendMail(
        int mailDistributionListId,
        data.localization.LanguageStringData subject,
        data.localization.LanguageStringData message,
        bool isHtmlMessage)
    {
        // Any exception, whether from configuration access, address parsing or SMTP, ends up in
        // the catch block and is logged; no caller ever sees it.
        try
        {
            var serverName = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.MailServerName);
            var port = applicationConfiguration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.MailServerPort);
            var senderMailAddress = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.MailClientSenderMailAddress);
            // The recipient list is looked up with the id the caller passed in, so different lists
            // can be used for different mails.
            var mailDistributionList = applicationConfiguration.GetValue<string>(mailDistributionListId);

            #region Determine mail options

            // Returns true when the check finds a problem, logging the reason at debug level. The
            // || chain below stops at the first problem, so only one reason is logged; with no
            // server name and port 0, only the server-name message appears.
            bool CheckMailConfig(
                System.Func<bool>
                    check,
                string logMessage)
            {
                if (!check())
                {
                    return false;
                }

                LogDebug(
                    "Mail not sent: " + logMessage);

                return true;
            }

            // Accepted ports are 1 to 19999, so 25 or 587 pass, while 0 or 20000 stop the mail
            // before any client is created.
            if (CheckMailConfig(
                    () => string.IsNullOrEmpty(serverName),
                    "Mail server name not configured")
                || CheckMailConfig(
                    () => port <= 0 || port >= 20000,
                    "Mail server port out of range")
                || CheckMailConfig(
                    () => string.IsNullOrEmpty(senderMailAddress),
                    "Sender mail address not configured")
                || CheckMailConfig(
                    () => string.IsNullOrEmpty(mailDistributionList),
                    "Receiver mail address list not configured"))
            {
                return;
            }

            // The configured send timeout is in seconds and is converted to milliseconds; for
            // example, 30 becomes 30000.
            var smtpClient = new SmtpClient
                             {
                                 Host = serverName,
                                 Port = port,
                                 Timeout = applicationConfiguration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.MailClientSendTimeout) * 1000,
                                 EnableSsl = applicationConfiguration.GetValue<bool>(CoreFrameworkApplicationConfigurationValues.MailServerSslEnabled)
                             };

            // The subject and body are resolved for the current culture of the calling thread.
            var message2 = new MailMessage
                           {
                               From = new(senderMailAddress),
                               Subject = languageStrings.GetLanguageString(subject, CultureInfo.CurrentCulture),
                               Body =
                                   languageStrings.GetLanguageString(message, CultureInfo.CurrentCulture),
                               IsBodyHtml = isHtmlMessage
                           };

            (mailDistributionList?.Split(';')
                ?? Enumerable.Empty<string>())
                .Select(
                    address => address.Trim())
                .Where(
                    address => !string.IsNullOrEmpty(address))
                .Aggregate(
                    message2.To,
                    (collection, address) =>
                    {
                        // Each part of the list is trimmed and empty parts are dropped, so "first;
                        // ;second" yields two recipients. A malformed address makes the
                        // MailAddress constructor throw FormatException, and then no mail is sent
                        // at all.
                        collection.Add(
                            new System.Net.Mail.MailAddress(address));

                        return collection;
                    });

            #endregion

            // Zero recipients occurs only when the list holds nothing but separators and blanks,
            // such as ";;".
            if (message2.To.Count > 0)
            {
                // SmtpClient.Send blocks the calling thread until the server accepts the mail or
                // the timeout expires.
                smtpClient.Send(
                    message2);

                LogDebug(
                    "Mail sent successfully!");
            }
            else
            {
                LogDebug(
                    "Mail NOT sent - mail configuration not valid!");
            }
        }
        catch (System.Exception exception)
        {
            LogError(
                $"Error while sending mail: {exception}");
        }
    }
}
