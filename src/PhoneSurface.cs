/*
 * Builds a private world-space screen on a held object, fits it to the thinnest face of that
 * object's meshes, and draws pages of text, cards, buttons, tiles and photos on it. The
 * constructor creates a hidden root and canvas, builds the rounded-corner sprite, and requests a
 * laser cursor, which is attached under the root whenever its callback runs. Tick, called
 * repeatedly, shows the root while the object is held or casting is on. It retries Place every
 * 0.15 s until the bounds stop changing, then reapplies the saved pose on every call. A page is
 * drawn by Clear, then the element methods, then Finish. Dispose destroys the cursor, root, cached
 * icons and the rounded texture.
 */
using LabFusion.UI;
using LabFusion.Utilities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using System;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace BravoLia.Telephone;

/// <summary>Surface UI rendue dans le monde par le laser du téléphone.</summary>
public sealed class PhoneSurface : IDisposable
{
	/// <summary>
	/// The object the screen is parented to; Held compares hand attachments against it.
	/// </summary>
	public readonly GameObject Body;
	private readonly GameObject root;
	private readonly GameObject canvasObject;
	private GameObject? content;
	/// <summary>
	/// Stays null until the asynchronous cursor callback runs; UpdateCursorRegion does nothing
	/// while it is null.
	/// </summary>
	private LaserCursor? cursor;
	private bool disposed;
	private readonly System.Action<string> warn;
	private Texture2D? roundedTexture;
	private Sprite? roundedSprite;
	private bool cursorWarning;
	private readonly ScreenSettings settings;
	private bool wasHeld;
	/// <summary>
	/// Placement is reset on the first grab only; later grabs keep the anchored pose.
	/// </summary>
	private bool firstPickup = true;
	private bool placed;
	private bool faceChosen;
	/// <summary>
	/// Face direction locked by the first Place that gets past the stability check, so later bounds
	/// changes cannot flip the screen.
	/// </summary>
	private Vector3 fixedNormal;
	/// <summary>
	/// Bounds and scale from the previous Place call, compared against the new sample to count
	/// stable samples.
	/// </summary>
	private Vector3 previousMin, previousMax, previousScale;
	private int stableSamples;
	private readonly float created = Time.realtimeSinceStartup;
	private float nextPlacement;
	private float placementUntil;
	/// <summary>
	/// Pose captured by a successful Place. The canvas scale is kept in world units so Tick can
	/// hold it constant if the object's scale changes.
	/// </summary>
	private Vector3 fitPosition, fitWorldScale;
	private Quaternion fitRotation;
	public bool HoldsLeft => !disposed && Body != null && Held(BoneLib.Player.LeftHand);
	public bool HoldsRight => !disposed && Body != null && Held(BoneLib.Player.RightHand);
	public bool IsHeld => !disposed && Body != null && (HoldsLeft || HoldsRight);
	public string PlacementInfo { get; private set; } = "";
	public bool PlacementReady => placed;
	public Transform CameraPose => root.transform;
	public Color TextColor { get; set; } = Color.white;
	private readonly System.Collections.Generic.Dictionary<string, Sprite?> icons = new();

	public PhoneSurface(GameObject body, ScreenSettings settings, System.Action<string> warn)
	{
		Body = body;
		this.warn = warn;
		this.settings = settings;
		placementUntil = created + 3.0f;
		root = new GameObject("RP_PrivatePhoneScreen");
		root.transform.SetParent(body.transform, false);
		// If canvas setup throws, Dispose destroys the root that was already created before the
		// exception is rethrown.
		try
		{
			// Le placement ne dépend pas du laser : il est recalculé jusqu'à stabilisation.
			canvasObject = new GameObject("CANVAS") { layer = 5 };
			RectTransform rect = canvasObject.AddComponent<RectTransform>();
			rect.SetParent(root.transform, false);
			// Fixed 600×1000 design units. Place later scales the canvas so that 600 units equal
			// the computed screen width in metres.
			rect.sizeDelta = new Vector2(600.0f, 1000.0f);
			Canvas canvas = canvasObject.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.WorldSpace;
			canvasObject.AddComponent<GraphicRaycaster>();
			CreateRoundedSprite();
			canvasObject.SetActive(false);
			root.SetActive(false);

			// The callback can run after Dispose, or after the object is gone. In that case the
			// new cursor is destroyed rather than attached.
			LaserCursorUtilities.CreateLaserCursor(ready =>
			{
				if (disposed || Body == null)
				{
					GameObject.Destroy(ready.gameObject);
					return;
				}

				cursor = ready;
				cursor.transform.SetParent(root.transform, false);
				cursor.transform.localPosition = Vector3.zero;
				cursor.transform.localRotation = Quaternion.identity;
				// The region depends on the canvas scale, so it is refreshed again after each
				// Place and each Tick rescale.
				UpdateCursorRegion();
				cursor.gameObject.SetActive(true);
			});
		}
		catch { Dispose(); throw; }
	}

	/// <summary>
	/// Returns true only once the bounds, taken in Body's local space, and the world scale have
	/// matched the previous sample twice in a row. That takes at least three calls, about 0.3 s at
	/// Tick's 0.15 s spacing.
	/// </summary>
	private bool Place(ScreenSettings s)
	{
		Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue);
		Vector3 max = new(float.MinValue, float.MinValue, float.MinValue);
		bool found = false; int meshes = 0;
		foreach (Renderer renderer in Body.GetComponentsInChildren<Renderer>())
		{
			// The screen's own renderers are skipped so the UI never enlarges the bounds it is
			// fitted to.
			if (renderer == null || renderer.transform.IsChildOf(root.transform)) continue;
			Mesh? mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
			// Falls back to a skinned mesh when there is no MeshFilter; renderers with neither are
			// ignored.
			if (mesh == null) mesh = renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh; if (mesh == null) continue;
			Bounds b = mesh.bounds;
			// Degenerate meshes, with a squared size under 1e-6, would only add a point, so they
			// are skipped.
			if (b.size.sqrMagnitude < 0.000001f) continue;
			meshes++;
			// Each corner index picks min or max per axis from its bits: bit 0 for x, bit 1 for y,
			// bit 2 for z. For example c=5 gives (max.x, min.y, max.z).
			for (int c = 0; c < 8; c++)
			{
				Vector3 p = new((c & 1) == 0 ? b.min.x : b.max.x, (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z);
				// Corners go from renderer space through world space into Body space, so the box
				// follows the object's own axes.
				Vector3 local = Body.transform.InverseTransformPoint(renderer.transform.TransformPoint(p));
				min = Vector3.Min(min, local); max = Vector3.Max(max, local); found = true;
			}
		}
		if (!found) { stableSamples = 0; return false; }
		Vector3 scale = Body.transform.lossyScale;
		// A squared tolerance of 1e-8 means each vector must move less than 0.1 mm to count as
		// unchanged.
		if ((min - previousMin).sqrMagnitude < 0.00000001f && (max - previousMax).sqrMagnitude < 0.00000001f && (scale - previousScale).sqrMagnitude < 0.00000001f) stableSamples++;
		else stableSamples = 0;
		previousMin = min; previousMax = max; previousScale = scale;
		if (stableSamples < 2) return false;

		Vector3 size = max - min; Vector3 center = (min + max) * 0.5f;
		// The thinnest axis becomes the screen normal. Size (0.07, 0.15, 0.01) gives facing 2, so
		// the normal is forward.
		int facing = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
		Vector3 normal = facing == 2 ? Vector3.forward : facing == 1 ? Vector3.up : Vector3.right;
		Transform? head = BoneLib.Player.Head;
		// On the first choice only, the normal is flipped so that it points toward the player's
		// head.
		if (!faceChosen && head != null)
		{
			Vector3 outward = Body.transform.TransformDirection(normal);
			Vector3 toHead = head.position - Body.transform.TransformPoint(center);
			if (Vector3.Dot(outward, toHead) < 0.0f) normal = -normal;
		}
		// La direction est choisie une seule fois : elle reste stable pendant la rotation de l'objet.
		if (!faceChosen) { if (s.ReverseFace) normal = -normal; fixedNormal = normal; faceChosen = true; }
		else normal = fixedNormal;
		// Depth is the thickness along the normal; u and v are the shorter and longer of the two
		// in-plane sizes.
		float depth = facing == 0 ? size.x : facing == 1 ? size.y : size.z;
		float u = Mathf.Min(facing == 0 ? size.y : size.x, facing == 2 ? size.y : size.z);
		float v = Mathf.Max(facing == 0 ? size.y : size.x, facing == 2 ? size.y : size.z);
		// Width is capped by 78% of the short side and by 78% of the long side times 0.6, which is
		// the canvas aspect 600/1000. With u=0.07 and v=0.15 this gives min(0.0546, 0.0702), so
		// 0.0546 m times SizeMultiplier.
		float sw = Mathf.Max(0.000001f, Mathf.Min(u * 0.78f, v * 0.78f * 0.6f)) * s.SizeMultiplier;
		root.transform.localScale = Vector3.one;
		// The screen sits half the thickness plus 2 mm out from the centre, so it rests just above
		// the surface, then the user offset is added.
		root.transform.localPosition = center + normal * (depth * 0.5f + 0.002f) + new Vector3(s.X, s.Y, s.Z);

		// Up follows the longer of the two in-plane axes, which makes the 1000-unit height run
		// along the object's long side.
		Vector3 upAxis = facing == 1 ? (size.z >= size.x ? Vector3.forward : Vector3.right) : (size.y >= (facing == 0 ? size.z : size.x) ? Vector3.up : facing == 0 ? Vector3.forward : Vector3.right);
		// The canvas forward points into the object, so a viewer on the outward side sees its
		// front. The user rotation is applied after the fitted one.
		root.transform.localRotation = Quaternion.LookRotation(-normal, upAxis) * Quaternion.Euler(s.RotationX, s.RotationY, s.RotationZ);
		// Les paramètres individuels sont appliqués au même cadrage initial pour tous les objets.
		canvasObject.transform.localPosition = Vector3.zero;
		canvasObject.transform.localRotation = Quaternion.identity;
		// With sw=0.0546 the scale is about 0.000091 m per unit, so 600 units span the fitted
		// width.
		canvasObject.transform.localScale = Vector3.one * (sw / 600.0f);
		fitPosition = root.transform.localPosition;
		fitRotation = root.transform.localRotation;
		fitWorldScale = canvasObject.transform.lossyScale;
		PlacementInfo = $"maillages={meshes}, centre local={center}, dimensions={size}, largeur UI={sw:F4} m, face={normal}";
		UpdateCursorRegion();
		return true;
	}

	private void UpdateCursorRegion()
	{
		if (cursor == null) return;
		// The cursor region covers the full 600×1000 canvas plus 80 units of depth, converted to
		// world size through the canvas scale.
		cursor.regions = new Il2CppReferenceArray<LaserCursor.CursorRegion>(new[] { new LaserCursor.CursorRegion { bounds = new Bounds(Vector3.zero, Vector3.Scale(new Vector3(600.0f, 1000.0f, 80.0f), canvasObject.transform.lossyScale)), center = canvasObject.transform } });
	}

	/// <summary>
	/// Creates a 128 px sprite whose alpha comes from each pixel's distance beyond the inner 56 px
	/// square. The centre pixel gets alpha 1, and corner pixel (0,0), about 38.9 px out, gets alpha
	/// 0, with a roughly one-pixel soft edge around radius 28.
	/// </summary>
	private void CreateRoundedSprite()
	{
		// Quatre coins arrondis en une seule texture. Les côtés gauche/droit restent des
		// bandes blanches, donc Unity peut les mailler sans distorsion et les teinter.
		const int size = 128, radius = 28, center = 64;
		roundedTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
		{
			name = "RP_PhoneRoundedCorners",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Clamp
		};
		var c = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				float dx = MathF.Max(MathF.Abs(x + 0.5f - center) - (center - radius), 0.0f);
				float dy = MathF.Max(MathF.Abs(y + 0.5f - center) - (center - radius), 0.0f);
				float a = Math.Clamp(0.5f - (MathF.Sqrt(dx * dx + dy * dy) - radius), 0.0f, 1.0f);
				c[y * size + x] = new Color(1, 1, 1, a);
			}
		roundedTexture.SetPixels(c); roundedTexture.Apply(false, false);
		// The 28 px border on every side lets Sliced images stretch their middle while the corners
		// keep their size.
		roundedSprite = Sprite.Create(roundedTexture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100.0f, 0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
	}

	/// <summary>
	/// Must run before any element method, because Element parents to the current page. With no
	/// argument the background is a dark blue-black.
	/// </summary>
	public void Clear(Color? background = null)
	{
		// Destroy is deferred until the end of the frame, so the old page is deactivated first to
		// keep it from showing alongside the new one.
		if (content != null) { content.SetActive(false); GameObject.Destroy(content); }
		content = new GameObject("PAGE") { layer = 5 };
		content.AddComponent<RectTransform>().SetParent(canvasObject.transform, false);
		var image = Element("Background", 0, 0, 600, 1000).AddComponent<Image>();
		image.sprite = roundedSprite; image.type = Image.Type.Sliced;
		image.color = background ?? new Color(0.025f, 0.040f, 0.065f, 1.0f);
		image.raycastTarget = false;
	}

	/// <summary>
	/// Anchors and pivot are centred, so x and y are offsets from the canvas centre in canvas
	/// units. For example y=400 places an element 100 units below the top edge.
	/// </summary>
	private GameObject Element(string name, float x, float y, float width, float height)
	{
		var o = new GameObject(name) { layer = 5 };
		RectTransform r = o.AddComponent<RectTransform>();
		r.SetParent(content!.transform, false);
		r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
		r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(width, height);
		return o;
	}

	/// <summary>
	/// Rich text is off, so tag-like text in the string shows literally.
	/// </summary>
	public void Text(string text, float y, float height = 60.0f, float size = 30.0f)
	{
		var t = Element("Text", 0, y, 550, height).AddComponent<TextMeshProUGUI>();
		t.font = TMP_Settings.defaultFontAsset; t.text = text; t.fontSize = size; t.color = TextColor;
		t.richText = false; t.enableWordWrapping = true;
		t.alignment = TextAlignmentOptions.Center; t.raycastTarget = false;
	}

	public void Panel(float x, float y, float width, float height, Color color)
	{
		var image = Element("Card", x, y, width, height).AddComponent<Image>();
		image.sprite = roundedSprite; image.type = Image.Type.Sliced; image.color = color;
		image.raycastTarget = false;
	}

	public void Label(string text, float x, float y, float width, float height, float size, Color color, bool left = false)
	{
		var t = Element("Label", x, y, width, height).AddComponent<TextMeshProUGUI>();
		t.font = TMP_Settings.defaultFontAsset; t.text = text; t.fontSize = size; t.color = color;
		t.richText = false; t.enableWordWrapping = true; t.alignment = left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center; t.raycastTarget = false;
	}

	/// <summary>
	/// The button is drawn first, and the photo or placeholder is drawn on top, inset by 2 units on
	/// each side.
	/// </summary>
	public void PhotoTile(Texture? texture, float x, float y, float width, float height, System.Action click)
	{
		Button(string.Empty, x, y, width, height, click, new Color(0.16f, 0.19f, 0.24f, 1.0f));
		if (texture != null) Picture(texture, x, y, width - 4.0f, height - 4.0f, false);
		else Label("…", x, y, width, height, 28.0f, Color.white);
	}

	/// <summary>
	/// The Image does not take raycasts. Presses arrive through the HIT trigger collider, whose
	/// FusionUITrigger points at this Button.
	/// </summary>
	public void Button(string text, float x, float y, float width, float height, System.Action click, Color? tint = null)
	{
		GameObject buttonObject = Element("Button", x, y, width, height);
		Image image = buttonObject.AddComponent<Image>();
		image.sprite = roundedSprite; image.type = Image.Type.Sliced; image.color = tint ?? new Color(0.12f, 0.17f, 0.28f, 1.0f);
		image.raycastTarget = false;
		UnityEngine.UI.Button button = buttonObject.AddComponent<UnityEngine.UI.Button>();
		button.targetGraphic = image;
		UIMachineUtilities.AddClickEvent(button, click);

		GameObject labelObject = new GameObject("Label") { layer = 5 };
		RectTransform labelRect = labelObject.AddComponent<RectTransform>(); labelRect.SetParent(buttonObject.transform, false);
		labelRect.sizeDelta = new Vector2(width - 8.0f, height - 4.0f);
		TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
		// Buttons shorter than 65 units use 24 pt labels; others use 28 pt.
		label.font = TMP_Settings.defaultFontAsset; label.text = text; label.fontSize = height < 65.0f ? 24 : 28; label.color = Color.white;
		label.richText = false; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;

		GameObject hitObject = new GameObject("HIT") { layer = 5 }; hitObject.transform.SetParent(buttonObject.transform, false);
		// The collider is sized in canvas units and is scaled by the canvas. Centred at z=-6 with
		// depth 12, it spans from the canvas plane out 12 units on the viewer's side.
		BoxCollider box = hitObject.AddComponent<BoxCollider>(); box.size = new Vector3(width, height, 12.0f); box.center = new Vector3(0, 0, -6.0f); box.isTrigger = true;
		hitObject.AddComponent<FusionUITrigger>().button = button;
	}

	/// <summary>
	/// A Mask on the rounded frame clips the RawImage to rounded corners. With crop set, the image
	/// is centre-cropped by its UVs. A 1920×1080 texture in a 500×500 box gives uw=0.5625 and uh=1,
	/// so the UV rect starts at x=0.21875.
	/// </summary>
	public void Picture(Texture texture, float x, float y, float width, float height, bool crop = false)
	{
		if (texture == null) return;
		GameObject frame = Element("PhotoFrame", x, y, width, height);
		Image image = frame.AddComponent<Image>();
		image.sprite = roundedSprite; image.type = Image.Type.Sliced; image.raycastTarget = false;
		frame.AddComponent<Mask>().showMaskGraphic = false;
		GameObject raw = new GameObject("Pixels") { layer = 5 };
		RectTransform rr = raw.AddComponent<RectTransform>(); rr.SetParent(frame.transform, false);
		rr.sizeDelta = new Vector2(width, height);
		RawImage ri = raw.AddComponent<RawImage>(); ri.texture = texture; ri.raycastTarget = false;
		if (crop && texture.width > 0 && texture.height > 0)
		{
			float sourceRatio = (float)texture.width / texture.height, boxRatio = width / height;
			float uw = sourceRatio > boxRatio ? boxRatio / sourceRatio : 1.0f;
			float uh = sourceRatio > boxRatio ? 1.0f : sourceRatio / boxRatio;
			ri.uvRect = new Rect((1.0f - uw) * 0.5f, (1.0f - uh) * 0.5f, uw, uh);
		}
	}

	public void MarkIcon(string key, float x, float y, float size)
	{
		// Icons are cached by key, including null results, so PhoneIcons.Create runs at most once
		// per key until Dispose.
		if (!icons.TryGetValue(key, out Sprite? sprite)) { sprite = PhoneIcons.Create(key); icons[key] = sprite; }
		var icon = Element("ButtonIcon", x, y, size, size).AddComponent<Image>();
		icon.sprite = sprite; icon.raycastTarget = false;
	}

	public void IconButton(string key, string caption, float y, System.Action click)
	{
		// Leading spaces push the caption right to make room for the icon at x=-205 inside the
		// 540-wide button.
		Button("     " + caption, 0.0f, y, 540.0f, 75.0f, click);
		if (!icons.TryGetValue(key, out Sprite? sprite)) { sprite = PhoneIcons.Create(key); icons[key] = sprite; }
		var icon = Element("ButtonIcon", -205.0f, y, 40.0f, 40.0f).AddComponent<Image>();
		icon.sprite = sprite; icon.raycastTarget = false;
	}

	public void Tile(string key, string caption, float x, float y, Color color, System.Action click, Color? captionColor = null)
	{
		// Tiles are 125 units square; the caption's centre sits 90 units below the tile's centre.
		Button(string.Empty, x, y, 125.0f, 125.0f, click, color);
		if (!icons.TryGetValue(key, out Sprite? sprite)) { sprite = PhoneIcons.Create(key); icons[key] = sprite; }
		var icon = Element("Icon", x, y, 72.0f, 72.0f).AddComponent<Image>();
		icon.sprite = sprite; icon.raycastTarget = false;
		var label = Element("Caption", x, y - 90.0f, 175.0f, 48.0f).AddComponent<TextMeshProUGUI>();
		label.font = TMP_Settings.defaultFontAsset; label.text = caption; label.fontSize = 23;
		label.color = captionColor ?? TextColor;
		label.richText = false; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
	}

	/// <summary>
	/// Requires a page from Clear; it is meant to follow the last element call for that page.
	/// </summary>
	public void Finish() => UIMachineUtilities.OverrideFonts(content!.transform);

	public void Tick()
	{
		if (disposed || Body == null) return;
		// If no cursor has arrived 30 s after creation, the warning is sent once.
		if (cursor == null && !cursorWarning && Time.realtimeSinceStartup - created > 30.0f) { cursorWarning = true; warn("Laser téléphone absent : vérifier le pallet Fusion Content."); }
		bool held = Held(BoneLib.Player.LeftHand) || Held(BoneLib.Player.RightHand);
		// On the first grab, placement is restarted so the face is chosen again while the player
		// holds the object, then retried immediately.
		if (held && !wasHeld && firstPickup) { placed = false; faceChosen = false; canvasObject!.SetActive(false); firstPickup = false; stableSamples = 0; nextPlacement = 0.0f; }
		wasHeld = held;
		bool visible = held || PhoneMod.Instance?.IsCasting == true;
		if (root.activeSelf != visible) root.SetActive(visible);
		// Placement is retried at most every 0.15 s until it succeeds; each failure keeps the
		// canvas hidden.
		if (Time.realtimeSinceStartup >= nextPlacement && !placed)
		{
			nextPlacement = Time.realtimeSinceStartup + 0.15f;
			if (Place(settings)) { if (!canvasObject!.activeSelf) canvasObject.SetActive(true); placed = true; }
			else if (!placed) canvasObject!.SetActive(false);
		}
		// Une fois ancré, on réapplique la pose fixe à chaque image plutôt que d'en recalculer une autre.
		if (placed)
		{
			// The saved local pose is restored on every call once anchored, overriding any other
			// change to these transforms.
			root.transform.localPosition = fitPosition; root.transform.localRotation = fitRotation; root.transform.localScale = Vector3.one;
			canvasObject!.transform.localPosition = Vector3.zero; canvasObject.transform.localRotation = Quaternion.identity;
			Vector3 s = root.transform.lossyScale;
			// The saved world scale is divided by the root's current world scale, so the canvas
			// keeps its world size when the object is rescaled. Axes near zero are skipped to
			// avoid dividing by them.
			if (Mathf.Abs(s.x) > 0.000001f && Mathf.Abs(s.y) > 0.000001f && Mathf.Abs(s.z) > 0.000001f)
			{ canvasObject.transform.localScale = new Vector3(fitWorldScale.x / Mathf.Abs(s.x), fitWorldScale.y / Mathf.Abs(s.y), fitWorldScale.z / Mathf.Abs(s.z)); UpdateCursorRegion(); }
		}
	}

	private bool Held(Il2CppSLZ.Marrow.Hand hand)
	{
		GameObject? attached = hand?.m_CurrentAttachedGO;
		// The object counts as held when the hand's attached object is the body, lies inside it,
		// or contains it. A null hand or an empty hand gives false.
		return attached != null && (attached == Body || attached.transform.IsChildOf(Body.transform) || Body.transform.IsChildOf(attached.transform));
	}

	public void Dispose()
	{
		// Set first so that a cursor callback arriving later destroys its cursor instead of
		// attaching it.
		disposed = true;
		foreach (Sprite? sprite in icons.Values) if (sprite != null) { GameObject.Destroy(sprite.texture); GameObject.Destroy(sprite); }
		icons.Clear();
		if (cursor != null) GameObject.Destroy(cursor.gameObject);
		if (root != null) GameObject.Destroy(root);
		if (roundedSprite != null) GameObject.Destroy(roundedSprite);
		if (roundedTexture != null) GameObject.Destroy(roundedTexture);
	}
}
