// Stand-in for the game's own classes that the plug-in names: plain singletons, and the valuable and box flows that it patches.
using System.Runtime.CompilerServices;
using UnityEngine;

// The host sets the answers.
public static class SemiFunc
{
    public static bool multiplayer, masterClient, runIsLevel;

    public static bool IsMultiplayer() => multiplayer;
    public static bool IsMasterClient() => masterClient;
    public static bool RunIsLevel() => runIsLevel;

    internal static bool IsHost => !multiplayer || masterClient;
}

public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T instance;

    protected void Awake() => instance = (T)this;
}

public class RunManager : Singleton<RunManager> { }

public class GameDirector : Singleton<GameDirector>
{
    public enum gameState { Load, Main }

    public gameState currentState;
}

public class RoundDirector : Singleton<RoundDirector>
{
    int totalHaul;

    internal void Haul(float value) => totalHaul += (int)value;
}

public class ValuableDirector : Singleton<ValuableDirector>
{
    public List<ValuableObject> valuableList = new();
}

public class HUD : Singleton<HUD>
{
    public bool hidden;
    public GameObject hideParent;
}

public class HUDCanvas : Singleton<HUDCanvas> { }

public class ItemInfoUI : Singleton<ItemInfoUI> { }

public class CameraOverlay : Singleton<CameraOverlay> { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake() => Instance = this;
}

public class MenuPageLobby : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class PhysGrabObject : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class ValuableObject : MonoBehaviour
{
    // The game rolls it from the valuable's range; here the host gives it.
    public float rolledValue;
    float dollarValueOriginal, dollarValueCurrent;
    bool dollarValueSet;

    internal float Value => dollarValueCurrent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic() => Price(rolledValue);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetRPC(float value) => Price(value);

    // A hit lowers only the current value.
    public void Damage(float amount) => dollarValueCurrent -= amount;

    void Price(float value)
    {
        dollarValueOriginal = dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class ItemValuableBox : MonoBehaviour
{
    public enum State { Idle, Extracting }

    class AbsorbingValuable
    {
        public float valueToAdd, doneAt;
    }

    public State currentState;
    public float valueLimit = 10000f;
    float currentValue;
    List<AbsorbingValuable> activeAbsorptions = new();

    public float CurrentValue => currentValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    // A transfer completes a second after it starts; the host adds it to the balance, up to the limit, and sends the balance.
    void Update()
    {
        foreach (var transfer in activeAbsorptions.FindAll(transfer => Time.unscaledTime >= transfer.doneAt))
        {
            activeAbsorptions.Remove(transfer);
            if (SemiFunc.IsHost) UpdateValueRPC(Math.Min(valueLimit, currentValue + transfer.valueToAdd));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateValueRPC(float value) => currentValue = value;

    // The host takes the valuable off the level as its transfer starts; guests see it go by the network.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAbsorbLocal(PhysGrabObject prop)
    {
        activeAbsorptions.Add(new() { valueToAdd = prop.GetComponent<ValuableObject>().Value, doneAt = Time.unscaledTime + 1f });
        if (SemiFunc.IsHost) prop.DestroyPhysGrabObject();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerExtracting() => StateSetRPC(State.Extracting);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateSetRPC(State state) => currentState = state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelExtraction() => StateSetRPC(State.Idle);

    // The balance stays shown until the next balance update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnExtracted() => RoundDirector.instance.Haul(currentValue);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromExtractionHaulLocal() => currentState = State.Idle;

    // The balance and the running transfers are lost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ExplodeValuableBox()
    {
        currentValue = 0f;
        activeAbsorptions.Clear();
    }
}
