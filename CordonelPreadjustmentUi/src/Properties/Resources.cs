/*
 * Gives the program's PNG images, read from resources embedded in the assembly under the namespace
 * prefix followed by the property name.
 */
using System.Drawing;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties
{
    /// <summary>
    /// The program's images, embedded beside this file (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        private static Bitmap Load(string name)
        {
            // Every property read opens the stream again and builds a new Bitmap; for example,
            // Logo reads "Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties.Logo.png".
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties." + name + ".png"))
            {
                return new Bitmap(stream);
            }
        }

        internal static Bitmap NormalImage => Load(nameof(NormalImage));

        internal static Bitmap thermometer => Load(nameof(thermometer));

        internal static Bitmap Logo => Load(nameof(Logo));
    }
}
