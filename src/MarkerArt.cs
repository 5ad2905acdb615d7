/*
 * Builds every marker sprite at runtime from small character grids, so no image assets are loaded.
 * The constructor draws a stretchable panel, a bearing arrow and a padlock. It also draws one set
 * of plate, rim, edge and accent colour per frame type, and a coloured and a grey version of each
 * symbol it adds. Frame maps an icon to the frame set of its group, and Symbol picks one of the
 * two symbol versions. Every sprite and texture passes through Draw, which records them so Dispose
 * can destroy them all when the owner is done.
 */
using UnityEngine;

namespace ScoutsMap;

internal sealed class MarkerArt : System.IDisposable
{
	internal readonly Sprite Arrow, Lock, Panel;
	/// <summary>
	/// Every sprite Draw creates is kept here and in textures, so Dispose can free them.
	/// </summary>
	private readonly System.Collections.Generic.List<Sprite> sprites = new();
	private readonly System.Collections.Generic.List<Texture2D> textures = new();
	/// <summary>
	/// Sized by the FrameType count and indexed by its value; AddFrame fills one slot per type.
	/// </summary>
	private readonly (Sprite Plate, Sprite Rim, Sprite Edge, Color32 Accent)[] frames = new (Sprite, Sprite, Sprite, Color32)[System.Enum.GetValues(typeof(FrameType)).Length];
	/// <summary>
	/// Second index 0 holds the icon's own colours and 1 the grey set; Add writes both.
	/// </summary>
	private readonly Sprite[,] symbols = new Sprite[System.Enum.GetValues(typeof(MarkerIcon)).Length, 2];

	internal MarkerArt()
	{
		var foreground = new Color32(255, 250, 225, 255);
		// A 16 by 16 rounded box with a white outline and a dark fill. The border of 4 on each
		// side lets the sprite be nine-sliced, so corners keep their size when it is stretched.
		Panel = Draw(Color.white, new Color32(42, 31, 33, 255), foreground, Vector4.one * 4,
		[
			"..oooooooooooo..", ".obbbbbbbbbbbbo.", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo",
			"obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", "obbbbbbbbbbbbbbo", ".obbbbbbbbbbbbo.", "..oooooooooooo.."
		]);
		// The sixteen numbers are half-widths for each band of two rows, top to bottom, of a 32 by
		// 32 shape centred horizontally. A value of 16 spans the full width, 12 leaves 4 empty
		// pixels on each side, and each value must lie between 0 and 16.
		AddFrame(FrameType.Route, new(226, 194, 146, 255), new(51, 41, 36, 255), 12, 14, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 14, 12);
		AddFrame(FrameType.Shop, new(255, 177, 105, 255), new(70, 36, 29, 255), 10, 12, 14, 16, 16, 16, 14, 14, 14, 14, 14, 14, 14, 14, 14, 14);
		AddFrame(FrameType.Site, new(143, 216, 192, 255), new(27, 58, 55, 255), 8, 12, 12, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16);
		AddFrame(FrameType.Person, new(166, 202, 253, 255), new(32, 43, 69, 255), 10, 14, 16, 16, 16, 16, 16, 16, 16, 16, 16, 14, 12, 10, 8, 4);
		AddFrame(FrameType.Loot, new(251, 211, 110, 255), new(56, 43, 26, 255), 8, 12, 14, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 14, 12, 8);
		AddFrame(FrameType.Magic, new(215, 173, 251, 255), new(54, 35, 68, 255), 4, 8, 12, 14, 14, 16, 16, 16, 16, 16, 16, 14, 14, 12, 8, 4);
		AddFrame(FrameType.Monster, new(255, 141, 142, 255), new(72, 35, 44, 255), 6, 10, 14, 16, 16, 16, 16, 16, 16, 16, 16, 16, 14, 12, 10, 6);
		// Seven rows that point along positive x; Show rotates it to the bearing angle.
		Arrow = Draw(new Color32(15, 16, 22, 255), Color.clear, foreground, Vector4.zero, [
			"o......", "o#o....", "o###o..", "o#####o", "o###o..", "o#o....", "o......"
		]);
		// The two 'b' pixels take the grey-blue body colour to form the keyhole.
		Lock = Draw(new Color32(15, 16, 22, 255), new Color32(45, 52, 64, 255), foreground, Vector4.zero, [
			"..ooo..", ".o###o.", ".o#.#o.", "o#####o", "o##b##o", "o##b##o", ".ooooo."
		]);
		// Draw takes the width from the first row, so every row of a symbol must be the same
		// length.
		Add(MarkerIcon.Treasure, new(217, 147, 58, 255), new(126, 60, 42, 255), [
			"..oooooooo..", ".o########o.", "o#+----+#++o", "o++----+++-o", "o##########o", "o--+###+---o", "o---+#+----o", "o---+#+----o", "o+++---++++o", ".oooooooooo."
		]);
		Add(MarkerIcon.Hermit, new(138, 176, 98, 255), new(68, 96, 70, 255), [
			"....oooo....", "...o+++-o...", "..o+#++--o..", ".o++#o+---o.", ".o++o##o--o.", ".o+o###o--o.", ".oo+#++-ooo.", ".o++#+----o.", "o++-------+o", ".oooooooooo."
		]);
		Add(MarkerIcon.Reward, new(216, 147, 246, 255), new(134, 70, 183, 255), [
			".....o......", "....o#o.....", "...o##+o.o..", "..o##++ooo..", ".o##++---o..", "o#+++----+o.", ".o++----+o..", "..o+---+o...", "...o+++o....", "....o+o.....", ".....o......"
		]);
		Add(MarkerIcon.Road, new(213, 172, 114, 255), new(134, 97, 62, 255), [
			"..oo....oo..", ".o##o..o##o.", ".o++#oo#++o.", "..o++##++o..", "...o++++o...", "...o+##-o...", "...o+---o...", "...o+##-o...", "...o+---o...", "...o++++o...", "....oooo...."
		]);
		Add(MarkerIcon.City, new(212, 172, 136, 255), new(138, 93, 79, 255), [
			".oo.oo.oo...", "o##o##o##o..", "o########o..", "o+------#o..", "o+-oooo-#o..", "o+o####o#o..", "o+o#..#o#o..", "o+o#..#o#o..", "o+o#..#o+o..", ".oo....oo..."
		]);
		Add(MarkerIcon.Water, new(101, 202, 224, 255), new(54, 121, 158, 255), [
			".....oo.....", ".....o#o....", ".....o++o...", "...o.o+--o..", "..o#.o+---o.", ".o#o.o++++oo", "oooooooooooo", "o+########+o", ".o--------o.", "..o++++++o..", "...oooooo..."
		]);
		Add(MarkerIcon.Shop, new(243, 133, 91, 255), new(152, 68, 52, 255), [
			"..oooooooo..", ".o#++#++#+o.", "o##+##+##++o", "o++-++-++--o", ".oooooooooo.", ".o#++++++#o.", ".o+o####o+o.", ".o+o##o#o+o.", ".o+o####o+o.", ".oooooooooo."
		]);
		Add(MarkerIcon.Quest, new(218, 184, 115, 255), new(134, 96, 64, 255), [
			"..ooooooo.", "..o####oo.", "..o#+++o..", "..o###+o..", "..o++++o..", "..o###+o..", "..o++++o..", ".oo++++o..", "o#######o.", ".ooooooo.."
		]);
		Add(MarkerIcon.Spell, new(121, 169, 247, 255), new(61, 94, 163, 255), [
			".....o....", "....o#o.o.", "..o.o##oo.", "...oo#+o..", "..o##+o...", "...oo+o...", ".oo#oo....", "o##o......", "oooo......"
		]);
		Add(MarkerIcon.Capture, new(143, 199, 129, 255), new(59, 108, 77, 255), [
			"...oooo...", "..o#..#o..", ".oo++++oo.", "o########o", "o#o+o+o#o.", "o#o#o#o#o.", "o#o#o#o#o.", "o++++++++o", ".oooooooo."
		]);
		Add(MarkerIcon.Relic, new(217, 159, 240, 255), new(122, 74, 171, 255), [
			"..oooooo..", ".o######o.", "o###++###o", "o##+--+##o", ".o++##++o.", "..o####o..", "...o##o...", "...o++o...", "....oo...."
		]);
		Add(MarkerIcon.Item, new(152, 204, 225, 255), new(65, 110, 139, 255), [
			"...oooo...", "...o##o...", "...o##o...", "..oo++oo..", ".o##+++oo.", "o##+++++-o", "o#++#+++-o", "o+--+---+o", ".oooooooo."
		]);
		Add(MarkerIcon.Recruit, new(177, 189, 217, 255), new(83, 102, 139, 255), [
			"...oooo...", "..o####o..", ".o##++++o.", "o##++++--o", "o#+o++o+-o", "o#++++++-o", ".o++##++o.", "..o++++o..", "...oooo..."
		]);
		Add(MarkerIcon.Hero, new(238, 179, 94, 255), new(163, 94, 50, 255), [
			"o....o...o", "o#..o#o.#o", "o#oo#++o#o", "o###+#++#o", "o++#+++#+o", ".o++++++o.", ".o######o.", "..oooooo.."
		]);
		Add(MarkerIcon.Pirate, new Color32(196, 203, 200, 255), new Color32(89, 109, 107, 255), [
			"..ooooooo.", "..o#####oo", "..o#o#o#o.", "..o#####oo", "..o++o++o.", "..ooooooo.", "..o.......", "..o.......", ".ooo......"
		]);
		Add(MarkerIcon.Wonder, new(239, 186, 115, 255), new(147, 85, 83, 255), [
			"....oo....", "...o##o...", "..o####o..", ".o######o.", "o+######+o", "oooo+oooo.", ".o+#++#+o.", ".o+#++#+o.", "o########o", "oooooooooo"
		]);
		Add(MarkerIcon.Witch, new(247, 140, 93, 255), new(169, 60, 61, 255), [
			"....o.....", "...o#o....", "...o#+o...", "..o###+o..", ".o##+++-o.", "o###o++--o", "o+###+---o", ".o++++++o.", "..oooooo.."
		]);
		Add(MarkerIcon.Hospital, new Color32(228, 129, 125, 255), new Color32(151, 57, 78, 255), [
			"..oo..oo..", ".o##oo##o.", "o########o", "o###++###o", "o#++++++#o", ".o##++##o.", "..o####o..", "...o##o...", "....oo...."
		]);
		Add(MarkerIcon.Trade, new Color32(145, 210, 186, 255), new Color32(58, 124, 122, 255), [
			"......o...", ".....o#o..", ".ooooo##o.", "o#######oo", ".ooooo##o.", "..o..o#o..", ".o#o..o...", "o##oooooo.", "oo#######o", ".o##ooooo.", "..oo......"
		]);
		Add(MarkerIcon.Apple, new Color32(235, 125, 94, 255), new Color32(147, 53, 49, 255), [
			".....oo...", "....o++o..", "....o#o...", "..ooo#oo..", ".o##+##+o.", "o##+++++-o", "o#+++++--o", "o+++++---o", ".o++-+++o.", "..oooooo.."
		]);
		Add(MarkerIcon.Rare, new Color32(115, 212, 228, 255), new Color32(58, 113, 163, 255), [
			"...oooo...", "..o####o..", ".o####+oo.", "o##++--#+o", "o#++--+#+o", ".o+--++#o.", "..o--+oo..", "...oooo..."
		]);
		Add(MarkerIcon.Cage, new Color32(195, 164, 136, 255), new Color32(98, 78, 83, 255), [
			"...oooo...", "..o####o..", ".o++++++o.", "o#o#o#o#oo", "o#o#o#o#oo", "o#o#o#o#oo", "o#++++++oo", ".oooooooo."
		]);
		Add(MarkerIcon.Salvage, new(209, 158, 102, 255), new(116, 68, 53, 255), [
			"..oooooo..", ".o##++##o.", "o###++###o", "oooooooooo", "o++--+--+o", "o++--+--+o", "oooooooooo", ".o#+###+o.", "..oooooo.."
		]);
		Add(MarkerIcon.Provoke, new(226, 112, 103, 255), new(135, 52, 62, 255), [
			"oo......oo", "o#o....o#o", "o#+oooo+#o", "o++++++++o", "o+#++++#+o", "o++----++o", ".o+####+o.", "..o+##+o..", "...oooo..."
		]);
		Add(MarkerIcon.Restore, new Color32(219, 172, 101, 255), new Color32(137, 86, 52, 255), [
			"..ooooo...", ".o##+++oo.", "o##++++++o", ".oo+++++oo", "...o++oo..", "...o+-o...", "..o+-o....", ".o+-o.....", "o++o......", ".oo......."
		]);
		Add(MarkerIcon.TradingPost, new Color32(232, 178, 98, 255), new Color32(143, 89, 56, 255), [
			"..oooooo..", ".o#+#+#+o.", "o#+#+#+#+o", "oooooooooo", ".o-o..o-o.", ".o-o..o-o.", "oooooooooo", "o#++++++-o", "o++----+-o", "oooooooooo"
		]);
		Add(MarkerIcon.Site, new Color32(132, 196, 224, 255), new Color32(62, 104, 150, 255), [
			"...oooooo.", "..o#+++#o.", "..o++++-+o", "..o+---oo.", "..ooooo...", "..o.......", "..o.......", ".ooo......", "o+#-o.....", "ooooo....."
		]);
	}
	/// <summary>
	/// Groups icons into frame styles. Any icon not listed here, such as Treasure or Item, falls
	/// through to the Loot frame.
	/// </summary>
	internal (Sprite Plate, Sprite Rim, Sprite Edge, Color32 Accent) Frame(MarkerIcon icon) => icon switch {
		MarkerIcon.Road or MarkerIcon.City or MarkerIcon.Water => frames[(int)FrameType.Route],
		MarkerIcon.Shop => frames[(int)FrameType.Shop],
		MarkerIcon.Quest or MarkerIcon.Pirate or MarkerIcon.Wonder or MarkerIcon.Witch or MarkerIcon.Hospital or MarkerIcon.Trade or MarkerIcon.Restore
			or MarkerIcon.TradingPost or MarkerIcon.Site => frames[(int)FrameType.Site],
		MarkerIcon.Hermit or MarkerIcon.Recruit or MarkerIcon.Hero or MarkerIcon.Cage => frames[(int)FrameType.Person],
		MarkerIcon.Reward or MarkerIcon.Spell or MarkerIcon.Relic => frames[(int)FrameType.Magic],
		MarkerIcon.Capture or MarkerIcon.Provoke => frames[(int)FrameType.Monster],
		_ => frames[(int)FrameType.Loot],
	};

	/// <summary>
	/// The icon's own colours while available, otherwise the shared grey set.
	/// </summary>
	internal Sprite Symbol(MarkerIcon icon, bool available) => symbols[(int)icon, available ? 0 : 1];

	/// <summary>
	/// Turns the width profile into a filled mask and then erodes it three times. The plate gets
	/// the twice-eroded interior as body and the two-pixel band outside it as a dark outline. The
	/// rim is the one-pixel ring on the edge of that interior, and the edge is the outermost
	/// one-pixel ring of the mask. Rim and edge are drawn white, so a tint on the image sets their
	/// colour.
	/// </summary>
	private void AddFrame(FrameType type, Color32 accent, Color32 body, params int[] widths)
	{
		var fill = new bool[32, 32];
		for(var y = 0; y < 32; y++)
		{
			// Two rows share each width. For example, widths[0] = 12 gives inset (32 - 24) / 2 =
			// 4, so rows 0 and 1 fill x from 4 to 27.
			var inset = (32 - 2 * widths[y / 2]) / 2;
			for(var x = inset; x < 32 - inset; x++)
			{
				fill[y, x] = true;
			}
		}
		var middle = Inset(fill, 32);
		var inner = Inset(middle, 32);
		var innerMiddle = Inset(inner, 32);
		var plate = new string[32]; var rim = new string[32]; var edge = new string[32];
		for(var y = 0; y < 32; y++)
		{
			var plateRow = new char[32]; var rimRow = new char[32]; var edgeRow = new char[32];
			for(var x = 0; x < 32; x++)
			{
				plateRow[x] = inner[y, x] ? 'b' : fill[y, x] ? 'o' : '.';
				rimRow[x] = inner[y, x] && !innerMiddle[y, x] ? 'o' : '.';
				edgeRow[x] = fill[y, x] && !middle[y, x] ? 'o' : '.';
			}
			plate[y] = new(plateRow); rim[y] = new(rimRow); edge[y] = new(edgeRow);
		}
		frames[(int)type] = (Draw(new Color32(10, 13, 18, 255), body, Color.white, Vector4.zero, plate),
			Draw(Color.white, Color.clear, Color.white, Vector4.zero, rim),
			Draw(Color.white, Color.clear, Color.white, Vector4.zero, edge), accent);
	}

	/// <summary>
	/// A pixel survives only if it and its four direct neighbours are set. The outer row and column
	/// of the result are never set, so a full-width row also loses its pixels at x = 0 and x = 31.
	/// </summary>
	private static bool[,] Inset(bool[,] mask, int size)
	{
		var eroded = new bool[size, size];
		for(var y = 1; y < size - 1; y++) for(var x = 1; x < size - 1; x++)
		{
			eroded[y, x] = mask[y, x] && mask[y - 1, x] && mask[y + 1, x] && mask[y, x - 1] && mask[y, x + 1];
		}
		return eroded;
	}

	/// <summary>
	/// Both versions share the outline. The grey version ignores the given colours and uses fixed
	/// grey body, highlight and shade, so unavailable markers look alike.
	/// </summary>
	private void Add(MarkerIcon icon, Color32 middle, Color32 shade, params string[] rows)
	{
		var outline = new Color32(16, 18, 23, 255);
		symbols[(int)icon, 0] = Draw(outline, middle, new(255, 239, 185, 255), Vector4.zero, rows, shade);
		symbols[(int)icon, 1] = Draw(outline, new(147, 158, 172, 255), new(208, 216, 221, 255), Vector4.zero, rows, new(81, 95, 111, 255));
	}

	/// <summary>
	/// 'o' takes the outline colour, 'b' and '+' the body, '#' the highlight and '-' the shade, and
	/// any other character is transparent. When no shade is passed it is default Color32, which is
	/// transparent black, so '-' pixels vanish.
	/// </summary>
	private Sprite Draw(Color32 outline, Color32 body, Color32 highlight, Vector4 border, string[] rows, Color32 shade = default)
	{
		var w = rows[0].Length; var h = rows.Length;
		var pixels = new Color32[w * h];
		for(var y = 0; y < h; y++) for(var x = 0; x < w; x++)
		{
			// Grid row 0 is the top of the image but texture row 0 is the bottom, so rows are
			// flipped. In a 7-row grid, row 0 lands on pixel row 6.
			pixels[(h - y - 1) * w + x] = rows[y][x] switch {
				'o' => outline,
				'b' => body,
				'+' => body,
				'#' => highlight,
				'-' => shade,
				_ => Color.clear,
			};
		}
		// Point filtering keeps the pixel edges sharp when scaled, and clamping stops edge pixels
		// from wrapping to the opposite side.
		var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
		texture.SetPixels32(pixels);
		// Uploads without mipmaps and marks the texture non-readable, so its pixels cannot be read
		// or changed from script afterwards.
		texture.Apply(false, true);
		// Centre pivot at 100 pixels per unit, with a full-rect mesh; border is non-zero only for
		// the panel.
		var sprite = Sprite.Create(texture, new(0, 0, w, h), new(.5f, .5f), 100, 0, SpriteMeshType.FullRect, border);
		sprites.Add(sprite); textures.Add(texture);
		return sprite;
	}

	/// <summary>
	/// Destroys every sprite and texture made by Draw, including the frames, symbols, panel, arrow
	/// and lock. Sprites from this object are unusable afterwards.
	/// </summary>
	public void Dispose()
	{
		foreach(var sprite in sprites) Object.Destroy(sprite);
		foreach(var texture in textures) Object.Destroy(texture);
	}

	private enum FrameType
	{
		Route,
		Shop,
		Site,
		Person,
		Loot,
		Magic,
		Monster,
	}
}
