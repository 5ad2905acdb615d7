/*
 * Finds the sprite renderers of question and exclamation indicators on map sites and in the scene,
 * turns their world bounds into screen rectangles once per frame, and reports whether a screen
 * point falls inside any of them. TrackSite and TrackOtherSceneIndicators fill the renderer set.
 * Project rebuilds the rectangle list from the renderers that are currently visible. Contains
 * calls Project itself when the cached frame number is stale. Clear drops all tracked state and
 * forces the next Contains to project again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using UnityEngine;

namespace ScoutsMap
{
    internal sealed class NativeIndicators
    {
        /// <summary>
        /// Holds indicator roots already walked, so Track gathers each hierarchy's renderers only
        /// once.
        /// </summary>
        private readonly HashSet<GameObject> objects = new HashSet<GameObject>();
        private readonly HashSet<SpriteRenderer> sprites = new HashSet<SpriteRenderer>();
        private readonly List<MarkerBounds> bounds = new List<MarkerBounds>();
        /// <summary>
        /// Scratch list reused by Track to avoid allocating on every call; it is emptied after each
        /// use.
        /// </summary>
        private readonly List<SpriteRenderer> children = new List<SpriteRenderer>();
        /// <summary>
        /// Time.frameCount of the last Project call; -1 never equals a frame count, so it marks the
        /// rectangles as stale.
        /// </summary>
        private int projectedFrame = -1;
        /// <summary>
        /// Field accessors that read each site's indicator field by name and return its value for a
        /// given instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildingBoard, GameObject> BoardAlert = AccessTools.FieldRefAccess<BuildingBoard, GameObject>("exclamationMark");
        private static readonly AccessTools.FieldRef<UnitQuest, GameObject> UnitQuestion = AccessTools.FieldRefAccess<UnitQuest, GameObject>("questionMark");
        private static readonly AccessTools.FieldRef<UnitQuest, GameObject> UnitAlert = AccessTools.FieldRefAccess<UnitQuest, GameObject>("exclamationMark");
        private static readonly AccessTools.FieldRef<BuildingWorldPirates, GameObject> PirateQuestion = AccessTools.FieldRefAccess<BuildingWorldPirates, GameObject>("questionMark");
        private static readonly AccessTools.FieldRef<BuildingWorldPirates, GameObject> PirateAlert = AccessTools.FieldRefAccess<BuildingWorldPirates, GameObject>("exclamationMark");
        private static readonly AccessTools.FieldRef<BuildingWorldWonder, GameObject> WonderQuestion = AccessTools.FieldRefAccess<BuildingWorldWonder, GameObject>("question");
        private static readonly AccessTools.FieldRef<BuildingWorldTrapper, GameObject> TrapperAlert = AccessTools.FieldRefAccess<BuildingWorldTrapper, GameObject>("exclamationMark");
        private static readonly AccessTools.FieldRef<BuildingTavern, GameObject> TavernAlert = AccessTools.FieldRefAccess<BuildingTavern, GameObject>("exclamationMark");
        /// <summary>
        /// This field holds a renderer rather than an object, so it goes straight into sprites
        /// instead of through Track.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildingOutpostTimer, SpriteRenderer> OutpostNotice = AccessTools.FieldRefAccess<BuildingOutpostTimer, SpriteRenderer>("daysUntilWork");

        internal IReadOnlyList<MarkerBounds> ScreenBounds => bounds;
        internal void Clear() { objects.Clear(); sprites.Clear(); bounds.Clear(); projectedFrame = -1; }

        internal void TrackSite(ClickableSprite site)
        {
            // A site matching none of these types adds nothing.
            switch (site)
            {
                case BuildingQuest quest:
                    // Find yields null when no child has that name, and Track ignores null.
                    Track(quest.transform.Find("QuestionMark")?.gameObject);
                    Track(quest.transform.Find("Exclamation")?.gameObject);
                    return;
                case BuildingBoard board:
                    Track(BoardAlert(board));
                    return;
                case UnitQuest unit:
                    Track(UnitQuestion(unit));
                    Track(UnitAlert(unit));
                    return;
                case BuildingWorldPirates pirates:
                    Track(PirateQuestion(pirates));
                    Track(PirateAlert(pirates));
                    return;
                case BuildingWorldWonder wonder:
                    Track(WonderQuestion(wonder));
                    return;
                case BuildingWorldTrapper trapper:
                    Track(TrapperAlert(trapper));
                    return;
                case UnlockKingdomHero hero:
                    Track(hero.transform.Find("Exclamation")?.gameObject);
                    return;
            }
        }

        internal void TrackOtherSceneIndicators()
        {
            // Inactive objects are included, so indicators hidden now are still tracked and
            // filtered later in Project. Names must match one of the four exactly, ignoring case.
            foreach (SpriteRenderer item in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>(true))
            {
                string name = item.gameObject.name;
                if (string.Equals(name, "QuestionMark", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Question", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Exclamation", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "ExclamationMark", StringComparison.OrdinalIgnoreCase))
                    sprites.Add(item);
            }
            foreach (BuildingTavern tavern in UnityEngine.Object.FindObjectsOfType<BuildingTavern>(true))
                Track(TavernAlert(tavern));
            foreach (BuildingOutpostTimer outpost in UnityEngine.Object.FindObjectsOfType<BuildingOutpostTimer>(true))
            {
                SpriteRenderer notice = OutpostNotice(outpost);
                // Adding renderers here leaves projectedFrame unchanged, so a Contains later in
                // the same frame can reuse rectangles that lack them.
                if (notice != null) sprites.Add(notice);
            }
        }

        private void Track(GameObject indicator)
        {
            // A repeated indicator makes Add return false and stops here.
            if (indicator == null || !objects.Add(indicator)) return;
            // Resetting the frame forces reprojection on the next Contains; inactive children are
            // collected too.
            projectedFrame = -1; indicator.GetComponentsInChildren(true, children);
            foreach (SpriteRenderer child in children) sprites.Add(child); children.Clear();
        }

        internal void Project(Camera camera)
        {
            // The frame is recorded before the camera check, so a null camera leaves the list
            // empty for the rest of this frame.
            projectedFrame = Time.frameCount; bounds.Clear(); if (camera == null) return;
            Rect viewport = camera.pixelRect;
            foreach (SpriteRenderer sprite in sprites)
            {
                // Skips renderers that would not be drawn: destroyed, disabled, spriteless,
                // inactive, fully transparent, or on a layer the camera does not render.
                if (sprite == null || !sprite.enabled || sprite.forceRenderingOff || sprite.sprite == null ||
                    !sprite.gameObject.activeInHierarchy || sprite.color.a <= 0f ||
                    (camera.cullingMask & (1 << sprite.gameObject.layer)) == 0) continue;
                Bounds worldBounds = sprite.bounds; Vector3 center = camera.WorldToScreenPoint(worldBounds.center);
                // A non-positive depth means the centre lies behind the camera, where the
                // projection is not meaningful.
                if (center.z <= 0f) continue;
                Vector3 min = worldBounds.min, max = worldBounds.max;
                float xMin = center.x, xMax = center.x, yMin = center.y, yMax = center.y;
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, so i = 0 to 7 visits all
                // eight box corners; for example, i = 5 (binary 101) gives (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = camera.WorldToScreenPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                    xMin = Mathf.Min(xMin, point.x); xMax = Mathf.Max(xMax, point.x); yMin = Mathf.Min(yMin, point.y); yMax = Mathf.Max(yMax, point.y);
                }
                // Keeps only rectangles with positive width and height that overlap the camera's
                // pixel rectangle.
                if (xMax > xMin && yMax > yMin && xMax > viewport.xMin && xMin < viewport.xMax && yMax > viewport.yMin && yMin < viewport.yMax)
                    bounds.Add(new MarkerBounds(xMin, yMin, xMax, yMax));
            }
        }

        internal bool Contains(Camera camera, Vector2 screen)
        {
            // Projects lazily, at most once per frame unless Track resets the frame first.
            if (projectedFrame != Time.frameCount) Project(camera);
            MarkerPoint point = new MarkerPoint(screen.x, screen.y);
            // Returns true at the first rectangle containing the point; an empty list gives false.
            foreach (MarkerBounds hit in bounds) if (hit.Contains(point)) return true;
            return false;
        }
    }
}
