/*
 * Stand-in for the game's UI: the HUD's low group with the game menu's mecha (button2) and
 * production (button5) buttons, the station, distributor and battle-base panels, the game's
 * button component with its tooltip, and the game's input flags.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class UIRoot
{
    public static UIRoot instance;
    public readonly UIGame uiGame = new UIGame();
}

public sealed class UIGameMenu
{
    public Button button2, button5;
}

public sealed class UIGame
{
    public readonly RectTransform lowGroup;
    public UIGameMenu gameMenu = new UIGameMenu();
    public readonly UIStationWindow stationWindow = new UIStationWindow();
    public readonly UIDispenserWindow dispenserWindow = new UIDispenserWindow();
    public readonly UIBattleBaseWindow battleBaseWindow = new UIBattleBaseWindow();

    // The low group sits at the bottom centre of a 1920 x 1080 screen, its menu scaled down.
    public UIGame()
    {
        lowGroup = (RectTransform)new GameObject("Low Group", typeof(RectTransform)).transform;
        lowGroup.localPosition = new Vector3(960f, 0f, 0f);
        Transform menu = new GameObject("Game Menu", typeof(RectTransform)).transform;
        menu.SetParent(lowGroup, false);
        menu.localScale = new Vector3(.8f, .8f, 1f);
        gameMenu.button2 = MenuButton("button-2 (mecha)", menu, -360f, "Mecha");
        gameMenu.button5 = MenuButton("button-5 (production)", menu, -300f, "Production");
    }

    private static Button MenuButton(string name, Transform menu, float x, string tip)
    {
        var button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButton));
        var rect = (RectTransform)button.transform;
        rect.SetParent(menu, false);
        rect.localPosition = new Vector3(x, 60f, 0f);
        rect.sizeDelta = new Vector2(48f, 48f);
        button.GetComponent<UIButton>().tips = new UIButton.TipSettings { tipTitle = tip, corner = 8, offset = new Vector2(0f, 12f), level = 1 };
        new GameObject("icon", typeof(RectTransform), typeof(Image)).transform.SetParent(rect, false);
        return button.GetComponent<Button>();
    }
}

public sealed class UIButton : MonoBehaviour, IPointerClickHandler
{
    public enum ItemTipType { Other, Item }

    public struct TipSettings
    {
        public string tipTitle, tipText;
        public int width, corner, level;
        public float delay;
        public Vector2 offset;
        public bool topLevel;
        public GameObject simpleGeneralTipPrefab;
        public ItemTipType type;
    }

    public TipSettings tips;
    public Button button;
    public GameObject eventReceiver;
    public string tipTitleFormatString, tipTextFormatString;
    public int data;
    public event Action<int> onClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (enabled && gameObject.activeInHierarchy) onClick?.Invoke(data);
    }
}

// A panel shows one facility; the host opens and closes it. Each reads its values in a
// non-public method of its own, as the game's panels do when their id changes.
public abstract class UIFacilityWindow
{
    public bool active;
    public PlanetFactory factory;
    public int id;
    public string shown = "";

    public void Open(PlanetFactory factory, int id)
    {
        this.factory = factory;
        this.id = id;
        active = true;
        Read();
    }

    public void Close() { active = false; }

    protected abstract void Read();

    protected string Power(int pcId) { return "power=" + factory.powerSystem.consumerPool[pcId].workEnergyPerTick; }
}

public sealed class UIStationWindow : UIFacilityWindow
{
    protected override void Read() { OnStationIdChange(); }

    private void OnStationIdChange()
    {
        StationComponent station = factory.transport.stationPool[id];
        shown = Power(station.pcId) + " drones=" + station.idleDroneCount + " vessels=" + station.idleShipCount;
    }
}

public sealed class UIDispenserWindow : UIFacilityWindow
{
    protected override void Read() { OnDispenserIdChange(); }

    private void OnDispenserIdChange()
    {
        DispenserComponent dispenser = factory.transport.dispenserPool[id];
        shown = Power(dispenser.pcId) + " bots=" + dispenser.idleCourierCount;
    }
}

public sealed class UIBattleBaseWindow : UIFacilityWindow
{
    protected override void Read() { OnBattleBaseIdChange(); }

    private void OnBattleBaseIdChange() { shown = Power(factory.defenseSystem.battleBases.buffer[id].pcId); }
}

public static class VFInput
{
    public static bool onGUI, onGUIOperate, inScrollView, inputing;

    // No game UI holds the pointer here, so the game's own flags are all false.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        onGUI = onGUIOperate = inScrollView = inputing = false;
    }
}
