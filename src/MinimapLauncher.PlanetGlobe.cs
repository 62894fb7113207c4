using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.LogisticsArchitect
{
    // Launcher geometric calculator
    internal static partial class LauncherLayout
    {
        // Stack toward center
        public static Vector2 Next(Vector2 previous, Vector2 last, float fallbackGap)
        {
            float directionLength = (last.x - previous.x) * (last.x - previous.x) + (last.y - previous.y) * (last.y - previous.y); // Safe sq length
            if (directionLength < 1f)
            {
                return new Vector2(last.x + fallbackGap * 0.075f, last.y - fallbackGap); // Dropdown stack
            }
            return new Vector2(last.x + Math.Abs(last.x - previous.x) * 0.25f, last.y - Math.Abs(last.y - previous.y)); // Factory tray diag
        }
    }

    // Minimap UI button logic
    internal sealed class MinimapLauncher : IDisposable
    {
        private readonly Action toggle; // Action
        private readonly Action<string> report; // Log
        private UIPlanetGlobe owner; // Parent ref
        private GameObject root; // Button object
        private RectTransform rect; // Transform
        private Image icon; // Visual
        private readonly LauncherClickGate clicks = new LauncherClickGate(); // Click filter

        // Constructor
        public MinimapLauncher(Action toggle, Action<string> report)
        {
            this.toggle = toggle; // Store action
            this.report = report; // Store report
        }

        // Logic pump
        public void Update(UIPlanetGlobe globe)
        {
            if (owner != globe || (owner != null && root == null))
            {
                Dispose(); // Owner change
                owner = globe; // Set owner
            }
            if (globe == null || globe.button3 == null || globe.button2 == null)
            {
                return; // Missing data
            }
            bool created = root == null; // First run
            if (created)
            {
                Create(globe.button3); // Clone template
            }
            if (icon != null && icon.sprite == null && LDB.items != null)
            {
                ItemProto ils = LDB.items.Select(2104); // ILS item
                if (ils != null)
                {
                    icon.sprite = ils.iconSprite; // Set atlas sprite
                }
            }
            RectTransform bottom = (RectTransform)globe.button3.transform; // Stack anchor
            RectTransform shield = (RectTransform)globe.button2.transform; // Vertical ref
            RectTransform map = globe.minimap == null ? null : globe.minimap.rectTransform; // Canvas ref
            if (map != null)
            {
                Vector2 previous = map.InverseTransformPoint(shield.TransformPoint(shield.rect.center)); // Slot 2 on canvas
                Vector2 last = map.InverseTransformPoint(bottom.TransformPoint(bottom.rect.center)); // Stack ref on canvas
                Vector2 local = LauncherLayout.Next(previous, last, bottom.rect.height + 10f); // Stack tray
                rect.position = map.TransformPoint(local); // Resync screen
            }
            else
            {
                rect.position = bottom.TransformPoint(bottom.rect.center + new Vector2((bottom.rect.height + 10f) * 0.075f, -bottom.rect.height - 10f)); // Canvas fallback
            }
            if (created)
            {
                report("Minimap button created: active=" + root.activeInHierarchy + ", position=" + rect.position + ", size=" +
                    rect.rect.size + ", parent=" + rect.parent.name + ". Using the game's ILS icon."); // Log diag
            }
        }

        // Create button object
        private void Create(Button template)
        {
            root = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false); // Clone button
            root.name = "Logistics Architect minimap button"; // Set name
            rect = root.GetComponent<RectTransform>(); // Get transform
            rect.pivot = new Vector2(0.5f, 0.5f); // Match center
            Button button = root.GetComponent<Button>(); // Get button
            button.enabled = true; // Force active
            button.interactable = true; // Set clickable
            root.transform.SetAsLastSibling(); // Set priority
            button.onClick = new Button.ButtonClickedEvent(); // New events
            button.onClick.AddListener(Click); // Wire listener
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic.transform != root.transform && graphic.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    graphic.enabled = false; // Hide internal visual
                }
            }
            UIButton tipButton = root.GetComponent<UIButton>() ?? root.AddComponent<UIButton>(); // Get tips component
            UIButton.TipSettings settings = tipButton.tips; // Retain prefab tips
            tipButton.enabled = true; // Force tips active
            tipButton.button = button; // Wire main button
            tipButton.eventReceiver = null; // Clear event
            tipButton.onClick += data => Click(); // Add local click
            tipButton.tips = new UIButton.TipSettings { tipTitle = "Logistics Architect", tipText = "Configure logistics stations.\nClick to open or close.",
                width = 260, delay = 0.35f, corner = settings.corner, offset = settings.offset,
                topLevel = settings.topLevel, level = settings.level, simpleGeneralTipPrefab = settings.simpleGeneralTipPrefab,
                type = unchecked((UIButton.ItemTipType)(-1)) }; // Customize vanilla tips
            tipButton.tipTitleFormatString = tipButton.tips.tipTitle; // Fix tip title
            tipButton.tipTextFormatString = tipButton.tips.tipText; // Fix tip text

            GameObject iconObject = new GameObject("Interstellar Logistics Station icon", typeof(RectTransform), typeof(Image)); // Create icon visual
            iconObject.transform.SetParent(root.transform, false); // Attach visual
            icon = iconObject.GetComponent<Image>(); // Get visual
            icon.preserveAspect = true; // Keep aspect
            icon.color = Color.white; // Set color
            icon.raycastTarget = true; // Receive raycasts
            RectTransform iconRect = icon.rectTransform; // Get transform
            iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(0.5f, 0.5f); // Match center
            float iconSize = Math.Min(rect.rect.width, rect.rect.height) * 0.65f; // Fit frame
            iconRect.sizeDelta = new Vector2(iconSize, iconSize); // Set size

            GameObject target = new GameObject("Launcher hit surface", typeof(RectTransform), typeof(Image)); // Overlay collider
            target.transform.SetParent(root.transform, false); // Attach collider
            Image surface = target.GetComponent<Image>(); // Get collider
            surface.color = Color.clear; // Hide visual
            surface.raycastTarget = true; // Set clickable
            RectTransform surfaceRect = surface.rectTransform; // Get transform
            surfaceRect.anchorMin = Vector2.zero; // Zero offset anchor
            surfaceRect.anchorMax = Vector2.one; // Total area
            surfaceRect.offsetMin = surfaceRect.offsetMax = Vector2.zero; // Clear offset
            root.SetActive(true); // Show button
        }

        // Open or close
        private void Click()
        {
            if (!clicks.Accept(Time.frameCount))
            {
                return; // Deduplicate click
            }
            report("Minimap launcher clicked; toggling Logistics Architect window."); // Log click
            toggle(); // Execute action
        }

        // Release resources
        public void Dispose()
        {
            if (root != null)
            {
                UnityEngine.Object.Destroy(root); // Destroy object
            }
            root = null; // Clear ref
            rect = null; // Clear ref
            icon = null; // Clear ref
            owner = null; // Clear ref
        }
    }
}
