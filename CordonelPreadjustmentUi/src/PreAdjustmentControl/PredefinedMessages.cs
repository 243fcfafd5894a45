/*
 * Returns the step status texts: German when the culture name is exactly de-DE, and English for
 * any other culture, including null. Each public method passes its German and English pair through
 * one chooser.
 */
using System.Globalization;

namespace PreAdjustmentControl
{
    /// <summary>
    /// Status texts of the steps: German for de-DE, English otherwise.
    /// </summary>
    public static class PredefinedMessages
    {
        private static string Text(CultureInfo culture, string german, string english)
        {
            // The name must match exactly, so de-AT or the neutral de culture get English.
            return culture != null && culture.Name == "de-DE" ? german : english;
        }

        public static string WaitUntilRegisterReadFinished(CultureInfo culture) =>
            Text(culture, "Register werden gelesen, bitte warten...", "Reading registers, please wait...");

        public static string WaitUntilRegisterWriteFinished(CultureInfo culture) =>
            Text(culture, "Register werden geschrieben, bitte warten...", "Writing registers, please wait...");

        public static string WaitUntilPercentageSweepFinished(CultureInfo culture) =>
            Text(culture, "Amplitudentest läuft:", "Amplitude sweep running:");

        public static string WaitUntilTemperatureAcquisitionFinished(CultureInfo culture) =>
            Text(culture, "Temperaturen werden erfasst, bitte warten...", "Acquiring temperatures, please wait...");

        public static string ZeroflowOffsetWaitForSettling(CultureInfo culture) =>
            Text(culture, "Wasser beruhigt sich, verbleibende Sekunden: ", "Water settling, seconds left: ");

        public static string ZeroflowOffsetAqqFinished(CultureInfo culture) =>
            Text(culture, "Nullpunktdaten werden erfasst:", "Acquiring zero-flow data:");

        public static string CompletionFailed(CultureInfo culture) =>
            Text(culture, "Abschluss fehlgeschlagen", "Completion failed");

        /// <summary>
        /// The seconds go into both texts; for example, 5 gives "Please wait 5 s..." in English.
        /// </summary>
        public static string WaitSeconds(int seconds, CultureInfo culture) =>
            Text(culture, $"Bitte {seconds} s warten...", $"Please wait {seconds} s...");
    }
}
