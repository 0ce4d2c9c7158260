/*
 * Base for local log sinks. It turns a LogEntryData into one text line of fixed-width,
 * pipe-separated columns, whose order, visibility, width and alignment come from the
 * itemConfigurations table, and it builds the banner written when logging starts or continues.
 * Load must run before FormatLogEntry, because it replaces the default table with the
 * "logging.items" configuration and precomputes the blank indent that aligns continuation lines of
 * multi-line messages. Subclasses implement WriteEntry and decide where the text goes.
 */
using System;
using System.Linq;
using System.Text;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.logging.local
{
  public abstract class BaseLoggerService : Service, ILocalLogger, IMultiInstanceFeature, IFeature
  {
    /// <summary>
    /// Content ids select which LogEntryData field a column shows in FormatLogEntry's switch; a
    /// visible column with any other id adds no text, but it still adds its separator.
    /// </summary>
    private const int MessageIdContentId = 1;
    private const int MessageTimeContentId = 2;
    private const int HostNameContentId = 3;
    private const int ProcessNameContentId = 4;
    private const int ProcessIdContentId = 5;
    private const int ThreadIdContentId = 6;
    private const int AppDomainIdContentId = 7;
    private const int ServiceManagerIdContentId = 8;
    private const int ThreadAccountContentId = 9;
    private const int RunLevelContentId = 10;
    private const int SourceContentId = 11;
    private const int LogLevelContentId = 12;
    /// <summary>
    /// Alignment 1 left-aligns a value and keeps the start of an over-long one; every other value
    /// right-aligns and keeps the end.
    /// </summary>
    private const int LeftAlignment = 1;
    private const int RightAlignment = 2;
    /// <summary>
    /// Default columns, all visible, in display order; Length is the fixed column width. Their
    /// widths sum to 153, and with 11 separators plus the "|" before the message, the message text
    /// starts after 165 characters.
    /// </summary>
    private LogItemConfigurationData[] itemConfigurations = new LogItemConfigurationData[12]
    {
      new LogItemConfigurationData()
      {
        ContentId = 1,
        IsVisible = true,
        Alignment = 2,
        Length = 5
      },
      new LogItemConfigurationData()
      {
        ContentId = 2,
        IsVisible = true,
        Alignment = 1,
        Length = 23
      },
      new LogItemConfigurationData()
      {
        ContentId = 3,
        IsVisible = true,
        Alignment = 1,
        Length = 20
      },
      new LogItemConfigurationData()
      {
        ContentId = 4,
        IsVisible = true,
        Alignment = 1,
        Length = 20
      },
      new LogItemConfigurationData()
      {
        ContentId = 5,
        IsVisible = true,
        Alignment = 2,
        Length = 6
      },
      new LogItemConfigurationData()
      {
        ContentId = 6,
        IsVisible = true,
        Alignment = 2,
        Length = 3
      },
      new LogItemConfigurationData()
      {
        ContentId = 7,
        IsVisible = true,
        Alignment = 2,
        Length = 2
      },
      new LogItemConfigurationData()
      {
        ContentId = 8,
        IsVisible = true,
        Alignment = 2,
        Length = 2
      },
      new LogItemConfigurationData()
      {
        ContentId = 9,
        IsVisible = true,
        Alignment = 1,
        Length = 20
      },
      new LogItemConfigurationData()
      {
        ContentId = 10,
        IsVisible = true,
        Alignment = 1,
        Length = 12
      },
      new LogItemConfigurationData()
      {
        ContentId = 11,
        IsVisible = true,
        Alignment = 1,
        Length = 32
      },
      new LogItemConfigurationData()
      {
        ContentId = 12,
        IsVisible = true,
        Alignment = 1,
        Length = 8
      }
    };
    [InjectedService(RunLevel.Load)]
    protected IApplicationConfiguration applicationConfiguration;
    [InjectedService(RunLevel.Load)]
    protected readonly IApplicationInfo applicationInfo;
    [InjectedService(RunLevel.Load)]
    protected readonly IBuildInformation buildInformation;
    /// <summary>
    /// Blank prefix as wide as the column area, including separators and the final "|";
    /// continuation lines of a message start with it.
    /// </summary>
    private string indent = string.Empty;

    public abstract void WriteEntry(LogEntryData logEntry);

    protected override void Load()
    {
      base.Load();
      // Configuration may reorder, hide or resize columns; the built-in table is used when no
      // values are configured.
      this.itemConfigurations = ((IConfigurationHandler) this.applicationConfiguration).GetValues<LogItemConfigurationData>("logging.items", this.itemConfigurations);
      StringBuilder stringBuilder = new StringBuilder();
      foreach (LogItemConfigurationData itemConfiguration in this.itemConfigurations)
      {
        if (itemConfiguration.IsVisible)
        {
          if (stringBuilder.Length > 0)
            stringBuilder.Append('|');
          // Padding an empty string gives Length spaces, so every indent segment is exactly as
          // wide as its formatted column.
          stringBuilder.Append(string.Empty.PadLeft(itemConfiguration.Length));
        }
      }
      // The trailing "|" stands in for the one FormatLogEntry puts before the message.
      this.indent = stringBuilder?.ToString() + "|";
    }

    /// <summary>
    /// The banner shows the product name, build data and the configured maximum log level, which
    /// defaults to 4 and is printed by its LogLevel name.
    /// </summary>
    protected string GetStartLog() => "###########################################################################################################" + Environment.NewLine + "## Start " + this.applicationInfo.ProductName + " logging: " + Environment.NewLine + "## + Version:    " + this.buildInformation.GetExecutingAssemblyProductVersion() + Environment.NewLine + "## + Release:    " + this.buildInformation.GetExecutingAssemblyProductRelease() + Environment.NewLine + "## + Stage:      " + this.buildInformation.GetExecutingAssemblyProductStage() + Environment.NewLine + string.Format("## + Build time: {0}", (object) this.buildInformation.GetExecutingAssemblyBuildTime()) + Environment.NewLine + string.Format("## + Max Level:  {0}", (object) (LogLevel) ((IConfigurationHandler) this.applicationConfiguration).GetValue<int>("logging.maxLogLevel", 4)) + Environment.NewLine + "###########################################################################################################";

    /// <summary>
    /// Same content as GetStartLog; only the heading reads Continue instead of Start.
    /// </summary>
    protected string GetContinueLog() => "###########################################################################################################" + Environment.NewLine + "## Continue " + this.applicationInfo.ProductName + " logging: " + Environment.NewLine + "## + Version:    " + this.buildInformation.GetExecutingAssemblyProductVersion() + Environment.NewLine + "## + Release:    " + this.buildInformation.GetExecutingAssemblyProductRelease() + Environment.NewLine + "## + Stage:      " + this.buildInformation.GetExecutingAssemblyProductStage() + Environment.NewLine + string.Format("## + Build time: {0}", (object) this.buildInformation.GetExecutingAssemblyBuildTime()) + Environment.NewLine + string.Format("## + Max Level:  {0}", (object) (LogLevel) ((IConfigurationHandler) this.applicationConfiguration).GetValue<int>("logging.maxLogLevel", 4)) + Environment.NewLine + "###########################################################################################################";

    /// <summary>
    /// Hidden columns are skipped entirely, including their separator, so the output always matches
    /// the indent built in Load.
    /// </summary>
    protected string FormatLogEntry(LogEntryData logEntry)
    {
      StringBuilder stringBuilder = new StringBuilder();
      foreach (LogItemConfigurationData itemConfiguration in this.itemConfigurations)
      {
        if (itemConfiguration.IsVisible)
        {
          if (stringBuilder.Length > 0)
            stringBuilder.Append('|');
          switch (itemConfiguration.ContentId)
          {
            case 1:
              stringBuilder.Append(this.getFormattedItem(logEntry.MessageId.ToString(), itemConfiguration));
              break;
            case 2:
              // Formats the time as a four-digit year, two-digit month, day, hour, minute and
              // second, plus three-digit milliseconds: 23 characters, the same as the default
              // column width.
              stringBuilder.Append(this.getFormattedItem(string.Format("{0:D4}.{1:D2}.{2:D2}-{3:D2}:{4:D2}:{5:D2}.{6:D3}", (object) logEntry.Time.Year, (object) logEntry.Time.Month, (object) logEntry.Time.Day, (object) logEntry.Time.Hour, (object) logEntry.Time.Minute, (object) logEntry.Time.Second, (object) logEntry.Time.Millisecond), itemConfiguration));
              break;
            case 3:
              stringBuilder.Append(this.getFormattedItem(logEntry.HostName, itemConfiguration));
              break;
            case 4:
              stringBuilder.Append(this.getFormattedItem(logEntry.ProcessName, itemConfiguration));
              break;
            case 5:
              stringBuilder.Append(this.getFormattedItem(logEntry.ProcessId.ToString(), itemConfiguration));
              break;
            case 6:
              stringBuilder.Append(this.getFormattedItem(logEntry.ThreadId.ToString(), itemConfiguration));
              break;
            case 7:
              stringBuilder.Append(this.getFormattedItem(logEntry.AppDomainId.ToString(), itemConfiguration));
              break;
            case 8:
              stringBuilder.Append(this.getFormattedItem(logEntry.ServiceManagerId.ToString(), itemConfiguration));
              break;
            case 9:
              stringBuilder.Append(this.getFormattedItem(logEntry.AccountName, itemConfiguration));
              break;
            case 10:
              // The stored run level and log level are ints, so they are cast to the enums to
              // print names; a value with no named member prints as its number.
              stringBuilder.Append(this.getFormattedItem(((RunLevel) logEntry.RunLevel).ToString(), itemConfiguration));
              break;
            case 11:
              stringBuilder.Append(this.getFormattedItem(logEntry.Source, itemConfiguration));
              break;
            case 12:
              stringBuilder.Append(this.getFormattedItem(((LogLevel) logEntry.LogLevel).ToString(), itemConfiguration));
              break;
          }
        }
      }
      // The message is split on Environment.NewLine, so only that exact line ending starts a new
      // indented line.
      string[] strArray = logEntry.Message.Split(new string[1]
      {
        Environment.NewLine
      }, StringSplitOptions.None);
      System.Text.StringBuilder stringBuilder1 = stringBuilder;
      string str1 = stringBuilder1 != null ? stringBuilder1.ToString() : (string) null;
      // A single-line message is kept as is; for a multi-line one, each following line gets the
      // indent. For example, "a" NewLine "b" becomes "a", then a line made of the indent followed
      // by "b".
      string str2 = strArray.Length < 2 ? logEntry.Message : string.Join(Environment.NewLine + this.indent, strArray);
      return str1 + "|" + str2;
    }

    /// <summary>
    /// Forces the value to exactly the column width. At width 5, right-aligned, "1234567" becomes
    /// "34567" and "42" becomes "   42"; at width 8, left-aligned, "Warning" becomes "Warning ".
    /// </summary>
    private string getFormattedItem(string item, LogItemConfigurationData itemConfiguration)
    {
      if (item.Length > itemConfiguration.Length)
        return itemConfiguration.Alignment != 1 ? item.Substring(item.Length - itemConfiguration.Length) : item.Substring(0, itemConfiguration.Length);
      return itemConfiguration.Alignment != 1 ? item.PadLeft(itemConfiguration.Length) : item.PadRight(itemConfiguration.Length);
    }
  }
}
