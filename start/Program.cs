/*
 * The start example: loads the plug-in into the stand-in game and prints what a player sees.
 * The first argument is the config folder (a temporary folder otherwise).
 */
using System;
using System.IO;
using System.Linq;
using ScoutsMap;
using ScoutsMap.Start;
using UnityEngine;

string folder = args.Length > 0 ? args[0] : StandInGame.DefaultConfigFolder;
string config = Path.Combine(folder, "calsatro.scoutsmap.cfg");
if (!File.Exists(config))
{
    // The player's one edit: edge arrows only while the Details action is held.
    Directory.CreateDirectory(folder);
    File.WriteAllText(config, "[MarkerDisplay]\nEdgeArrows = While Details Held\n");
}
var game = new StandInGame(folder);
Console.WriteLine($"Config file: {config}");
game.Frames(2);
void PrintBadges(string title)
{
    Console.WriteLine(title);
    foreach (MarkerBadge badge in game.Badges.Where(badge => badge.isActiveAndEnabled))
        Console.WriteLine($"  {badge.Target.Kind,-12} {badge.State,-10} at {StandInGame.ScreenOf(badge)} " +
            $"{(badge.IsEdge ? "edge arrow" : "badge")}, arrow turned {badge.transform.Find("Bearing").localRotation.zAngle:0}°");
}
PrintBadges("Badges:");

Vector2 quest = StandInGame.ScreenOf(game.BadgeOf(game.Quest));
game.PointAt(quest);
Console.WriteLine($"Tooltip over the quest: {game.TooltipText?.Replace("\n", " / ")}");
Console.WriteLine($"The game gets a click on the quest's badge: {game.GameGetsClick(quest)}");
Console.WriteLine($"The game gets a click beside it: {game.GameGetsClick(quest + new Vector2(0f, -120f))}");
game.Click(StandInGame.ScreenOf(game.BadgeOf(game.Shop)));
Console.WriteLine($"Clicked the market's badge: the camera went to {game.Camera.transform.position}");
game.Frames(20);

game.Details.held = true;
game.Frames();
PrintBadges("Badges while Details is held:");
game.Details.held = false;
game.Frames();

Console.WriteLine($"The chest's own marker image is shown: {game.NativeMarkerImage.enabled}");
UnityEngine.Object.Destroy(game.Plugin.gameObject);
Console.WriteLine($"Unloaded: the chest's own marker image is shown: {game.NativeMarkerImage.enabled}");
