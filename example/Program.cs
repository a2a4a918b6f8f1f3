// The host's part: the mod loader loads the plug-in, then the game shows its menus and plays one level.
using System.Reflection;
using MiteVik.MapMoneyCounter;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

var plugin = Host.Load();
EngineLoop.Step();
Console.WriteLine("Menu shows: " + string.Join(", ", EngineLoop.drawn.Select(drawn => drawn.Text)));

var lobby = new GameObject("Lobby Page", typeof(MenuPageLobby));
EngineLoop.Step();
EngineLoop.click = "FEEDBACK ON DISCORD";
EngineLoop.Step();
Console.WriteLine("Lobby link opened: " + Application.openedUrl);
UnityEngine.Object.Destroy(lobby);

Host.StartLevel();
var gem = Host.Valuable(1500.7f);
var vase = Host.Valuable(2000f);
var clock = Host.Valuable(850f);
var box = Host.Box(0f);
Show("level start");
vase.Damage(400f);
Show("vase hit for 400");
box.StartAbsorbLocal(clock.GetComponent<PhysGrabObject>());
Show("clock into box");
Show("transfer done", 1f);
box.TriggerExtracting();
box.OnExtracted();
Show("box extracted");
gem.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
Show("gem destroyed");

UnityEngine.Object.Destroy(plugin.gameObject);
EngineLoop.Step();
Console.WriteLine("After unloading, the row is " + (Host.Row ? "still there" : "gone"));

void Show(string what, float seconds = 0.25f)
{
    EngineLoop.Step(seconds);
    Console.WriteLine($"{what,-18}{Host.Row.GetParsedText()}");
}

public static class Host
{
    // The mod loader adds each plug-in to its manager object.
    public static Plugin Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // The game's objects on a generated level in the Main state, with the HUD shown and a lens
    // distortion on the HUD camera.
    public static void StartLevel()
    {
        SemiFunc.runIsLevel = true;
        new GameObject("Run", typeof(RunManager), typeof(GameDirector), typeof(RoundDirector), typeof(ValuableDirector))
            .GetComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        Generate();
        new GameObject("HUD", typeof(HUD)).GetComponent<HUD>().hideParent = new("HUD Parent");
        new GameObject("HUD Canvas", typeof(RectTransform), typeof(HUDCanvas));
        new GameObject("Item Info", typeof(TextMeshProUGUI), typeof(ItemInfoUI)).GetComponent<TextMeshProUGUI>().font = new();
        var overlay = new GameObject("Camera Overlay", typeof(Camera), typeof(PostProcessLayer), typeof(CameraOverlay));
        // The canvas is 1920 by 1080 units around its centre.
        overlay.GetComponent<Camera>().projectionMatrix = Matrix4x4.Scale(new(1f / 960f, 1f / 540f, 1f));
        var lens = new LensDistortion { enabled = { value = true }, intensity = { value = 20f } };
        overlay.GetComponent<PostProcessLayer>().settings[typeof(LensDistortion)] = lens;
    }

    public static void Generate() =>
        new GameObject("Level", typeof(LevelGenerator)).GetComponent<LevelGenerator>().Generated = true;

    // A valuable as the game spawns it: priced from its roll and listed by the director.
    public static ValuableObject Valuable(float value)
    {
        var valuable = new GameObject("Valuable", typeof(PhysGrabObject), typeof(ValuableObject)).GetComponent<ValuableObject>();
        valuable.rolledValue = value;
        valuable.DollarValueSetLogic();
        ValuableDirector.instance.valuableList.Add(valuable);
        return valuable;
    }

    public static ItemValuableBox Box(float balance)
    {
        var box = new GameObject("Valuable Box", typeof(PhysGrabObject), typeof(ItemValuableBox)).GetComponent<ItemValuableBox>();
        Rpc(box, "UpdateValueRPC", balance);
        return box;
    }

    // The network calls RPC methods by name, private ones too.
    public static void Rpc(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

    public static TextMeshProUGUI Row => HUDCanvas.instance.GetComponentInChildren<TextMeshProUGUI>(true);
}
