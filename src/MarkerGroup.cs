/*
 * Lists the groups that map markers are sorted into, numbered from zero in declared order.
 */
namespace ScoutsMap;

internal enum MarkerGroup
{
    Expansions,
    Shops,
    Trades,
    OpenQuests,
    QuestTurnIns,
    Restoration,
    Services,
    Treasure,
    Encounters,
    Monsters,
    Recruiting,
    Magic,
    Rewards,
    RareFinds,
    UnitCages,
}
