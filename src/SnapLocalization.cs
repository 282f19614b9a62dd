using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ChestSnapping
{
    /// <summary>
    /// Adds the English text for every snap point's translation key, so the "$" object names
    /// of the snap points read as words.
    /// </summary>
    internal static class SnapLocalization
    {
        internal static void Register()
        {
            var translations = new Dictionary<string, string>();
            foreach (SnapDef def in SnapLayout.Points)
            {
                // Keys carry no "$". The "$" on the object name is what marks the name for lookup.
                translations[def.TokenKey] = def.EnglishName;
            }

            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // Only English text is registered.
            string lang = "English";
            loc.AddTranslation(ref lang, translations);
        }
    }
}
