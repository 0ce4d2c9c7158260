using System.Text;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    /// <summary>
    /// Provides an background color delegate.
    /// </summary>
    /// <param name="result">Result.</param>
    /// <param name="resultStartPosition">Result start position.</param>
    /// <param name="backgroundColor">Background color value.</param>
    /// <param name="scope">Scope.</param>
    internal delegate void SetBackgroundColor(StringBuilder result, int resultStartPosition, int backgroundColor, BackgroundScope scope);
}
