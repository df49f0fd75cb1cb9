/*
 * Stand-in of the game's menu: a pause menu of groups ("Main Menu Group" with its rows, "Settings
 * Menu Group" with a keyboard toggle) whose items link up and down, open the group that they lead
 * to, and take the keys while the menu is open. Selecting a group opens it at its first item.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public static bool isActive;
    MenuGroup[] subGroups;
    PDSelectable[] selectables;
    GameObject menuGroup;

    internal static void Build()
    {
        var go = new GameObject("Pause Menu", typeof(RectTransform));
        go.AddComponent<Canvas>().sortingOrder = 10;
        var root = Node("Menu Group", go.transform);
        var main = Group("Main Menu Group", root.transform);
        var settings = Group("Settings Menu Group", root.transform);
        Item<SelectMenuItem>("Resume", main.transform, "RESUME");
        Item<SelectMenuItem>("Setings (PC only)", main.transform, "SETTINGS").nextMenu = settings;
        var toggle = Item<SelectMenuItem>("Keyboard (PC only)", settings.transform, "KEYBOARD");
        toggle.gameObject.AddComponent<UIMenuToggle>();
        Node("Pivot", toggle.transform);
        instance = go.AddComponent<MenuManager>();
        instance.menuGroup = root;
        instance.subGroups = go.GetComponentsInChildren<MenuGroup>(true);
        instance.selectables = go.GetComponentsInChildren<PDSelectable>(true);
        foreach (var g in instance.subGroups) g.Relink();
        CloseAll();
    }

    static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static GameObject Group(string name, Transform parent)
    {
        var go = Node(name, parent);
        go.AddComponent<MenuGroup>();
        return go;
    }

    static T Item<T>(string name, Transform parent, string label) where T : UIMenuItem
    {
        var go = Node(name, parent);
        var item = go.AddComponent<T>();
        var text = Node("Text", go.transform);
        text.AddComponent<Text>().text = label;
        item.transitions = new[] { text.AddComponent<MenuTransition>() };
        return item;
    }

    /// <summary>Opens the pause menu at its main group; the game pauses.</summary>
    public static void Open()
    {
        isActive = true;
        instance.menuGroup.SetActive(true);
        var gm = GameManager.instance;
        if (gm && GameManager.IsPlaying()) { gm.isPaused = true; gm.UpdateTimeScale(); }
        instance.Show(instance.subGroups.First(g => g.name == "Main Menu Group"));
    }

    public static void CloseAll()
    {
        isActive = false;
        foreach (var g in instance.subGroups) if (g) g.Hide();
        instance.menuGroup.SetActive(false);
        EventSystem.current?.SetSelectedGameObject(null);
    }

    internal void Show(MenuGroup group)
    {
        foreach (var g in subGroups) if (g && g != group) g.Hide();
        group.Show();
    }

    void Update()
    {
        var es = EventSystem.current;
        if (!isActive || es == null) return;
        GameObject sel = es.currentSelectedGameObject;
        var group = sel ? sel.GetComponent<MenuGroup>() : null;
        if (group && group.IsHidden()) { Show(group); sel = es.currentSelectedGameObject; }
        var item = sel ? sel.GetComponent<UIMenuItem>() : null;
        if (!item) return;
        var data = new MenuInputModule.NavigationEventData(es);
        if (Input.GetKeyDown(KeyCode.UpArrow)) { data.direction = MoveDirection.Up; item.OnMove(data); }
        else if (Input.GetKeyDown(KeyCode.DownArrow)) { data.direction = MoveDirection.Down; item.OnMove(data); }
        else if (Input.GetKeyDown(KeyCode.LeftArrow)) { data.direction = MoveDirection.Left; item.OnMove(data); }
        else if (Input.GetKeyDown(KeyCode.RightArrow)) { data.direction = MoveDirection.Right; item.OnMove(data); }
        else if (Input.GetKeyDown(KeyCode.Return)) item.OnSubmit(new BaseEventData(es));
        else if (Input.GetKeyDown(KeyCode.Escape)) item.Select(item.navigation.cancelMenu);
        item.OnUpdateMenu(new BaseEventData(es));
    }
}

public class MenuGroup : MonoBehaviour
{
    public bool isVisible;
    List<UIMenuItem> items = new List<UIMenuItem>();

    public bool IsHidden() => !isVisible;
    public void Hide() { isVisible = false; gameObject.SetActive(false); }

    public void Show()
    {
        isVisible = true;
        gameObject.SetActive(true);
        Relink();
        if (items.Count > 0) EventSystem.current?.SetSelectedGameObject(items[0].gameObject);
    }

    internal void Relink() { UpdateMenuItems(); UpdateNavigation(); }

    void UpdateMenuItems() =>
        items = GetComponentsInChildren<UIMenuItem>(true).Where(i => i.gameObject.activeSelf && i.transform.parent == transform).ToList();

    void UpdateNavigation()
    {
        for (int i = 0; i < items.Count; i++)
        {
            items[i].navigation.up = items[(i + items.Count - 1) % items.Count];
            items[i].navigation.down = items[(i + 1) % items.Count];
        }
    }
}

public class PDSelectable : MonoBehaviour
{
    PDSelectable parent;

    /// <summary>Selects another item, opening its group first.</summary>
    public void Select(PDSelectable s)
    {
        if (!s) { MenuManager.CloseAll(); return; }
        var group = s.GetComponentInParent<MenuGroup>();
        if (group && group.IsHidden()) MenuManager.instance.Show(group);
        EventSystem.current?.SetSelectedGameObject(s.gameObject);
    }
}

public class UIMenuItem : PDSelectable
{
    public enum TransitionState { Normal, Highlighted }
    public struct Navigation { public PDSelectable up, down, cancelMenu; }

    public Navigation navigation;
    public MenuTransition[] transitions = new MenuTransition[0];
    public MenuGroup menuGroup { get; private set; }

    void Awake() { if (!menuGroup) menuGroup = GetComponentInParent<MenuGroup>(); }

    public virtual void OnSubmit(BaseEventData eventData) { }

    public virtual void OnMove(MenuInputModule.NavigationEventData eventData)
    {
        if (eventData.used) return;
        var to = eventData.direction == MoveDirection.Up ? navigation.up : eventData.direction == MoveDirection.Down ? navigation.down : null;
        if (to) { Select(to); eventData.Use(); }
    }

    public virtual void OnUpdateMenu(BaseEventData eventData) { }
}

public class SelectMenuItem : UIMenuItem
{
    public GameObject nextMenu;

    public override void OnSubmit(BaseEventData eventData)
    {
        if (name == "Resume") { GameManager.Resume(); MenuManager.CloseAll(); return; }
        var group = nextMenu ? nextMenu.GetComponent<MenuGroup>() : null;
        if (group) MenuManager.instance.Show(group);
    }
}

public class UIMenuToggle : MonoBehaviour
{
}

/// <summary>Shows an item highlighted or not: the label gets a marker.</summary>
public class MenuTransition : MonoBehaviour
{
    public void DoTransition(UIMenuItem.TransitionState state, bool instant)
    {
        var t = GetComponent<Text>();
        if (t) t.color = state == UIMenuItem.TransitionState.Highlighted ? new Color(1f, 0.8f, 0.3f) : Color.white;
    }
}

public class MenuInputModule : MonoBehaviour
{
    public class NavigationEventData : BaseEventData
    {
        public MoveDirection direction;
        public NavigationEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
}
