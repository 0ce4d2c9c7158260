/*
 * Holds at most one accepted licence, in memory and on disk, and answers edition, product and
 * feature queries from it. check is the single gate: Load runs it on the stored file and
 * AddLicense on new content, and only accepted content reaches the license field. Validity dates
 * are checked again on every query against ICurrentTime, so a stored licence lapses without being
 * reloaded.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.licenses;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.licenses;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.localization;
using welvanix.core.framework.services.security.certificates;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace welvanix.core.framework.services.licenses
{
    /// <summary>
    /// Keeps the licence file in the machine data folder. A licence counts only when its signature
    /// verifies against the built-in licence certificate, its scopes match this machine and today lies
    /// within its validity; without one the product is unlicensed.
    /// </summary>
    public sealed class LicenseStorageService : Service, ILicenseStorage
    {
        [InjectedService(RunLevel.Load)] private IRpcFeatureRegistration rpcFeatureRegistration;
        [InjectedService(RunLevel.Load)] private IApplicationPath applicationPath;
        [InjectedService(RunLevel.Load)] private IFileSystem fileSystem;
        [InjectedService(RunLevel.Load)] private ICertificates certificates;
        [InjectedService(RunLevel.Load)] private ISystemFingerPrint systemFingerPrint;
        [InjectedService(RunLevel.Load)] private IEnvironment environment;
        [InjectedService(RunLevel.Load)] private ICurrentTime currentTime;
        [InjectedService(RunLevel.Load)] private IObjectSerializer objectSerializer;

        /// <summary>
        /// Set in Load; AddLicense writes here and overwrites any earlier licence file.
        /// </summary>
        private string licenseFileName;
        /// <summary>
        /// Null until a licence passes check. It is kept even after its dates lapse, so isValid
        /// decides, not null.
        /// </summary>
        private LicenseData license;

        public LanguageStringData AddLicense(string licenseFileContent)
        {
            // The content is checked before anything is written, so rejected content leaves both
            // the file and the current licence unchanged. A null result means success.
            var error = check(licenseFileContent, out var licenseData);
            if (error != null)
                return error;
            fileSystem.WriteAllText(licenseFileName, licenseFileContent);
            license = licenseData;
            return null;
        }

        /// <summary>
        /// A missing or expired licence reports LicenseProductEdition.None.
        /// </summary>
        public int GetProductEdition() => isValid() ? license.Info.ProductEdition : LicenseProductEdition.None;

        /// <summary>
        /// These three are not gated by isValid, so an expired licence still reports its info,
        /// items and dates; they return null only when no licence is held.
        /// </summary>
        public LicenseInfoData GetLicenseInfo() => license?.Info;

        public object GetLicenseConfiguration() => license?.Items;

        public LicenseValidityData GetLicenseValidity() => license?.Validity;

        public bool IsLicensed(string productId)
        {
            // The licence as a whole must be within its dates, and one item must match the product
            // id ignoring case, have started, and pass its own IsValid.
            return isValid() && (license.Items ?? new LicenseItemData[0]).Any(item =>
                string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                && item.ValidSince <= currentTime.GetCurrentUtcTime() && item.IsValid(currentTime));
        }

        public bool GetBoolValue(string valuePath, bool defaultValue) => getValue(valuePath, defaultValue);

        public string GetStringValue(string valuePath, string defaultValue) => getValue(valuePath, defaultValue);

        public int GetIntValue(string valuePath, int defaultValue) => getValue(valuePath, defaultValue);

        public long GetLongValue(string valuePath, long defaultValue) => getValue(valuePath, defaultValue);

        public double GetDoubleValue(string valuePath, double defaultValue) => getValue(valuePath, defaultValue);

        public DateTime GetDateTimeValue(string valuePath, DateTime defaultValue) => getValue(valuePath, defaultValue);

        protected override void Load()
        {
            base.Load();
            licenseFileName = Path.Combine(applicationPath.MachineDataRootPath, "license.json");
            rpcFeatureRegistration.RegisterRpcFeature(FrameworkServiceNames.LicenseStorageServiceName, () => this, true, true);
            if (fileSystem.FileExists(licenseFileName))
            {
                // On rejection check has set license to null, so the program runs unlicensed; only
                // a warning is logged and the file stays in place.
                var error = check(fileSystem.ReadAllText(licenseFileName), out license);
                if (error != null)
                    LogWarning("Stored license " + licenseFileName + " not accepted (" + error.Id + ")");
            }
        }

        private bool isValid()
        {
            var now = currentTime.GetCurrentUtcTime();
            // Both bounds are inclusive and compared in UTC, so a licence still counts at the
            // exact instant of ValidUntil.
            return license != null && license.Validity.ValidSince <= now && now <= license.Validity.ValidUntil;
        }

        /// <summary>
        /// The value is looked up by JSON path in the features of the valid licence items.
        /// </summary>
        private T getValue<T>(string valuePath, T defaultValue)
        {
            if (!isValid())
                return defaultValue;
            // Items are tried in order, and the first valid item whose features contain the path
            // wins. A path found only in invalid items gives the default.
            foreach (var item in license.Items ?? new LicenseItemData[0])
            {
                // Features are turned into a JSON tree on each call and searched by JSON path;
                // ToObject then converts the found token to T.
                var token = item.Features != null && item.IsValid(currentTime) ? JToken.FromObject(item.Features).SelectToken(valuePath) : null;
                if (token != null)
                    return token.ToObject<T>();
            }
            return defaultValue;
        }

        private LanguageStringData check(string licenseFileContent, out LicenseData licenseData)
        {
            licenseData = null;
            try
            {
                // The signature is checked on the raw content first, so unsigned content is never
                // parsed into licence data.
                if (!certificates.VerifySignedDocumentContent(licenseFileContent, CertificatesService.BuiltinLicensePublicCertificateId))
                    return CoreLanguageStringResourceService.CoreLicenseNotValid.ToLanguageString();
                var data = objectSerializer.Deserialize<LicenseData>(licenseFileContent.ToJsonString(), false);
                if (data?.Info == null || data.Validity == null)
                    return CoreLanguageStringResourceService.CoreLicenseNotValid.ToLanguageString();
                // Every scope must match this machine. A licence without scopes matches anywhere,
                // and an unknown scope name fails the whole licence.
                if (!(data.Scopes ?? new LicenseScopeData[0]).All(matchesScope))
                    return CoreLanguageStringResourceService.CoreLicenseScopeMismatch.ToLanguageString();
                licenseData = data;
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from verification or parsing becomes an adding-failed message
                // carrying its text instead of escaping.
                return CoreLanguageStringResourceService.CoreLicenseAddingFailed.ToLanguageString(ex.Message);
            }
        }

        private bool matchesScope(LicenseScopeData scope)
        {
            // A null scope value stays null and so fails the name comparisons.
            var value = scope.Value?.ToString();
            switch (scope.Name)
            {
                case LicenseScopeNames.HostName:
                    return string.Equals(value, environment.HostName, StringComparison.OrdinalIgnoreCase);
                case LicenseScopeNames.SystemFingerPrint:
                    return systemFingerPrint.VerifySystemFingerPrint(value);
                case LicenseScopeNames.ActiveDirectoryDomain:
                    return string.Equals(value, environment.UserDomainName, StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }
    }
}
