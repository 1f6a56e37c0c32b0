// The host: plays the plug-in loader and the game around the stand-ins. It starts the plug-ins the
// way the loader does, boots a world in the game's order, steps the frame loop and does what a
// player does (place, look at, interact, use an item, press keys, answer the text box, sit).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public class GameHost
{
    public const float FrameTime = 0.02f;
    public static List<BaseUnityPlugin> Plugins { get; private set; }

    public Player Player { get; private set; }
    public ZNetScene Scene { get; private set; }
    public ObjectDB ObjectDB { get; private set; }
    /// <summary>The object the player looks at; its hover text is read every frame as the game does.</summary>
    public GameObject Hovered { get; set; }
    public string HoverText { get; private set; }

    /// <summary>The loader: starts the plug-ins of the assemblies once per process; config files go to configPath.</summary>
    public static List<BaseUnityPlugin> StartLoader(string configPath, params Assembly[] pluginAssemblies)
    {
        if (Plugins != null) return Plugins;
        Paths.ConfigPath = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Plugins = Chainloader.Start(pluginAssemblies);
        Object.DontDestroyOnLoad(Chainloader.ManagerObject);
        return Plugins;
    }

    /// <summary>Loads a world in the game's order: start screen, language, sound, item database,
    /// network scene, the registration event, then the network and the local player.</summary>
    public static GameHost LoadWorld(string language = "English", Vector3 playerPosition = default)
    {
        Engine.LoadScene();
        var host = new GameHost();
        Localization.instance = new Localization(language);
        new GameObject("FejdStartup").AddComponent<FejdStartup>().SetupGui();
        Localization.instance.SetupLanguage(language);
        new GameObject("AudioMan").AddComponent<AudioMan>();

        var db = new GameObject("ObjectDB");
        db.SetActive(false);
        host.ObjectDB = db.AddComponent<ObjectDB>();
        host.ObjectDB.m_items = new List<GameObject>(GameContent.Items);
        host.ObjectDB.m_recipes = new List<Recipe>(GameContent.Recipes);
        db.SetActive(true);

        var sceneObject = new GameObject("_NetScene");
        sceneObject.SetActive(false);
        host.Scene = sceneObject.AddComponent<ZNetScene>();
        host.Scene.m_prefabs = new List<GameObject>(GameContent.Prefabs.Concat(GameContent.Items));
        sceneObject.SetActive(true);
        PrefabManager.Instance.OnZNetSceneAwake(host.Scene);

        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("TextInput").AddComponent<TextInput>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("GameCamera").AddComponent<GameCamera>();

        var playerObject = new GameObject("Player");
        playerObject.SetActive(false);
        playerObject.layer = LayerMask.NameToLayer("character");
        playerObject.transform.position = playerPosition;
        playerObject.AddComponent<ZNetView>();
        Rigidbody body = playerObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        var capsule = playerObject.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        host.Player = playerObject.AddComponent<Player>();
        host.Player.m_name = "Player";
        playerObject.SetActive(true);
        Player.m_localPlayer = host.Player;
        host.Step();
        Debug.Log("[Host] World loaded");
        return host;
    }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            if (Hovered != null) HoverText = Hover(Hovered);
            Engine.Step(FrameTime);
        }
    }
    public void StepSeconds(float seconds) => Step(Mathf.CeilToInt(seconds / FrameTime));

    /// <summary>Places a registered prefab as the player builds it: a new network object, owned here.</summary>
    public GameObject Place(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = Scene.GetPrefab(prefabName);
        if (prefab == null) throw new KeyNotFoundException("No prefab " + prefabName);
        GameObject go = Object.Instantiate(prefab, position, rotation);
        go.GetComponent<Piece>()?.SetCreator(Player.GetPlayerID());
        return go;
    }
    public GameObject Place(string prefabName, Vector3 position) => Place(prefabName, position, Quaternion.identity);

    public string Hover(GameObject target) => Player.FindHoverable(target)?.GetHoverText();

    /// <summary>The use key on the object; alt is the game's alt key (Left Shift) held.</summary>
    public bool Interact(GameObject target, bool hold = false)
    {
        Hovered = target;
        Interactable interactable = Player.FindInteractable(target);
        return interactable != null && interactable.Interact(Player, hold, Input.GetKey(KeyCode.LeftShift));
    }

    public bool UseItem(GameObject target, ItemDrop.ItemData item)
    {
        Hovered = target;
        Interactable interactable = Player.FindInteractable(target);
        return interactable != null && interactable.UseItem(Player, item);
    }

    /// <summary>Puts items in the player's inventory and returns the stack they went to.</summary>
    public ItemDrop.ItemData Give(string itemName, int amount = 1)
    {
        GameObject prefab = ObjectDB.GetItemPrefab(itemName);
        if (prefab == null) throw new KeyNotFoundException("No item " + itemName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        Player.GetInventory().AddItem(item);
        return Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == prefab);
    }

    /// <summary>Closes the open container's window, as the inventory screen does: it is no longer in use.</summary>
    public void CloseContainer() { Container.s_openContainer?.SetInUse(false); Container.s_openContainer = null; }

    public void Hold(KeyCode key) => Input.SetKey(key, true);
    public void Release(KeyCode key) => Input.SetKey(key, false);
    /// <summary>Presses and releases keys within one frame (a key chord such as Alt+E holds the modifier first).</summary>
    public void Press(KeyCode key) { Input.SetKey(key, true); Step(); Input.SetKey(key, false); }

    /// <summary>The text box's OK: the receiver that asked gets the text.</summary>
    public void AnswerText(string text) => TextInput.instance.Submit(text);

    public string LastMessage => Player.LastMessage;
}
