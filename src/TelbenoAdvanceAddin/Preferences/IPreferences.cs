/*
 * Declares an empty preferences interface and the places a preferences dialog is opened from.
 */
namespace Telbeno.Lmo.Preferences
{
    public interface IPreferences
    {
    }

    public enum PreferenceCallerType { SuggestionPanel, SuggestionDialog }
}
