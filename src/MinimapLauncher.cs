/*
 * Clones the game menu's mecha button into a dimmed circular launcher that toggles the window, and
 * keeps it sized and placed beside the native buttons. Plugin calls Update every frame with the
 * current menu and its parent. Update rebuilds the clone when the menu instance changes or the
 * clone was destroyed elsewhere, then recomputes scale and position from the live buttons. Create
 * builds the GameObject tree once and owns a runtime texture and sprite that only Dispose frees.
 * Blocking tells Plugin's input postfix when the pointer is over the launcher.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuavaVex.LogisticsArchitect;

internal sealed class MinimapLauncher : IDisposable
{
    private readonly Action toggle;
    private readonly Action<string> report;
    /// <summary>
    /// The menu the current clone was built for; a different menu forces Dispose and a rebuild.
    /// </summary>
    private UIGameMenu owner;
    private GameObject root;
    private RectTransform rect;
    private Image icon;
    /// <summary>
    /// Runtime disc texture and sprite; Unity does not free these with the GameObject, so Dispose
    /// destroys them explicitly.
    /// </summary>
    private Texture2D fillTexture;
    private Sprite fillSprite;

    private readonly LauncherClickGate clicks = new LauncherClickGate();

    public MinimapLauncher(Action toggle, Action<string> report)
    {
        this.toggle = toggle;
        this.report = report;
    }

    /// <summary>
    /// Passes no camera to the hit test, which matches a screen-space overlay canvas; false
    /// whenever the clone is missing or hidden.
    /// </summary>
    public bool Blocking => root != null && root.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint(rect,
            Input.mousePosition, null);

    public void Update(UIGameMenu menu, RectTransform parent)
    {
        // A changed menu, or a clone destroyed elsewhere while the menu stayed, resets all state;
        // Dispose clears owner, so it is set again right after.
        if (owner != menu || (owner != null && root == null))
        {
            Dispose();
            owner = menu;
        }
        // Nothing is built until both native buttons and the parent exist; owner stays set, so a
        // later frame simply continues.
        if (menu == null || menu.button5 == null || menu.button2 == null ||
            parent == null)
        {
            return;
        }
        bool created = root == null;
        if (created) { Create(menu.button2, parent); }

        // Use the game's ILS icon once the item data is available.
        if (icon != null && icon.sprite == null && LDB.items != null)
        {
            // Retried each frame until a sprite is set, because the item table may still be null
            // when the clone is created.
            ItemProto ils = LDB.items.Select(2104);
            if (ils != null) { icon.sprite = ils.iconSprite; }
        }

        RectTransform mecha = menu.button2.transform as RectTransform;
        RectTransform production = menu.button5.transform as RectTransform;
        // Local scale is the mecha button's world scale over the parent's, times 0.86; for example
        // world scales 1.2 and 0.8 give 1.5 × 0.86 = 1.29.
        Vector3 mechaScale = mecha.lossyScale;
        Vector3 parentScale = parent.lossyScale;
        rect.localScale = new Vector3(
            mechaScale.x / parentScale.x * 0.86f,
            mechaScale.y / parentScale.y * 0.86f, 1f);

        // All three points are converted into the parent's local space so LauncherLayout works in
        // one coordinate system.
        Vector2 mechaPoint = parent.InverseTransformPoint(
            mecha.TransformPoint(mecha.rect.center));
        Vector2 productionPoint = parent.InverseTransformPoint(
            production.TransformPoint(production.rect.center));
        Vector2 topPoint = parent.InverseTransformPoint(
            production.TransformPoint(production.rect.center +
                Vector2.up * production.rect.height * 0.5f));
        // Doubling the centre-to-top distance gives the production button's full height in parent
        // units, passed as the native height; the launcher's own height uses its just-set local
        // scale.
        float nativeHeight = Mathf.Abs(topPoint.y - productionPoint.y) * 2f;
        rect.position = parent.TransformPoint(
            LauncherLayout.Position(mechaPoint, productionPoint, nativeHeight,
                rect.rect.height * rect.localScale.y));
        // The launcher shows and hides with the mecha button.
        root.SetActive(menu.button2.gameObject.activeInHierarchy);
        if (created)
        {
            report($"HUD button created above the construction side of the menu: position={rect.position}, scale=0.86. Using the unchanged game ILS icon.");
        }
    }

    private void Create(Button template, RectTransform parent)
    {
        // Cloning with worldPositionStays false keeps the template's local layout under the new
        // parent, along with all its children and components.
        root = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        root.name = "Logistics Architect HUD button";
        rect = root.GetComponent<RectTransform>();
        // A centred pivot makes rect.position the button's centre, which is what LauncherLayout
        // computes.
        rect.pivot = new Vector2(.5f, .5f);

        Button button = root.GetComponent<Button>();
        button.enabled = true;
        // A disabled Selectable cannot dispatch a pointer click.
        button.interactable = true;
        // Last sibling draws the clone over the other children of the parent.
        root.transform.SetAsLastSibling();
        // Drop the template's click subscriptions so the clone only toggles
        // this window.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(Click);

        // Dark circular face behind the clone's own graphics.
        GameObject fill = new GameObject("Dark button face",
            typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(root.transform, false);
        fill.transform.SetAsFirstSibling();

        // A 64x64 disc: pixel centres map to -1..1, and pixels inside the unit circle get alpha
        // 230, the rest 0. Pixel (0,0) maps to about (-0.98, -0.98), sum 1.94, so it is
        // transparent, while (32,32) is filled.
        fillTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                double nx = (x + .5) / 32.0 - 1.0;
                double ny = (y + .5) / 32.0 - 1.0;
                pixels[y * 64 + x] = new Color32(8, 20, 28,
                    nx * nx + ny * ny <= 1.0 ? (byte)230 : (byte)0);
            }
        }
        fillTexture.SetPixels32(pixels);
        // No mipmaps, and the CPU copy is released, since the pixels are never read again.
        fillTexture.Apply(false, true);
        fillSprite = Sprite.Create(fillTexture,
            new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
        Image fillImage = fill.GetComponent<Image>();
        fillImage.sprite = fillSprite;
        fillImage.color = Color.white;
        fillImage.raycastTarget = true;
        RectTransform fillRect = fillImage.rectTransform;
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        // Inset 2 units on every side so the face sits just inside the clone's edges.
        fillRect.offsetMin = new Vector2(2f, 2f);
        fillRect.offsetMax = new Vector2(-2f, -2f);

        // Dim the clone's own graphics and hide the template's icon.
        foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
        {
            if (graphic != fillImage)
            {
                Color c = graphic.color; c.a *= .65f; graphic.color = c;
            }
            if (graphic.transform != root.transform &&
                graphic.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                graphic.enabled = false;
            }
        }

        // Keep the game's UIButton active; it supplies the tooltip.
        UIButton tooltip = root.GetComponent<UIButton>() ?? root.AddComponent<UIButton>();
        // Copying corner, offset, level and prefab from the native tip keeps its placement, so
        // only the title, text, width and delay differ.
        UIButton.TipSettings nativeTip = tooltip.tips;
        tooltip.enabled = true;
        tooltip.button = button;
        // The receiver is cleared and onClick routed to Click, so the Button and the UIButton both
        // reach the same gate.
        tooltip.eventReceiver = null;
        tooltip.onClick += _ => Click();
        tooltip.tips = new UIButton.TipSettings
        {
            tipTitle = "Logistics Architect",
            tipText = "Configure logistics stations.\nClick to open or close.",
            width = 260, delay = .35f, corner = nativeTip.corner,
            offset = nativeTip.offset, topLevel = nativeTip.topLevel,
            level = nativeTip.level,
            simpleGeneralTipPrefab = nativeTip.simpleGeneralTipPrefab,
            type = (UIButton.ItemTipType)(-1)
        };
        tooltip.tipTitleFormatString = tooltip.tips.tipTitle;
        tooltip.tipTextFormatString = tooltip.tips.tipText;

        GameObject iconObject = new GameObject("Interstellar Logistics Station icon", typeof(RectTransform), typeof(Image));
        iconObject.transform.SetParent(root.transform, false);
        icon = iconObject.GetComponent<Image>();
        icon.preserveAspect = true;
        icon.color = Color.white;
        icon.raycastTarget = true;
        RectTransform iconRect = icon.rectTransform;
        iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(.5f, .5f);
        // Sized from the clone's unscaled rect: 82% of its shorter side, centred.
        float bounds = Mathf.Min(rect.rect.width, rect.rect.height);
        iconRect.sizeDelta = new Vector2(bounds * .82f, bounds * .82f);

        // Transparent hit target over the whole HUD button.
        GameObject hitSurface = new GameObject("Launcher hit surface",
            typeof(RectTransform), typeof(Image));
        // Added last, so it is the topmost child and takes raycasts over the icon and face; Unity
        // passes the click up to the root's Button and UIButton.
        hitSurface.transform.SetParent(root.transform, false);
        Image frontHit = hitSurface.GetComponent<Image>();
        frontHit.color = Color.clear;
        frontHit.raycastTarget = true;
        RectTransform hitRect = frontHit.rectTransform;
        hitRect.anchorMin = Vector2.zero;
        hitRect.anchorMax = Vector2.one;
        hitRect.offsetMin = hitRect.offsetMax = Vector2.zero;
        root.SetActive(true);
    }

    private void Click()
    {
        // Both the Button listener and the UIButton handler call Click; it toggles only when the
        // gate accepts the current frame number.
        if (!clicks.Accept(Time.frameCount)) { return; }
        report("HUD launcher clicked; toggling Logistics Architect window.");
        toggle();
    }

    public void Dispose()
    {
        // Object.Destroy is deferred to the end of the frame, but the fields are cleared now, so
        // the next Update builds a fresh clone rather than touching the dying one.
        if (root != null) { UnityEngine.Object.Destroy(root); }
        if (fillSprite != null) { UnityEngine.Object.Destroy(fillSprite); }
        if (fillTexture != null) { UnityEngine.Object.Destroy(fillTexture); }
        fillSprite = null; fillTexture = null; root = null; rect = null;
        icon = null;
        owner = null;
    }
}
