/*
 * Defines the icon a marker shows and the state it is in.
 */
using UnityEngine;

namespace ScoutsMap;

/// <summary>
/// Values count from zero in listed order; reordering shifts every later value.
/// </summary>
internal enum MarkerIcon
{
    Treasure,
    Hermit,
    Reward,
    Road,
    City,
    Water,
    Shop,
    Quest,
    Spell,
    Capture,
    Relic,
    Item,
    Recruit,
    Hero,
    Pirate,
    Wonder,
    Witch,
    Hospital,
    Trade,
    Apple,
    Rare,
    Cage,
    Salvage,
    Provoke,
    Restore,
    TradingPost,
    Site
}

/// <summary>
/// Hidden is the zero value, so an unset MarkerState defaults to Hidden.
/// </summary>
internal enum MarkerState
{
    Hidden,
    Available,
    Setup,
    DayOne,
    Night,
    Glory,
    Level,
    Stars,
    Cost,
    Restricted,
}
