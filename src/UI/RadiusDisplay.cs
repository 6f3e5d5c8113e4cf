/*
 * Shows the Super Flat radius as a centred HUD message with at most one decimal under invariant
 * culture, so 3 shows as "3m", and logs the exact value.
 */
using System.Globalization;
using FenmeNia.TerrainAdjuster.Utilities;

namespace FenmeNia.TerrainAdjuster.UI;

internal static class RadiusDisplay
{
    internal static void Show(float radius)
    {
        // Returns silently when no HUD exists yet.
        if (!MessageHud.instance) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
            "Super Flat Radius: " + radius.ToString("0.#", CultureInfo.InvariantCulture) + "m", 0, null, false, true);
        Log.Debug("Super Flat radius=" + radius.ToString(CultureInfo.InvariantCulture));
    }
}
