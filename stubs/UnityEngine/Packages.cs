/*
 * Stand-in for the engine packages the plug-in reads (UnityEngine.InputSystem,
 * UnityEngine.Localization, UnityEngine.Tilemaps): actions the host holds, a mouse that reads
 * the engine's mouse position, localized strings that format the text they hold, and a tilemap
 * of one-unit cells.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class InputDevice { }

    public sealed class Mouse : InputDevice
    {
        public Vector2Control position { get; } = new();
    }

    public sealed class Vector2Control
    {
        public Vector2 ReadValue() => Input.mousePosition;
    }

    public sealed class InputControl
    {
        public InputControl(InputDevice device) { this.device = device; }
        public InputDevice device { get; }
    }

    /// <summary>
    /// Named "Map/Action", held while the host says so.
    /// </summary>
    public sealed class InputAction
    {
        public InputAction(string name) { this.name = name; }
        public string name { get; }
        public bool held { get; set; }
        public bool IsPressed() => held;

        public struct CallbackContext
        {
            public CallbackContext(bool performed, InputControl control)
            {
                this.performed = performed;
                this.control = control;
            }
            public bool performed { get; }
            public InputControl control { get; }
        }
    }

    public sealed class InputActionAsset : Object
    {
        private readonly List<InputAction> actions;
        public InputActionAsset(params InputAction[] actions) { this.actions = actions.ToList(); }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actions.FirstOrDefault(action => action.name == actionNameOrId) ??
            (throwIfNotFound ? throw new System.ArgumentException(actionNameOrId) : null);
    }

    public sealed class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}

namespace UnityEngine.Localization
{
    /// <summary>
    /// Holds its table entry's text; an unset string is empty.
    /// </summary>
    public class LocalizedString
    {
        private readonly string entry;
        public LocalizedString(string entry) { this.entry = entry; }
        public bool IsEmpty => string.IsNullOrEmpty(entry);
        public string GetLocalizedString(params object[] arguments) =>
            arguments.Length == 0 ? entry : string.Format(entry, arguments);
    }
}

namespace UnityEngine.Tilemaps
{
    public class TileBase : Object { }

    public sealed class Tilemap : Component
    {
        private readonly Dictionary<Vector3Int, TileBase> tiles = new();
        public void SetTile(Vector3Int position, TileBase tile) => tiles[position] = tile;
        public bool HasTile(Vector3Int position) => tiles.ContainsKey(position);
        public Vector3Int WorldToCell(Vector3 world)
        {
            Vector3 local = world - transform.position;
            return new Vector3Int(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y), Mathf.FloorToInt(local.z));
        }
    }
}
