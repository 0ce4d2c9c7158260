using welvanix.core.framework.data.localization;
using System.Collections.Generic;

namespace welvanix.suite.core.data
{
    /// <summary>
    /// This class defines the POCO type used to identify the result of a tool configuration parameter validation.
    /// </summary>
    [welvanix.core.framework.attributes.PocoClass]
    public sealed class ToolConfigurationParameterValidationResultData
    {
        /// <summary>
        /// Gets or sets the parameter id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the input value.
        /// </summary>
        public object InputValue { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the preview value is set.
        /// This flag must be set when the <see cref="PreviewValue" /> is provided,
        /// because null preview values are considered valid.
        /// </summary>
        public bool HasPreviewValue { get; set; }

        /// <summary>
        /// Gets or sets the preview value for the UI.
        /// This value can be non-null when 
        /// HasPreviewValue == true and
        /// HasError == true.
        /// </summary>
        public object PreviewValue { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the <see cref="ErrorMessage" /> is set.
        /// This flag must be set when the <see cref="ErrorMessage" /> is provided.
        /// because it may contain more than the text message.
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// This must be set when the flag <see cref="HasError" /> is true.
        /// </summary>
        public LanguageStringData ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the error messages for each parameter value index.
        /// </summary>
        public Dictionary<int, LanguageStringData> ErrorMessages { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the <see cref="WarningMessage" /> is set.
        /// This flag must be set when the <see cref="WarningMessage" /> is provided,
        /// because it may contain more than the text message.
        /// </summary>
        public bool HasWarning { get; set; }

        /// <summary>
        /// Gets or sets the warning message.
        /// This must be set when the flag <see cref="HasWarning" /> is true.
        /// </summary>
        public LanguageStringData WarningMessage { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the <see cref="InfoMessage" /> is set.
        /// This flag must be set when the <see cref="InfoMessage" /> is provided,
        /// because it may contain more than the text message.
        /// </summary>
        public bool HasInfo { get; set; }

        /// <summary>
        /// Gets or sets the information error message.
        /// This must be set when the flag <see cref="HasInfo" /> is true.
        /// </summary>
        public LanguageStringData InfoMessage { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolConfigurationParameterValidationResultData" /> class.
        /// </summary>
        /// <param name="id">The parameter id.</param>
        /// <param name="inputValue">The input value.</param>
        /// <param name="errorMessage">The error message or null if there is no error.</param>
        public ToolConfigurationParameterValidationResultData(string id, object inputValue, LanguageStringData errorMessage)
            : this(id, inputValue,
                   false, null,
                   errorMessage != null, errorMessage,
                   false, null,
                   false, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolConfigurationParameterValidationResultData" /> class.
        /// </summary>
        /// <param name="id">The parameter id.</param>
        /// <param name="inputValue">The input value.</param>
        /// <param name="hasError">Indicates whether the <paramref name="errorMessage" /> is set.</param>
        /// <param name="errorMessage">The error message or null if <paramref name="hasError" /> is false.</param>
        public ToolConfigurationParameterValidationResultData(string id, object inputValue,
                                                              bool hasError, LanguageStringData errorMessage)
            : this(id, inputValue,
                   false, null,
                   hasError, errorMessage,
                   false, null,
                   false, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolConfigurationParameterValidationResultData" /> class.
        /// </summary>
        /// <param name="id">The parameter id.</param>
        /// <param name="inputValue">The input value.</param>
        /// <param name="hasPreviewValue">Indicates whether the <paramref name="previewValue" /> is set.</param>
        /// <param name="previewValue">The preview value for the UI or null if <paramref name="hasPreviewValue" /> or it should be ignored.</param>
        /// <param name="errorMessage">The error message or null if there is no error.</param>
        public ToolConfigurationParameterValidationResultData(string id, object inputValue,
                                                              bool hasPreviewValue, object previewValue,
                                                              LanguageStringData errorMessage)
            : this(id, inputValue,
                   hasPreviewValue, previewValue,
                   errorMessage != null, errorMessage,
                   false, null,
                   false, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolConfigurationParameterValidationResultData" /> class.
        /// </summary>
        /// <param name="id">The parameter id.</param>
        /// <param name="inputValue">The input value.</param>
        /// <param name="hasPreviewValue">Indicates whether the <paramref name="previewValue" /> is set.</param>
        /// <param name="previewValue">The preview value for the UI or null if <paramref name="hasPreviewValue" /> or it should be ignored.</param>
        /// <param name="hasError">Indicates whether the <paramref name="errorMessage" /> is set.</param>
        /// <param name="errorMessage">The error message or null if <paramref name="hasError" /> is false.</param>
        public ToolConfigurationParameterValidationResultData(string id, object inputValue,
                                                              bool hasPreviewValue, object previewValue,
                                                              bool hasError, LanguageStringData errorMessage)
            : this(id, inputValue,
                   hasPreviewValue, previewValue,
                   hasError, errorMessage,
                   false, null,
                   false, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolConfigurationParameterValidationResultData" /> class.
        /// </summary>
        /// <param name="id">The parameter id.</param>
        /// <param name="inputValue">The input value.</param>
        /// <param name="hasPreviewValue">Indicates whether the <paramref name="previewValue" /> is set.</param>
        /// <param name="previewValue">The preview value for the UI or null if <paramref name="hasPreviewValue" /> or it should be ignored.</param>
        /// <param name="hasError">Indicates whether the <paramref name="errorMessage" /> is set.</param>
        /// <param name="errorMessage">The error message or null if <paramref name="hasError" /> is false.</param>
        /// <param name="hasWarning">Indicates whether the <paramref name="warningMessage" /> is set.</param>
        /// <param name="warningMessage">The warning message or null if <paramref name="hasWarning" /> is false.</param>
        /// <param name="hasInfo">Indicates whether the <paramref name="infoMessage" /> is set.</param>
        /// <param name="infoMessage">The information message or null if <paramref name="hasInfo" /> is false.</param>
        public ToolConfigurationParameterValidationResultData(string id, object inputValue,
                                                              bool hasPreviewValue = false, object previewValue = null,
                                                              bool hasError = false, LanguageStringData errorMessage = null,
                                                              bool hasWarning = false, LanguageStringData warningMessage = null,
                                                              bool hasInfo = false, LanguageStringData infoMessage = null)
        {
            // Id and InputValue are stored as given, with no null check; a null id or input value
            // is accepted. The other overloads all chain here, so any rule added below applies to
            // every way of building the result.
            this.Id = id;
            this.InputValue = inputValue;
            // The flag must be assigned before the value, because the next line reads the property
            // and not the parameter. Moving the value assignment above it would test the default
            // false and always drop the preview.
            this.HasPreviewValue = hasPreviewValue;
            // The preview is stored only when HasPreviewValue is true; otherwise it is forced to
            // null even if a value was passed. A null preview with the flag set is kept as a real
            // preview, so readers must check the flag, not the value. For example,
            // (hasPreviewValue: false, previewValue: 5) stores null, and (true, null) stores a
            // null preview that counts as set.
            this.PreviewValue = this.HasPreviewValue ? previewValue : null;
            // ErrorMessages, the per-index messages, is not set by any constructor and stays null
            // until a caller assigns it, even when HasError is true.
            this.HasError = hasError;
            // A message passed with hasError false is discarded, so the pair can never end up as
            // "no error, but a message". The reverse is allowed: hasError true with a null message
            // leaves HasError true and ErrorMessage null. The overloads taking only errorMessage
            // derive the flag as errorMessage != null, so they avoid this case.
            this.ErrorMessage = this.HasError ? errorMessage : null;
            this.HasWarning = hasWarning;
            // Like the error pair, the warning is kept only when its flag is set. Only this full
            // constructor can set a warning; every shorter overload passes false and null, so
            // HasWarning is false for them.
            this.WarningMessage = this.HasWarning ? warningMessage : null;
            this.HasInfo = hasInfo;
            // The info message follows the same rule and is likewise only reachable through this
            // constructor. The flag is assigned before the value for the same reason as above.
            this.InfoMessage = this.HasInfo ? infoMessage : null;
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="ToolConfigurationParameterValidationResultData" /> class from being created.
        /// </summary>
        private ToolConfigurationParameterValidationResultData()
        {
        }

    }

}
