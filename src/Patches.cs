using HarmonyLib;

namespace OdinsEye;

// While the menu is open, report a text input as visible, so the game's own key
// bindings stay off while typing in the menu's fields.
[HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
internal static class TextInputVisiblePatch
{
    private static void Postfix(ref bool __result)
    {
        // This only ever forces true. With the menu closed, the game's own value stands.
        if (Menu.IsOpen) __result = true;
    }
}

// The game's inventory window does not open while the menu is up.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class InventoryShowPatch
{
    /// <summary>
    /// A Harmony prefix returning false skips the original Show.
    /// </summary>
    private static bool Prefix() => !Menu.IsOpen;
}

// While the menu is open, the mouse wheel does not reach the game, so it does not
// zoom the camera.
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class HoldZoomPatch
{
    private static void Postfix(ref float __result)
    {
        // Only while open. Otherwise the game's value is kept.
        if (Menu.IsOpen) __result = 0f;
    }
}
