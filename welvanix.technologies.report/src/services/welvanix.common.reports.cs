/*
 * Turns a report request and a data object into a set of named output files. It looks up a
 * template, a replacement table, script procedures, variables, functions and extra files under a
 * configuration path built from report type, culture and format. The report configuration is
 * loaded once in Initialize and read on every RenderReport call. RenderReport hands the template
 * bytes to a generator chosen from the template file, together with globals and a table of helper
 * functions that templates can call by name. The result can be converted from docx or xlsx to PDF,
 * with progress sent through the status callback, and is returned keyed by file name alongside any
 * additional configured files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using Syncfusion.DocIO.DLS;
using Syncfusion.Licensing;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.report.data;
using welvanix.core.framework.report.interfaces;
using welvanix.core.framework.services;
using welvanix.core.framework.services.configuration;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.expressions.engine;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;

namespace welvanix.technologies.report.services
{
    /// <summary>
    /// Initialize reads fileSystem, fileWatcher and applicationPath, so the fields marked for the
    /// Initialize run level have to be injected by then.
    /// </summary>
    public sealed class ReportRendererService : Service, IReportRenderer, IFeature
    {
        /// <summary>
        /// Holds the merged report settings. RenderReport's parameter has the same name, so that
        /// method reaches this field through "this." and the parameter without it.
        /// </summary>
        private ConfigurationHandler reportConfiguration;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IFileSystem fileSystem;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IFileWatcher fileWatcher;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private ICurrentTime currentTime;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IApplicationPath applicationPath;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IObjectSerializer objectSerializer;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IReportGeneratorManager reportGeneratorManager;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IAccountStorage accountStorage;

        [InjectedServiceAttribute( RunLevel.Initialize )]
        private IAccountCache accountCache;

        /// <summary>
        /// Injected at the Activate run level rather than Initialize; it is read only inside the
        /// template helpers getStringResource and getAccountName, which run during rendering.
        /// </summary>
        [InjectedServiceAttribute( RunLevel.Activate )]
        private ILanguageStrings languageStrings;

        /// <summary>
        /// Per-instance lock object that serializes every account cache lookup made by getAccount,
        /// so lookups from concurrent calls never overlap.
        /// </summary>
        private readonly object accountCacheAccess = new object();

        protected override void Initialize()
        {
            base.Initialize();

            // create and load report configuration
            reportConfiguration = new ConfigurationHandler();
            ConfigurationLoader configurationLoader = new ConfigurationLoader();
            // Loads the base file and any "welvanix.reports.*" files from the installation and
            // machine configuration folders, passing the watcher and the log callbacks to the
            // loader.
            configurationLoader.Load( reportConfiguration, fileSystem, fileWatcher, LogDebug, LogError,
                new string[] { applicationPath.InstallationConfigurationPath, applicationPath.MachineConfigurationPath },
                new string[] { "welvanix.reports.config.json", "welvanix.reports.*.config.json" } );
        }

        /// <summary>
        /// Resolves a configured path: rooted paths are returned unchanged and relative ones are
        /// joined to the installation binary path. For example, "templates\main.docx" on Unix
        /// becomes "templates/main.docx" and then "&lt;binary path&gt;/templates/main.docx".
        /// </summary>
        private string getAbsoluteFileName( string fileName )
        {
            // Paths are written with '\' (Windows); on Unix that is no separator.
            if ( Path.DirectorySeparatorChar == '/' )
                fileName = fileName.Replace( '\\', '/' );

            if ( Path.IsPathRooted( fileName ) )
                return fileName;

            return Path.Combine( applicationPath.InstallationBinaryPath, fileName );
        }

        /// <summary>
        /// Produces the report files for one request as a dictionary from file name (without
        /// directory) to contents. The main document is always present and is converted to PDF when
        /// requested and supported; extra files are added only without conversion. setStatus may be
        /// null, since every status update goes through ?.Invoke.
        /// </summary>
        public Dictionary<string, byte[]> RenderReport( ReportConfigurationData reportConfiguration, dynamic data, Action<LanguageStringData> setStatus )
        {
            LogInfo( "Loading files for report generation ..." );

            // Key prefix for all template settings. For example, type "invoice", culture "de-DE"
            // and format "docx" give "templates.invoice.de-DE.docx", under which ".main",
            // ".replacements", ".scriptProcedures", ".variables", ".functions" and ".additional"
            // are looked up.
            string configurationPath = "templates." + reportConfiguration.ReportType + "." + reportConfiguration.CultureName + "." + reportConfiguration.ReportFormat;

            // A configured '/' is turned into '\' here and back into '/' by getAbsoluteFileName on
            // Unix, so both spellings work on either platform.
            string documentTemplateFileName = getAbsoluteFileName( this.reportConfiguration.GetValue<string>( configurationPath + ".main", null ).Replace( '/', '\\' ) );
            // These lookups throw for an unknown culture name or time zone id before the template
            // bytes are read.
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo( reportConfiguration.CultureName );
            TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById( reportConfiguration.TimeZoneId );
            // Starts as the requested name with the report format as extension; the PDF branch
            // later replaces this with a ".pdf" name.
            string mainResultFileName = reportConfiguration.MainResultFileName + "." + reportConfiguration.ReportFormat;

            // The generator implementation is chosen from the template file, so the template path
            // decides how the document is processed.
            int reportDocumentFormat = reportGeneratorManager.GetReportDocumentFormat( documentTemplateFileName );
            IReportGenerator reportGenerator = reportGeneratorManager.CreateReportGenerator( reportDocumentFormat, setStatus );

            // A missing setting or a nonexistent file yields an empty replacement table rather
            // than an error; the file is deserialized as a string-to-string map.
            string replacementsFileName = this.reportConfiguration.GetValue<string>( configurationPath + ".replacements", null );
            Dictionary<string, string> textReplacements = !string.IsNullOrEmpty( replacementsFileName ) && fileSystem.FileExists( replacementsFileName ) ? objectSerializer.Deserialize<Dictionary<string, string>>( fileSystem.ReadAllText( replacementsFileName ), true ) : new Dictionary<string, string>();

            byte[] documentTemplateData = fileSystem.ReadAllBytes( documentTemplateFileName );

            byte[] resultDocumentData;

            // The script procedure streams are owned by this method and disposed in the finally
            // block below, even when loading or generation throws.
            List<Stream> scriptProcedures = new List<Stream>();
            try
            {
                // Creates one in-memory stream per configured script file, in configuration order;
                // no setting means no streams.
                foreach ( string scriptProcedureFileName in this.reportConfiguration.GetValues<string>( configurationPath + ".scriptProcedures", Array.Empty<string>() ) )
                    scriptProcedures.Add( new MemoryStream( fileSystem.ReadAllBytes( getAbsoluteFileName( scriptProcedureFileName ) ) ) );

                // Variables are evaluated here, before generation starts, so their values stay
                // fixed for the whole document.
                ReportVariableData[] variables = loadReportVariables( configurationPath );
                ReportFunctionData[] functions = loadReportFunctions( configurationPath );

                LogInfo( "Files for report generation loaded!" );

                LogInfo( "Generating report documents ..." );

                using ( MemoryStream documentTemplateDataStream = new MemoryStream( documentTemplateData ) )
                using ( MemoryStream resultDocumentDataStream = new MemoryStream() )
                {
                    // The generator receives the template, replacements, scripts, variables and
                    // functions, plus globals: "d" is the caller's data, alongside the report
                    // culture and time zone. It also gets a table of named helpers. Each helper
                    // ignores the evaluation environment and closes over this request's culture
                    // and time zone.
                    reportGenerator.GenerateReport( documentTemplateFileName, documentTemplateDataStream, resultDocumentDataStream, textReplacements, scriptProcedures.ToArray(), variables, functions, new Dictionary<string, dynamic>
                                                {
                                                    { "d", data },
                                                    { "ReportCultureInfo", cultureInfo },
                                                    { "ReportTimeZoneInfo", timeZoneInfo },
                                                },
                                                new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
                                                {
                                                    { "getStringResource", ( env, parameters ) => getStringResource( cultureInfo, parameters ) },
                                                    { "getDateTime", ( env, parameters ) => getDateTime( timeZoneInfo, cultureInfo, parameters ) },
                                                    { "getDate", ( env, parameters ) => getDate( timeZoneInfo, cultureInfo, parameters ) },
                                                    { "getTime", ( env, parameters ) => getTime( timeZoneInfo, cultureInfo, parameters ) },
                                                    { "getAccount", ( env, parameters ) => getAccount( parameters ) },
                                                    { "getAccountName", ( env, parameters ) => getAccountName( cultureInfo, parameters ) },
                                                    { "repeatString", ( env, parameters ) => repeatString( parameters ) },
                                                    { "brightenColor", ( env, parameters ) => brightenColor( parameters ) },
                                                }
                                              );
                    // Copies out the generated bytes before the stream is disposed at the end of
                    // the using block.
                    resultDocumentData = resultDocumentDataStream.ToArray();
                }

                LogInfo( "Report documents generated!" );
            }
            finally
            {
                foreach ( Stream scriptProcedure in scriptProcedures )
                    scriptProcedure.Dispose();
            }

            // Conversion is attempted only for docx and xlsx. Any other format logs a warning, and
            // the unconverted document is returned under its original extension.
            if ( reportConfiguration.ConvertToPdf )
            {
                if ( reportConfiguration.ReportFormat.Equals( "xlsx" ) || reportConfiguration.ReportFormat.Equals( "docx" ) )
                {
                    LogInfo( "Converting report to PDF!" );

                    using ( MemoryStream resultDocumentDataStream = new MemoryStream( resultDocumentData ) )
                    using ( StatusMemoryStream pdfDocumentDataStream = new StatusMemoryStream() )
                    {
                        // -1 means no status has been sent yet, so the first write always produces
                        // an update.
                        long lastStatusBytes = -1;
                        pdfDocumentDataStream.BytesWritten += ( bytesWritten ) =>
                        {
                            // Throttles updates by total size: every 512 bytes below 1 KB, every
                            // 128 KB below 1 MB, and every 256 KB above that. For example, after
                            // an update at 300,000 bytes the next one comes at 431,072 bytes or
                            // later.
                            if ( lastStatusBytes < 0 || ( ( bytesWritten - lastStatusBytes ) >= ( bytesWritten < 1 * 1024 ? 1 * 512 : ( bytesWritten < 1 * 1024 * 1024 ? 128 * 1024 : 256 * 1024 ) ) ) )
                            {
                                // The size is shown as raw bytes below 1 KB, as whole kilobytes
                                // below 1 MB (integer division, so 300,000 bytes shows as 292 KB),
                                // and as fractional megabytes above that.
                                setStatus?.Invoke( new LanguageStringData
                                {
                                    Strings = new Dictionary<string, string>
                                    {
                                        { "en-US", "Convert report document to PDF ({0}{1} written) ..." },
                                        { "en-GB", "Convert report document to PDF ({0}{1} written) ..." },
                                        { "de-DE", "Konvertiere das Report-Dokument zu PDF ({0}{1} geschrieben) ..." },
                                    },
                                    Parameters = bytesWritten < 1 * 1024 ? new object[] { bytesWritten, "Bytes" } :
                                                    ( bytesWritten < 1 * 1024 * 1024 ? new object[] { bytesWritten / ( 1 * 1024 ), "KB" } :
                                                        new object[] { bytesWritten / ( 1.0 * 1024 * 1024 ), "MB" } )
                                } );
                                lastStatusBytes = bytesWritten;
                            }
                        };

                        // Registers the license before any conversion object is created.
                        SyncfusionLicenseProvider.RegisterLicense( "YOUR-SYNCFUSION-LICENSE-KEY" );

                        setStatus?.Invoke( new LanguageStringData
                        {
                            Strings = new Dictionary<string, string>
                            {
                                { "en-US", "Prepare PDF conversion ..." },
                                { "en-GB", "Prepare PDF conversion ..." },
                                { "de-DE", "Bereite die PDF-Konvertierung vor ..." },
                            }
                        } );

                        // Both branches rename the main file to ".pdf", embed fonts, and save into
                        // the status stream, whose writes drive the progress updates above.
                        switch ( reportConfiguration.ReportFormat )
                        {
                            case "docx":
                                mainResultFileName = reportConfiguration.MainResultFileName + ".pdf";

                                // Loads the generated bytes as a Word document, letting the
                                // library detect the format.
                                using ( WordDocument wordDocument = new WordDocument( resultDocumentDataStream, Syncfusion.DocIO.FormatType.Automatic ) )
                                using ( Syncfusion.DocToPDFConverter.DocToPDFConverter docToPdfConverter = new Syncfusion.DocToPDFConverter.DocToPDFConverter() )
                                {
                                    setStatus?.Invoke( new LanguageStringData
                                    {
                                        Strings = new Dictionary<string, string>
                                        {
                                            { "en-US", "Convert report document to PDF ..." },
                                            { "en-GB", "Convert report document to PDF ..." },
                                            { "de-DE", "Konvertiere das Report-Dokument zu PDF ..." },
                                        }
                                    } );

                                    docToPdfConverter.Settings.EmbedFonts = true;

                                    // The PDF document is disposed right after saving; only its
                                    // bytes in pdfDocumentDataStream are kept.
                                    using ( PdfDocument pdfDocument = docToPdfConverter.ConvertToPDF( wordDocument ) )
                                        pdfDocument.Save( pdfDocumentDataStream );
                                }
                                break;

                            case "xlsx":
                                mainResultFileName = reportConfiguration.MainResultFileName + ".pdf";

                                // The workbook is opened from the generated bytes inside the
                                // engine's scope and is converted and saved before the engine is
                                // disposed.
                                using ( ExcelEngine excelEngine = new ExcelEngine() )
                                {
                                    IApplication excelApplication = excelEngine.Excel;
                                    excelApplication.DefaultVersion = ExcelVersion.Xlsx;

                                    setStatus?.Invoke( new LanguageStringData
                                    {
                                        Strings = new Dictionary<string, string>
                                        {
                                            { "en-US", "Convert report document to PDF ..." },
                                            { "en-GB", "Convert report document to PDF ..." },
                                            { "de-DE", "Konvertiere das Report-Dokument zu PDF ..." },
                                        }
                                    } );

                                    using ( Syncfusion.ExcelToPdfConverter.ExcelToPdfConverter excelToPdfConverter = new Syncfusion.ExcelToPdfConverter.ExcelToPdfConverter( excelApplication.Workbooks.Open( resultDocumentDataStream, ExcelOpenType.Automatic ) ) )
                                    {
                                        Syncfusion.ExcelToPdfConverter.ExcelToPdfConverterSettings settings = new Syncfusion.ExcelToPdfConverter.ExcelToPdfConverterSettings { EmbedFonts = true };

                                        using ( PdfDocument pdfDocument = excelToPdfConverter.Convert( settings ) )
                                            pdfDocument.Save( pdfDocumentDataStream );
                                    }
                                }
                                break;
                        }

                        // Replaces the generated document with the PDF bytes; from here on the
                        // result is the PDF.
                        resultDocumentData = pdfDocumentDataStream.ToArray();
                    }

                    LogInfo( "Report converted to PDF!" );

                    setStatus?.Invoke( new LanguageStringData
                    {
                        Strings = new Dictionary<string, string>
                        {
                           { "en-US", "The PDF conversion is complete." },
                           { "en-GB", "The PDF conversion is complete." },
                           { "de-DE", "Die PDF-Konvertierung ist abgeschlossen." },
                        }
                    } );
                }
                else
                    LogWarning( "PDF conversion not supported for format " + reportConfiguration.ReportFormat );
            }

            // Only the file name part of the main result name becomes the key, so any directory in
            // MainResultFileName is dropped.
            Dictionary<string, byte[]> resultDocumentFiles = new Dictionary<string, byte[]> { { Path.GetFileName( mainResultFileName ), resultDocumentData } };

            string[] additionalResultFileGeneratorPaths = this.reportConfiguration.GetValues<string>( configurationPath + ".additional", null );
            // Extra files are attached only when no PDF conversion was requested. Each path is
            // resolved like the template, missing files are skipped silently, and a file whose
            // name matches an earlier entry (including the main document) replaces it.
            if ( !reportConfiguration.ConvertToPdf && additionalResultFileGeneratorPaths != null && additionalResultFileGeneratorPaths.Length > 0 )
            {
                foreach ( string fileGeneratorPath in additionalResultFileGeneratorPaths )
                {
                    string absoluteFileGeneratorPath = getAbsoluteFileName( fileGeneratorPath.Replace( '/', '\\' ) );
                    if ( fileSystem.FileExists( absoluteFileGeneratorPath ) )
                        resultDocumentFiles[ Path.GetFileName( absoluteFileGeneratorPath ) ] = fileSystem.ReadAllBytes( absoluteFileGeneratorPath );
                }
            }

            return resultDocumentFiles;
        }

        /// <summary>
        /// MemoryStream that raises BytesWritten after each Write or WriteByte with the stream's
        /// total Length, not the size of that write. This running total is what the throttling in
        /// RenderReport compares against.
        /// </summary>
        private sealed class StatusMemoryStream : MemoryStream
        {
            public event Action<long> BytesWritten;

            public override void Write( byte[] buffer, int offset, int count )
            {
                base.Write( buffer, offset, count );

                BytesWritten?.Invoke( Length );
            }

            public override void WriteByte( byte value )
            {
                base.WriteByte( value );

                BytesWritten?.Invoke( Length );
            }
        }

        /// <summary>
        /// Template helper that returns a localized string for the report culture, with the first
        /// argument picking the form. A LanguageStringData, or a MessageData's Message, is passed
        /// through as is. An int is an id whose remaining arguments become the parameters, so
        /// getStringResource(42, "x") looks up id 42 with parameter "x". A JObject is converted to
        /// LanguageStringData. A null or empty argument list, a null first argument or any other
        /// type throws.
        /// </summary>
        private string getStringResource( CultureInfo cultureInfo, object[] parameters )
        {
            if ( parameters == null )
                throw new ArgumentNullException( "parameters" );
            if ( parameters.Length == 0 )
                throw new ArgumentException( "parameters" );

            if ( parameters[ 0 ] == null )
                throw new ArgumentNullException( "parameters" );

            if ( parameters[ 0 ] is LanguageStringData languageStringData )
                return languageStrings.GetLanguageString( languageStringData, cultureInfo );

            if ( parameters[ 0 ] is MessageData messageData )
                return languageStrings.GetLanguageString( messageData.Message, cultureInfo );

            if ( parameters[ 0 ] is int )
            {
                int languageStringId = (int)parameters[ 0 ];
                return languageStrings.GetLanguageString( new LanguageStringData { Id = languageStringId, Parameters = parameters.Skip( 1 ).ToArray() }, cultureInfo );
            }

            // A JObject whose converted Id is not positive falls through to the unsupported-type
            // exception.
            if ( parameters[ 0 ] is Newtonsoft.Json.Linq.JObject )
            {
                Newtonsoft.Json.Linq.JObject componentStringData = (Newtonsoft.Json.Linq.JObject)parameters[ 0 ];
                languageStringData = (LanguageStringData)componentStringData.ToObject( typeof( LanguageStringData ) );
                if ( languageStringData != null && languageStringData.Id > 0 )
                    return languageStrings.GetLanguageString( languageStringData, cultureInfo );
            }

            throw new ArgumentException( "Type of parameter (" + parameters[ 0 ].GetType().Name + ") not supported for function 'getStringResource'." );
        }

        /// <summary>
        /// Treats the argument as UTC and adds the time zone's offset at that moment, so daylight
        /// saving changes are reflected. For example, 12:00 UTC with a +02:00 offset prints 14:00
        /// in the culture's general pattern. A non-DateTime argument makes the cast throw.
        /// </summary>
        private string getDateTime( TimeZoneInfo timeZoneInfo, CultureInfo cultureInfo, object[] parameters )
        {
            DateTime utcDateTime = (DateTime)parameters[ 0 ];
            DateTime localDateTime = utcDateTime.Add( timeZoneInfo.GetUtcOffset( utcDateTime ) );

            return localDateTime.ToString( cultureInfo );
        }

        /// <summary>
        /// Same conversion as getDateTime, formatted with the culture's short date pattern "d".
        /// </summary>
        private string getDate( TimeZoneInfo timeZoneInfo, CultureInfo cultureInfo, object[] parameters )
        {
            DateTime utcDateTime = (DateTime)parameters[ 0 ];
            DateTime localDateTime = utcDateTime.Add( timeZoneInfo.GetUtcOffset( utcDateTime ) );

            return localDateTime.ToString( "d", cultureInfo );
        }

        /// <summary>
        /// Same conversion as getDateTime, formatted with the culture's short time pattern "t".
        /// </summary>
        private string getTime( TimeZoneInfo timeZoneInfo, CultureInfo cultureInfo, object[] parameters )
        {
            DateTime utcDateTime = (DateTime)parameters[ 0 ];
            DateTime localDateTime = utcDateTime.Add( timeZoneInfo.GetUtcOffset( utcDateTime ) );

            return localDateTime.ToString( "t", cultureInfo );
        }

        /// <summary>
        /// Template helper that looks up an account by reference or id, optionally as of a UTC time
        /// passed as the second argument. It takes one or two arguments, not all of them null. It
        /// returns null for an account with neither Name nor WellKnownName, for one deleted before
        /// now, and when the lookup throws, in which case the error is logged with the arguments.
        /// </summary>
        private AccountData getAccount( object[] parameters )
        {
            AccountData account = null;
            bool hasAccount = false;

            if ( parameters == null )
                throw new ArgumentNullException( "parameters" );
            if ( parameters.Length < 1 || parameters.Length > 2 )
                throw new ArgumentException( "parameters" );

            if ( parameters.All( p => p == null ) )
                throw new ArgumentNullException( "parameters" );

            try
            {
                lock ( accountCacheAccess )
                {
                    // Without a second argument, the lookup is made as of DateTime.MaxValue.
                    DateTime dateTimeUtc = parameters.Length > 1 ? (DateTime)parameters[ 1 ] : DateTime.MaxValue;

                    // The checks run in order, and the hasAccount flag skips later ones, so the
                    // first matching form of the first argument wins.
                    if ( parameters[ 0 ] is AccountReferenceData )
                    {
                        account = accountCache.GetAccountByReference( dateTimeUtc, (AccountReferenceData)parameters[ 0 ] );
                        hasAccount = true;
                    }

                    if ( !hasAccount && parameters[ 0 ] is int )
                    {
                        account = accountCache.GetAccountById( dateTimeUtc, (int)parameters[ 0 ] );
                        hasAccount = true;
                    }

                    if ( !hasAccount && parameters[ 0 ] is long )
                    {
                        // Convert.ToInt32 throws OverflowException for a long outside the int
                        // range; that exception is caught below and yields null.
                        account = accountCache.GetAccountById( dateTimeUtc, Convert.ToInt32( (long)parameters[ 0 ] ) );
                        hasAccount = true;
                    }

                    // A JObject counts only if it converts to a reference with a non-empty Id;
                    // otherwise the dynamic check below gets a chance.
                    if ( !hasAccount && parameters[ 0 ] is Newtonsoft.Json.Linq.JObject )
                    {
                        AccountReferenceData accountReference = (AccountReferenceData)( (Newtonsoft.Json.Linq.JObject)parameters[ 0 ] ).ToObject( typeof( AccountReferenceData ) );
                        if ( accountReference != null && !string.IsNullOrEmpty( accountReference.Id ) )
                        {
                            account = accountCache.GetAccountByReference( dateTimeUtc, accountReference );
                            hasAccount = true;
                        }
                    }

                    // Fallback for any object with a string Id and an int Type, from which ClaimId
                    // is read as well. A runtime binding error from this member access is handled
                    // by the catch below, which logs it and returns null.
                    dynamic dynamicReference = parameters[ 0 ];
                    if ( !hasAccount && dynamicReference.Id?.GetType() == typeof( string ) && dynamicReference.Type?.GetType() == typeof( int ) )
                    {
                        account = accountCache.GetAccountByReference( dateTimeUtc,
                            new AccountReferenceData { Id = (string)dynamicReference.Id, Type = (int)dynamicReference.Type, ClaimId = (int)dynamicReference.ClaimId } );
                        hasAccount = true;
                    }
                }

                // Only a deletion time earlier than the current UTC time hides the account; a
                // later one still returns it.
                if ( hasAccount )
                    return ( account?.Name != null || account?.WellKnownName != null ) && !( account.WhenDeleted < currentTime.GetCurrentUtcTime() ) ? account : null;
            }
            catch ( Exception e )
            {
                LogError( string.Format( "Error while getting account ({0}): {1}", string.Join( ", ", parameters ), e ) );
                return null;
            }

            // Reached only when the first argument matched none of the forms and no exception
            // occurred.
            throw new ArgumentException( "Type of parameter (" + parameters[ 0 ].GetType().Name + ") not supported for function 'getAccount'." );
        }

        /// <summary>
        /// Template helper that produces a display name from an AccountData, as returned by
        /// getAccount, with an optional string fallback as second argument. It throws when there is
        /// neither an account nor a fallback. A WellKnownName is localized; otherwise the chain
        /// below is used.
        /// </summary>
        private string getAccountName( CultureInfo cultureInfo, object[] parameters )
        {
            string defaultName = null;
            if ( parameters.Length == 2 && parameters[ 1 ] is string )
                defaultName = (string)parameters[ 1 ];

            AccountData account = parameters[ 0 ] as AccountData;
            if ( account == null && defaultName == null )
                throw new ArgumentException( "account" );

            if ( account?.WellKnownName != null )
                return languageStrings.GetLanguageString( account.WellKnownName, cultureInfo );

            // Fallback order is Name, then the Id of the first mail, GUID, SID or name reference,
            // then any reference, then the default, and finally "<unknown>". For example, an
            // account without Name but with mail and SID references shows the mail Id.
            return ( account?.Name ) ?? ( ( account?.AccountReferences.FirstOrDefault( ar => ar.Type == AccountReferenceTypes.MailType ) )?.Id ) ??
                   ( ( account?.AccountReferences.FirstOrDefault( ar => ar.Type == AccountReferenceTypes.GuidType ) )?.Id ) ??
                   ( ( account?.AccountReferences.FirstOrDefault( ar => ar.Type == AccountReferenceTypes.SidType ) )?.Id ) ??
                   ( ( account?.AccountReferences.FirstOrDefault( ar => ar.Type == AccountReferenceTypes.NameType ) )?.Id ) ??
                   ( account?.AccountReferences.FirstOrDefault()?.Id ) ?? defaultName ?? "<unknown>";
        }

        /// <summary>
        /// Template helper that repeats the string argument the given number of times, so ("-", 3)
        /// gives "---" and zero gives an empty string. The builder is pre-sized to length times
        /// count.
        /// </summary>
        private string repeatString( object[] parameters )
        {
            string sourceString = (string)parameters[ 0 ];
            int replications = (int)parameters[ 1 ];

            StringBuilder stringBuilder = new StringBuilder( sourceString.Length * replications );
            for ( int i = 0; i < replications; i++ )
                stringBuilder.Append( sourceString );

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Template helper that moves each channel of a 0xRRGGBB color toward 255 by a percentage
        /// of its remaining distance, clamped to -100..100; negative values move away from 255 and
        /// stop at 0. For example, 0x336699 at 50 gives 51+102=153, 102+76=178 and 153+51=204, i.e.
        /// 0x99B2CC. Bits above the low 24 are dropped.
        /// </summary>
        private int brightenColor( object[] parameters )
        {
            int sourceColor = Convert.ToInt32( parameters[ 0 ] );
            int percentage = Math.Min( 100, Math.Max( -100, Convert.ToInt32( parameters[ 1 ] ) ) );

            int r = ( sourceColor & 0xFF0000 ) >> 16;
            int g = ( sourceColor & 0x00FF00 ) >> 8;
            int b = ( sourceColor & 0x0000FF );

            // Integer division truncates toward zero, so small distances may not change: 250 at
            // 10% adds 5*10/100=0 and stays 250.
            r = Math.Max( 0, Math.Min( 255, r + ( ( 255 - r ) * percentage / 100 ) ) );
            g = Math.Max( 0, Math.Min( 255, g + ( ( 255 - g ) * percentage / 100 ) ) );
            b = Math.Max( 0, Math.Min( 255, b + ( ( 255 - b ) * percentage / 100 ) ) );

            return ( r << 16 ) + ( g << 8 ) + b;
        }

        /// <summary>
        /// Concatenates variables from each configured file in order, then evaluates them in that
        /// order in one shared environment. An expression can therefore use variables defined
        /// before it but not after. A preset Value is kept and its expression skipped, and every
        /// variable is then published to the environment under its name.
        /// </summary>
        private ReportVariableData[] loadReportVariables( string configurationPath )
        {
            List<ReportVariableData> reportVariables = new List<ReportVariableData>();
            foreach ( string variablesFileName in reportConfiguration.GetValues<string>( configurationPath + ".variables", new string[ 0 ] ) )
                reportVariables.AddRange( objectSerializer.Deserialize<ReportVariableData[]>( fileSystem.ReadAllText( getAbsoluteFileName( variablesFileName ) ), true ) );

            // The environment is local to this call; only the evaluated values in the returned
            // array reach the generator.
            ExpressionEvaluationEnvironment expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment( ServiceManager );
            ExpressionCompiler expressionCompiler = new ExpressionCompiler();
            foreach ( ReportVariableData reportVariable in reportVariables )
            {
                if ( reportVariable.Value == null && !string.IsNullOrEmpty( reportVariable.Expression ) )
                    reportVariable.Value = expressionCompiler.CompileExpression( reportVariable.Expression ).EvaluateValue( expressionEvaluationEnvironment );

                expressionEvaluationEnvironment.SetVariableValue( new ExpressionVariableData( reportVariable.Name, reportVariable.Value ) );
            }

            return reportVariables.ToArray();
        }

        /// <summary>
        /// Collects function definitions from each configured ".functions" file in order. They are
        /// only deserialized here and passed to the generator unchanged; no setting gives an empty
        /// array.
        /// </summary>
        private ReportFunctionData[] loadReportFunctions( string configurationPath )
        {
            List<ReportFunctionData> reportFunctions = new List<ReportFunctionData>();
            foreach ( string variablesFileName in reportConfiguration.GetValues<string>( configurationPath + ".functions", new string[ 0 ] ) )
                reportFunctions.AddRange( objectSerializer.Deserialize<ReportFunctionData[]>( fileSystem.ReadAllText( getAbsoluteFileName( variablesFileName ) ), true ) );

            return reportFunctions.ToArray();
        }

        /// <summary>
        /// Empty constructor; setup happens in Initialize after services are injected.
        /// </summary>
        public ReportRendererService()
        {
        }
    }
}
