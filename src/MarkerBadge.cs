/*
 * A clickable map marker made of Unity UI images. Create builds a plate image and adds child
 * images for the state rim, the hover edge, the symbol, the bearing arrow and a padlock. The
 * object starts inactive until the first Show call. Show sets position, scale and bearing on each
 * call, and swaps colours and sprites only when the state or star choice changes. Pointer handlers
 * track the hover and press flags, which RefreshOutline turns into the highlight edge. They pass
 * hover and clicks to the owning Plugin, and the raycast filter rules out hits during gamepad use
 * or over areas the owner reserves.
 */
using SuperFantasyKingdom;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ScoutsMap;

internal sealed class MarkerBadge : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, ICanvasRaycastFilter
{
	/// <summary>
	/// Tints for non-available markers. Image colour multiplies the sprite, so the white rim sprite
	/// shows these exactly.
	/// </summary>
	private static readonly Color32 DisabledRim = new(106, 117, 135, 255);
	private static readonly Color32 DisabledPlate = new(105, 119, 144, 255);
	private static readonly Color32 DisabledSymbol = new(190, 201, 213, 255);
	private Image plate, rim, interactionEdge, symbol;
	private MarkerArt art;
	private Sprite entitySprite;
	private Color32 accent;
	/// <summary>
	/// starIcon remembers the last useStarIcon value, so Show can detect a change.
	/// </summary>
	private bool hasHover, pressed, starIcon;
	private Image arrow;
	private Image padlock;
	private Plugin owner;
	internal RectTransform Rect { get; private set; }
	internal MarkerTarget Target { get; private set; }
	internal MarkerState State { get; private set; }
	internal bool IsEdge { get; private set; }

	internal static MarkerBadge Create(Plugin owner, Transform parent, MarkerTarget target, MarkerArt art)
	{
		// Kept inactive while built; Show activates it.
		var go = new GameObject("Scout’s Map " + target.Kind, typeof(RectTransform), typeof(Image));
		go.SetActive(false);
		var plate = go.GetComponent<Image>();
		var frame = art.Frame(target.Icon);
		plate.sprite = frame.Plate;
		go.transform.SetParent(parent, false);
		var badge = go.AddComponent<MarkerBadge>();
		badge.plate = plate;
		badge.Rect = plate.rectTransform;
		badge.Rect.sizeDelta = Vector2.one * MarkerLayout.BadgeSize;
		badge.rim = Child(plate.transform, "State outline", frame.Rim, MarkerLayout.BadgeSize);
		badge.interactionEdge = Child(plate.transform, "Interaction edge", frame.Edge, MarkerLayout.BadgeSize);
		// Hidden until RefreshOutline sees a hover or press on an available marker.
		badge.interactionEdge.enabled = false;
		badge.entitySprite = target.EntitySprite;
		// An entity sprite supplied by the target takes precedence over the drawn icon.
		badge.symbol = Child(plate.transform, "Encounter", badge.entitySprite ?? art.Symbol(target.Icon, true), 19f);
		badge.accent = frame.Accent;
		badge.arrow = Child(plate.transform, "Bearing", art.Arrow, 8f);
		badge.padlock = Child(plate.transform, "Unavailable", art.Lock, 9f);
		// Moves the padlock to the lower-right corner of the plate.
		badge.padlock.rectTransform.anchoredPosition = new Vector2(9f, -9f);
		badge.Target = target; badge.art = art; badge.owner = owner;
		return badge;
	}

	private static Image Child(Transform parent, string name, Sprite sprite, float size)
	{
		var image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
		image.transform.SetParent(parent, false);
		image.rectTransform.sizeDelta = Vector2.one * size;
		image.sprite = sprite;
		image.preserveAspect = true;
		// Only the plate receives raycasts, so its rect alone defines where the badge can be
		// hovered or clicked.
		image.raycastTarget = false;
		return image;
	}

	internal void Show(MarkerState state, Vector2 position, Vector2 bearing, bool useStarIcon, bool isEdge, float sizeMultiplier)
	{
		IsEdge = isEdge;
		// Colours and sprites change only when the state or the star choice changes. Position,
		// bearing and size update on every call.
		if(State != state || starIcon != useStarIcon)
		{
			State = state;
			starIcon = useStarIcon;
			var available = state == MarkerState.Available;
			// Clearing the press stops a marker that just became unavailable from keeping the
			// press highlight.
			if(!available) pressed = false;
			plate.color = available ? Color.white : DisabledPlate;
			symbol.color = available ? Color.white : DisabledSymbol;
			// Uses the game's star resource icon, which is null if that resource data has no
			// entry.
			symbol.sprite = useStarIcon ? RaceManager.Instance.GetResourceData(ResourceType.star)?.icon
				: entitySprite != null ? entitySprite : art.Symbol(Target.Icon, available);
			RefreshOutline();
			padlock.gameObject.SetActive(!available);
		}
		Rect.anchoredPosition = position;
		// Scales the plate, its children and so its click area together.
		Rect.localScale = Vector3.one * sizeMultiplier;
		// Draws the symbol slightly against the bearing and the arrow 11.5 units along it. For
		// bearing (0, 1), the symbol sits at (0, -2), the arrow at (0, 11.5), and the rotation is
		// 90 degrees, so the right-pointing arrow faces up.
		bearing.Normalize();
		symbol.rectTransform.anchoredPosition = -bearing * 2f;
		arrow.rectTransform.anchoredPosition = bearing * 11.5f;
		arrow.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(bearing.y, bearing.x) * Mathf.Rad2Deg);
		if(!gameObject.activeSelf) gameObject.SetActive(true);
	}
	internal void SetHover(bool value)
	{
		// Returns early only when nothing would change. Calling with false while pressed still
		// runs and clears the press, even if hover was already off.
		if(hasHover == value && (value || !pressed)) return;
		hasHover = value; if(!value) pressed = false; RefreshOutline();
	}

	private void RefreshOutline()
	{
		var available = State == MarkerState.Available;
		rim.color = available ? accent : DisabledRim;
		arrow.color = rim.color;
		// The edge shows only on an available marker that is hovered or pressed.
		interactionEdge.enabled = available && (hasHover || pressed);
	}

	/// <summary>
	/// No hits while a gamepad is in use, so mouse hover and clicks are ignored then, nor over the
	/// game's indicators or the calendar shortcut, so those clicks go through to the game.
	/// </summary>
	public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
		=> (GamepadManager.Instance == null || !GamepadManager.Instance.IsGamepadInUse()) && !owner.ReservedAreaAt(screenPoint);

	public void OnPointerDown(PointerEventData eventData)
	{
		if(eventData.button != PointerEventData.InputButton.Left) return;
		// Marks the event used and counts the press only if the marker is available and the point
		// passes the raycast filter.
		eventData.Use(); pressed = State == MarkerState.Available && IsRaycastLocationValid(eventData.position, eventData.pressEventCamera); RefreshOutline();
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		// Ignores a release that started no press.
		if(eventData.button != PointerEventData.InputButton.Left || !pressed) return;
		pressed = false; RefreshOutline();
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if(eventData.button != PointerEventData.InputButton.Left || !IsRaycastLocationValid(eventData.position, eventData.pressEventCamera)) return;
		// Focus reads the state again, so only an Available target moves the camera.
		eventData.Use(); owner.Focus(this);
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		// Hover is reported only where the raycast filter would accept a hit.
		if(IsRaycastLocationValid(eventData.position, eventData.enterEventCamera)) owner.Hover(this);
	}
	public void OnPointerExit(PointerEventData eventData) => Leave();
	/// <summary>
	/// Disabling the badge also ends its hover, so the owner does not keep one for a hidden marker.
	/// </summary>
	private void OnDisable() => Leave();
	private void Leave()
	{
		SetHover(false); owner.EndHover(this);
	}
}
