/*
 * Stand-in for the companion calendar plug-in that the plug-in looks for: loaded under its GUID,
 * with its day badge type, a UI element, in the same assembly.
 */
using BepInEx;
using UnityEngine;

namespace VisitorCalendar
{
    [BepInPlugin("sfk.visitorcalendar", "Visitor Calendar", "1.0.0")]
    public sealed class CalendarPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// The calendar's shortcut badge on the game's UI.
    /// </summary>
    public sealed class DayBadge : MonoBehaviour
    {
    }
}
