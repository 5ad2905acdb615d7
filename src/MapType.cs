namespace ScoutsMap {
    /// <summary>
    /// Values count from zero in listed order; reordering shifts every later value.
    /// </summary>
    enum MarkerIcon {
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
        Site,
    }
    /// <summary>
    /// Hidden is first, so a default MarkerState is Hidden.
    /// </summary>
    enum MarkerState {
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
}
