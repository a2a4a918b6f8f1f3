/*
 * Tracks how much loot value is on the current level and draws it as one text row on the game HUD.
 * Harmony postfixes on valuable, box and prop methods feed a shared static LootTracker. The
 * tracker keeps instance ids of priced valuables and boxes, a running total of value introduced,
 * and per-box extraction, payout and guest absorption adjustments. Every 0.2 s of unscaled time,
 * LateUpdate asks Snapshot for remaining, extracted and lost value, and MoneyHud rebuilds its text
 * only when these change. Each frame MoneyHud also bends the text mesh to follow the camera's lens
 * distortion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MiteVik.HeldItemHud;
using MiteVik.Startup;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace MiteVik.MapMoneyCounter;

/// <summary>
/// All ids are GameObject instance ids, and one id keys every table, so Remove can clear all state
/// for a prop from that single id. The introduced total only grows while the same level stays
/// active.
/// </summary>
internal sealed class LootTracker
{
    // Guests do not run the host's absorption bookkeeping, so a rise in the guest's loss
    // is held back for a moment; a sustained drop is still shown.
    const float GuestLossGraceSeconds = 0.45f;

    /// <summary>
    /// Compared by reference in EnterMission; a different object resets all tracking.
    /// </summary>
    LevelGenerator level;
    /// <summary>
    /// Whole-dollar sum of the starting value of every valuable and box first seen this level; loss
    /// is derived from it.
    /// </summary>
    long introduced;
    /// <summary>
    /// Set after Snapshot's first sweep of existing valuables and boxes, so items priced before any
    /// hook ran still count; Register's duplicate checks stop the sweep from counting anything
    /// twice.
    /// </summary>
    bool seeded;
    (long Remaining, long Extracted, long Lost)? lastGuestSnapshot;
    /// <summary>
    /// Earliest unscaled time at which a higher guest loss may be shown; infinity means no rise is
    /// pending.
    /// </summary>
    float showGuestLossAt = float.PositiveInfinity;

    /// <summary>
    /// True only for a multiplayer client that is not the master client.
    /// </summary>
    internal static bool IsGuest => SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient();

    /// <summary>
    /// The starting value feeds introduced, the live value feeds remaining, and the priced flag
    /// keeps unpriced valuables from registering with no value.
    /// </summary>
    readonly AccessTools.FieldRef<ValuableObject, float> original =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    readonly AccessTools.FieldRef<ValuableObject, float> current =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    readonly AccessTools.FieldRef<ValuableObject, bool> priced =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
    /// <summary>
    /// The game's haul total is reported as the extracted amount.
    /// </summary>
    readonly AccessTools.FieldRef<RoundDirector, int> extracted =
        AccessTools.FieldRefAccess<RoundDirector, int>("totalHaul");
    /// <summary>
    /// A missing field throws during construction, which makes Plugin.Awake fail and leaves the
    /// counter off instead of reading the wrong data.
    /// </summary>
    readonly FieldInfo absorptions = AccessTools.DeclaredField(typeof(ItemValuableBox), "activeAbsorptions")
        ?? throw new MissingFieldException(nameof(ItemValuableBox), "activeAbsorptions");
    readonly FieldInfo absorptionValue = AccessTools.DeclaredField(AccessTools.Inner(typeof(ItemValuableBox), "AbsorbingValuable")
        ?? throw new MissingMemberException(nameof(ItemValuableBox), "AbsorbingValuable"), "valueToAdd")
        ?? throw new MissingFieldException("AbsorbingValuable", "valueToAdd");
    /// <summary>
    /// Valuables still counted on their own; an entry leaves when its prop is destroyed, when the
    /// object vanishes, or when a guest sees it absorbed into a box.
    /// </summary>
    readonly Dictionary<int, ValuableObject> loose = new();
    readonly Dictionary<int, ItemValuableBox> boxes = new();
    /// <summary>
    /// Ids stay here after removal, so a valuable priced by both the logic call and the RPC adds to
    /// introduced only once.
    /// </summary>
    readonly HashSet<int> counted = new();
    /// <summary>
    /// Destroyed or vanished boxes; Register refuses these ids so a late Start or the seed sweep
    /// cannot add their value again.
    /// </summary>
    readonly HashSet<int> retiredBoxes = new();
    /// <summary>
    /// The box balance when it was queued; Snapshot shows the larger of this and the live balance
    /// until payout.
    /// </summary>
    readonly Dictionary<int, float> queuedForExtraction = new();
    /// <summary>
    /// Balance still shown on a box after it was paid out; Snapshot subtracts it from the live
    /// value.
    /// </summary>
    readonly Dictionary<int, float> paidBoxBalances = new();
    // Guest local-only value moved from one counted prop into one counted box. The value is
    // removed when its gradual transfer finishes or is interrupted.
    readonly Dictionary<int, (float PreviousBalance, float Amount)> guestAbsorptions = new();
    /// <summary>
    /// Scratch list, so dictionaries are not changed while they are enumerated.
    /// </summary>
    readonly List<int> vanished = new();

    // Resets all tracking whenever the active level changes; returns whether a level is active.
    internal bool EnterMission()
    {
        // Unity's bool conversion treats destroyed objects as false; a level is active only while
        // a run is on a level scene.
        var nextLevel = RunManager.instance
            && LevelGenerator.Instance
            && SemiFunc.RunIsLevel()
            ? LevelGenerator.Instance
            : null;

        // The same object, or null twice, keeps all state; the return value still reads a
        // destroyed level as inactive.
        if (ReferenceEquals(level, nextLevel))
            return level;

        level = nextLevel;
        introduced = 0;
        seeded = false;
        loose.Clear();
        boxes.Clear();
        counted.Clear();
        retiredBoxes.Clear();
        queuedForExtraction.Clear();
        paidBoxBalances.Clear();
        guestAbsorptions.Clear();
        lastGuestSnapshot = null;
        showGuestLossAt = float.PositiveInfinity;
        return level;
    }

    internal void Register(ValuableObject valuable)
    {
        if (!EnterMission()) return;
        if (!valuable || !priced(valuable)) return;

        var id = valuable.gameObject.GetInstanceID();
        // Duplicates stop here. Example: a value of 1500.7 adds 1500 to introduced.
        if (!counted.Add(id)) return;

        introduced += Dollars(original(valuable));
        loose[id] = valuable;
    }

    internal void Register(ItemValuableBox box)
    {
        if (!EnterMission()) return;
        if (!box) return;

        var id = box.gameObject.GetInstanceID();
        // A box adds its balance at first sight; later balance changes reach remaining only
        // through Snapshot.
        if (retiredBoxes.Contains(id) || !boxes.TryAdd(id, box)) return;

        introduced += Dollars(box.CurrentValue);
    }

    internal void QueueBox(ItemValuableBox box, bool queued)
    {
        // Registering first means a box the tracker never saw still enters introduced before it is
        // queued.
        Register(box);
        if (!level || !box) return;

        var id = box.gameObject.GetInstanceID();
        // TryAdd keeps the first queued value if the box is queued again.
        if (queued && boxes.ContainsKey(id)) queuedForExtraction.TryAdd(id, box.CurrentValue);
        else queuedForExtraction.Remove(id);
    }

    // Moves a guest's absorbed prop value from the loose list onto the box until the box's
    // confirmed balance catches up.
    internal void TrackGuestAbsorption(ItemValuableBox box, PhysGrabObject prop)
    {
        if (!EnterMission() || !box || !prop) return;
        var valuable = prop.GetComponent<ValuableObject>();
        if (!valuable) return;

        // Both are registered so the prop's value is in introduced before it leaves loose; a prop
        // that was not loose changes nothing.
        Register(valuable);
        Register(box);
        if (!loose.Remove(prop.gameObject.GetInstanceID())) return;

        var id = box.gameObject.GetInstanceID();
        guestAbsorptions.TryGetValue(id, out var active);
        // When no transfer is active the default entry is (0, 0); several props absorbed into one
        // box add up their amounts, while the previous balance becomes the current one.
        guestAbsorptions[id] = (box.CurrentValue, active.Amount + current(valuable));
    }

    // Called when a prop is destroyed.
    internal void Remove(PhysGrabObject prop)
    {
        // A removed box id is retired, so it can never be registered again.
        if (!level || !prop) return;

        var id = prop.gameObject.GetInstanceID();

        loose.Remove(id);
        if (boxes.Remove(id)) retiredBoxes.Add(id);
        queuedForExtraction.Remove(id);
        paidBoxBalances.Remove(id);
        guestAbsorptions.Remove(id);
    }

    // Remembers the balance a queued box still shows once it has been paid out, so that
    // balance is not counted as remaining loot.
    internal void SettleBox(ItemValuableBox box)
    {
        if (!level || !box) return;

        var id = box.gameObject.GetInstanceID();
        // Only a box that was queued records a leftover, and a zero balance records nothing.
        if (queuedForExtraction.Remove(id) && box.CurrentValue > 0f)
            paidBoxBalances[id] = box.CurrentValue;
    }

    internal void BoxBalanceChanged(ItemValuableBox box)
    {
        if (!level || !box) return;
        var id = box.gameObject.GetInstanceID();
        var balance = box.CurrentValue;
        // Once the balance reaches zero, the paid offset no longer applies.
        if (balance <= 0) paidBoxBalances.Remove(id);

        if (!guestAbsorptions.TryGetValue(id, out var absorption)) return;

        // Example: the box holds 200 and a 300 prop is absorbed, giving (200, 300). An update to
        // 350 is an increase of 150, leaving (350, 150). An update to 500 raises it by another
        // 150, which is at least the amount left, so the entry is removed.
        var increase = balance - absorption.PreviousBalance;
        // Any change that is not a partial increase from the observed balance means the transfer
        // finished, was interrupted or was reset. Reaching the box limit also ends the transfer.
        if (increase < 0 || increase >= absorption.Amount || balance >= box.valueLimit) {
            guestAbsorptions.Remove(id);
            return;
        }
        guestAbsorptions[id] = (balance, absorption.Amount - increase);
    }

    /// <summary>
    /// Only the adjustments are cleared; the box stays in boxes, so its live balance and whether it
    /// is active still decide what Snapshot counts.
    /// </summary>
    internal void BoxExploded(ItemValuableBox box)
    {
        if (!level || !box) return;
        var id = box.gameObject.GetInstanceID();
        queuedForExtraction.Remove(id);
        paidBoxBalances.Remove(id);
        guestAbsorptions.Remove(id);
    }

    /// <summary>
    /// Returns whole-dollar remaining value, the round's haul, and the loss derived from both;
    /// guests get a held-back version of these totals.
    /// </summary>
    internal (long Remaining, long Extracted, long Lost) Snapshot(RoundDirector round)
    {
        if (!seeded)
        {
            if (ValuableDirector.instance)
                foreach (var valuable in ValuableDirector.instance.valuableList)
                    if (valuable) Register(valuable);

            foreach (var box in UnityEngine.Object.FindObjectsByType<ItemValuableBox>(FindObjectsSortMode.None))
                Register(box);
            seeded = true;
        }

        // Loose valuables and boxes carry the game's current balances. The host adds the value
        // of running absorptions; guests add their locally tracked absorptions instead.
        var guest = IsGuest;
        long remaining = 0;

        // Destroyed valuables are dropped, so their value stops counting as remaining and shows up
        // as loss.
        foreach (var (id, valuable) in loose)
        {
            if (valuable) remaining += Dollars(current(valuable));
            else vanished.Add(id);
        }
        foreach (var id in vanished) loose.Remove(id);
        vanished.Clear();

        foreach (var (id, box) in boxes)
        {
            if (!box)
            {
                vanished.Add(id);
                continue;
            }

            // Inactive boxes are skipped for this pass but stay tracked.
            if (!box.gameObject.activeInHierarchy) continue;

            var value = box.CurrentValue;
            // Example: queued at 800 with a live balance of 0 counts 800; after payout with 100
            // left, paid is 100 and the box counts max(0, 100 - 100) = 0.
            if (queuedForExtraction.TryGetValue(id, out var queued)) value = Math.Max(value, queued);
            if (paidBoxBalances.TryGetValue(id, out var paid)) value = Math.Max(0f, value - paid);
            if (guest) {
                if (guestAbsorptions.TryGetValue(id, out var absorption))
                    // The transfer is clamped to the box's remaining capacity.
                    value += Math.Min(absorption.Amount, Math.Max(0f, box.valueLimit - box.CurrentValue));
            }
            else
            {
                // The host reads the box's private list of running transfers and adds each entry's
                // valueToAdd; null entries and values that are not floats are skipped.
                if (absorptions.GetValue(box) is IList transfers)
                    foreach (var transfer in transfers)
                        if (transfer is not null && absorptionValue.GetValue(transfer) is float addition)
                            value += addition;
            }
            // Each box is truncated to whole dollars after all of its adjustments.
            remaining += Dollars(value);
        }

        foreach (var id in vanished)
        {
            boxes.Remove(id);
            queuedForExtraction.Remove(id);
            paidBoxBalances.Remove(id);
            guestAbsorptions.Remove(id);
            retiredBoxes.Add(id);
        }
        vanished.Clear();

        // Extracted comes from the round director, not from the tracked boxes.
        var cashed = extracted(round);
        var snapshot = (remaining, cashed, CalculateLoss(introduced, remaining, cashed));
        return guest ? SettleGuestSnapshot(snapshot, Time.unscaledTime) : snapshot;
    }

    (long Remaining, long Extracted, long Lost) SettleGuestSnapshot(
        (long Remaining, long Extracted, long Lost) totals, float now)
    {
        // A rise in loss returns the previous snapshot until the grace time ends. Math.Min keeps
        // the first deadline, so further rises cannot extend it. Example: a rise at t = 10 is
        // shown from t = 10.45. If loss falls back before then, the totals show at once and the
        // deadline clears.
        if (lastGuestSnapshot is { } previous && totals.Lost > previous.Lost) {
            showGuestLossAt = Math.Min(showGuestLossAt, now + GuestLossGraceSeconds);

            if (now < showGuestLossAt) return previous;
        }

        lastGuestSnapshot = totals;
        showGuestLossAt = float.PositiveInfinity;
        return totals;
    }

    /// <summary>
    /// Example: introduced 10000, remaining 6000 and extracted 3000 give 1000; the result is
    /// floored at zero when extracted value exceeds what was introduced.
    /// </summary>
    internal static long CalculateLoss(long introduced, long remaining, long extracted) =>
        Math.Max(0L, introduced - remaining - extracted);

    /// <summary>
    /// Truncates toward zero; negative, NaN and very large values give 0.
    /// </summary>
    static int Dollars(float value) =>
        value > 0 && value < int.MaxValue ? (int)value : 0;
}

/// <summary>
/// Owns one text row under the native HUD canvas and rebuilds it whenever that canvas changes.
/// </summary>
internal sealed class MoneyHud : IDisposable
{
    readonly ManualLogSource logger;
    RectTransform nativeHud;
    TextMeshProUGUI row;
    (long Remaining, long Extracted, long Lost)? previous;
    Camera hudCamera;
    PostProcessLayer postProcessing;
    /// <summary>
    /// Set for good after the settings lookup fails; Dispose does not clear it.
    /// </summary>
    bool lensUnavailable;
    HudLensCorrection correction;
    /// <summary>
    /// Maps the row's local space to clip space; clipToLocal is its inverse.
    /// </summary>
    Matrix4x4 localToClip = Matrix4x4.identity;
    Matrix4x4 clipToLocal = Matrix4x4.identity;

    internal MoneyHud(ManualLogSource logger) => this.logger = logger;

    internal void Show(RectTransform nativeCanvas, (long Remaining, long Extracted, long Lost) totals)
    {
        // Creates the row before the first show or when the canvas is replaced.
        if (!row || nativeCanvas != nativeHud) Create(nativeCanvas);
        if (previous is not { } last || last != totals)
        {
            row.text = Format(totals);
            previous = totals;
        }

        if (!row.gameObject.activeSelf) row.gameObject.SetActive(true);
    }

    internal void Hide()
    {
        if (row && row.gameObject.activeSelf)
            row.gameObject.SetActive(false);
    }

    /// <summary>
    /// The invariant culture makes N0 group digits with commas on every locale, for example 1234567
    /// becomes 1,234,567.
    /// </summary>
    static string Format((long Remaining, long Extracted, long Lost) totals) =>
        string.Format(CultureInfo.InvariantCulture,
            "<color=#FF9A00>LOOT LEFT ${0:N0}</color>   <color=#BBBBBB>|</color>   <color=#42FF23>EXTRACTED ${1:N0}</color>   <color=#BBBBBB>|</color>   <color=#FF3430>VALUE LOST ${2:N0}</color>",
            totals.Remaining,
            totals.Extracted,
            totals.Lost);

    void Create(RectTransform nativeCanvas)
    {
        // Destroys any earlier row first.
        Dispose();
        nativeHud = nativeCanvas;

        var go = new GameObject("telvoza Map Money Counter", typeof(RectTransform));
        // Built inactive; Show activates it after setting the text.
        go.SetActive(false);
        go.layer = nativeCanvas.gameObject.layer;

        var rect = (RectTransform)go.transform;
        rect.SetParent(nativeCanvas, false);
        // Spans the middle 68% of the canvas width, in a band 24 units tall that sits 15 to 39
        // units below the top edge.
        rect.anchorMin = new(0.16f, 1f);
        rect.anchorMax = new(0.84f, 1f);
        rect.offsetMin = new(0f, -39f);
        rect.offsetMax = new(0f, -15f);

        // Takes fonts from the item info text if it exists, else from any text under the canvas,
        // including inactive ones.
        var native = ItemInfoUI.instance ? ItemInfoUI.instance.GetComponent<TextMeshProUGUI>() : null;
        var template = native ? native : nativeCanvas.GetComponentInChildren<TextMeshProUGUI>(true);
        row = go.AddComponent<TextMeshProUGUI>();

        // Inherit only font behavior from the native text; the color is set explicitly below.
        if (template)
        {
            row.font = template.font;
            row.fontSharedMaterial = template.fontSharedMaterial;
            row.fontStyle = template.fontStyle;
            row.fontWeight = template.fontWeight;
            row.characterSpacing = template.characterSpacing;
            row.wordSpacing = template.wordSpacing;
        }
        row.alignment = TextAlignmentOptions.Center;
        row.color = Color.white;
        row.enableAutoSizing = true;
        row.fontSizeMin = 10f;
        row.fontSizeMax = 15f;
        row.fontSize = 15f;
        row.textWrappingMode = TextWrappingModes.NoWrap;
        row.overflowMode = TextOverflowModes.Ellipsis;
        row.richText = true;
        row.raycastTarget = false;
        // Runs on every mesh rebuild, before the text renders.
        row.OnPreRenderText += CorrectVertices;
    }

    /// <summary>
    /// Runs each visible frame. The camera and layer are looked up once from the overlay, and
    /// correction applies only for a non-stereo camera whose layer is enabled and initialized. Work
    /// is redone only when the settings or the matrix change.
    /// </summary>
    internal void UpdateLensCorrection()
    {
        if (!row || lensUnavailable) return;
        if (!hudCamera && CameraOverlay.instance) {
            hudCamera = CameraOverlay.instance.GetComponent<Camera>();
            postProcessing = CameraOverlay.instance.GetComponent<PostProcessLayer>();
        }
        LensDistortion distortion = null;
        if (hudCamera && !hudCamera.stereoEnabled && postProcessing && postProcessing.isActiveAndEnabled
            && postProcessing.haveBundlesBeenInited) {
            // Only a missing settings entry is caught.
            try { distortion = postProcessing.GetSettings<LensDistortion>(); }
            catch (KeyNotFoundException) {
                lensUnavailable = true;
                logger.LogWarning("HUD lens distortion settings are unavailable. Using the native HUD effects.");
            }
        }
        var next = new HudLensCorrection(distortion);
        // Row local space to world, then to camera, then to clip space.
        var matrix = next.IsActive
            ? hudCamera.projectionMatrix * hudCamera.worldToCameraMatrix * row.transform.localToWorldMatrix
            : Matrix4x4.identity;
        if (next.SameAs(correction) && matrix == localToClip) return;

        correction = next;
        localToClip = matrix;
        clipToLocal = matrix.inverse;
        // Forces TextMeshPro to regenerate vertices, so CorrectVertices runs with the new
        // correction.
        row.havePropertiesChanged = true;
        row.SetVerticesDirty();
    }

    /// <summary>
    /// Each vertex goes from local space to clip space, is divided by w to normalized coordinates
    /// and mapped to 0..1 (x = 0 becomes 0.5), then adjusted, mapped back, multiplied by the same w
    /// and returned to local space. Vertices with near-zero w are left as they are.
    /// </summary>
    void CorrectVertices(TMP_TextInfo info)
    {
        if (!correction.IsActive) return;
        for (var m = 0; m < info.materialCount; m++) {
            var mesh = info.meshInfo[m];
            for (var v = 0; v < mesh.vertexCount; v++) {
                var local = mesh.vertices[v];
                var clip = localToClip * new Vector4(local.x, local.y, local.z, 1f);
                if (Mathf.Abs(clip.w) < 1e-5f) continue;
                var source = new Vector2(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f);
                var adjusted = correction.Adjust(source);
                clip.x = (adjusted.x * 2f - 1f) * clip.w;
                clip.y = (adjusted.y * 2f - 1f) * clip.w;
                var corrected = clipToLocal * clip;
                if (Mathf.Abs(corrected.w) < 1e-5f) continue;
                mesh.vertices[v] = new(corrected.x / corrected.w, corrected.y / corrected.w,
                    corrected.z / corrected.w);
            }
        }
    }

    public void Dispose()
    {
        if (row) {
            // Unsubscribes first; the row is deactivated at once because Destroy takes effect
            // later.
            row.OnPreRenderText -= CorrectVertices;
            row.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(row.gameObject);
        }
        nativeHud = null;
        row = null;
        previous = null;
        hudCamera = null;
        postProcessing = null;
        correction = default;
        localToClip = clipToLocal = Matrix4x4.identity;
    }
}

[BepInPlugin(Id, "Map Money Counter", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    const string Id = "telvoza.mapmoneycounter", Version = "0.1.3";
    /// <summary>
    /// Static because the postfixes are static; null until Awake succeeds, so every postfix uses a
    /// null check.
    /// </summary>
    static LootTracker tracker;

    MoneyHud hud;
    Harmony hooks;
    Harmony lobby;
    float nextSample;
    public bool ModStartupSucceeded { get; private set; }

    void Awake()
    {
        try
        {
            // The status row reads ModStartupSucceeded, which stays false if any patch below
            // throws.
            StartupStatusRows.Register(Id, "MAP VALUE", () => ModStartupSucceeded, Logger);

            tracker = new();
            hud = new(Logger);
            hooks = new(Id);

            // Both pricing paths are hooked; Register ignores the second call for the same
            // valuable.
            Patch<ValuableObject>(nameof(ValuableObject.DollarValueSetLogic), nameof(Priced));
            Patch<ValuableObject>(nameof(ValuableObject.DollarValueSetRPC), nameof(Priced));
            Patch<ItemValuableBox>("Start", nameof(BoxStarted));
            Patch<ItemValuableBox>(nameof(ItemValuableBox.TriggerExtracting), nameof(BoxQueued));
            Patch<ItemValuableBox>(nameof(ItemValuableBox.CancelExtraction), nameof(BoxCancelled));
            Patch<ItemValuableBox>(nameof(ItemValuableBox.OnExtracted), nameof(BoxExtracted));
            Patch<ItemValuableBox>("UpdateValueRPC", nameof(BoxBalanceChanged));
            Patch<ItemValuableBox>(nameof(ItemValuableBox.StartAbsorbLocal), nameof(BoxAbsorbedValuable));
            Patch<ItemValuableBox>("StateSetRPC", nameof(BoxStateChanged));
            Patch<ItemValuableBox>(nameof(ItemValuableBox.RemoveFromExtractionHaulLocal), nameof(BoxRemovedFromHaul));
            Patch<ItemValuableBox>("ExplodeValuableBox", nameof(BoxExploded));
            Patch<PhysGrabObject>(nameof(PhysGrabObject.DestroyPhysGrabObject), nameof(PropRemoved));

            ModStartupSucceeded = true;
            Logger.LogInfo($"Map Money Counter {Version} loaded. Multiplayer tracking uses native game updates.");
        }
        catch (Exception exception)
        {
            // Undoes patches already applied and clears the tracker, so LateUpdate and the
            // postfixes do nothing.
            hooks?.UnpatchSelf();
            tracker = null;
            Logger.LogError($"Map Money Counter could not initialize: {exception}");
            return;
        }
        try
        {
            // Uses its own Harmony id; failing here only logs a warning and the counter keeps
            // working.
            lobby = new(Id + ".lobby");
            lobby.CreateClassProcessor(typeof(MiteVik.Lobby.LobbyDiscordFeedback)).Patch();
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"Map Money Counter lobby link is unavailable: {exception.Message}");
        }
    }

    /// <summary>
    /// Finds only methods declared on T and throws if the name is missing; Harmony binds __instance
    /// and __0, the first argument, by name.
    /// </summary>
    void Patch<T>(string original, string postfix)
    {
        var originalMethod = AccessTools.DeclaredMethod(typeof(T), original)
            ?? throw new MissingMethodException(typeof(T).Name, original);
        hooks.Patch(originalMethod, postfix: new(typeof(Plugin), postfix));
    }

    static void Priced(ValuableObject __instance) => tracker?.Register(__instance);
    static void BoxStarted(ItemValuableBox __instance) => tracker?.Register(__instance);
    static void BoxQueued(ItemValuableBox __instance) => tracker?.QueueBox(__instance, true);
    static void BoxCancelled(ItemValuableBox __instance) => tracker?.QueueBox(__instance, false);
    static void BoxExtracted(ItemValuableBox __instance) => tracker?.SettleBox(__instance);
    static void BoxBalanceChanged(ItemValuableBox __instance) => tracker?.BoxBalanceChanged(__instance);
    /// <summary>
    /// Only guests track absorptions themselves; the host reads running transfers in Snapshot.
    /// </summary>
    static void BoxAbsorbedValuable(ItemValuableBox __instance, PhysGrabObject __0) {
        if (LootTracker.IsGuest) tracker?.TrackGuestAbsorption(__instance, __0);
    }
    static void BoxStateChanged(ItemValuableBox __instance) {
        // Guests learn about extraction through the state RPC; queue the box so its value
        // is kept until it is paid out.
        if (LootTracker.IsGuest && __instance.currentState == ItemValuableBox.State.Extracting)
            tracker?.QueueBox(__instance, true);
    }
    static void BoxRemovedFromHaul(ItemValuableBox __instance) {
        if (LootTracker.IsGuest) tracker?.QueueBox(__instance, false);
    }
    static void BoxExploded(ItemValuableBox __instance) => tracker?.BoxExploded(__instance);
    static void PropRemoved(PhysGrabObject __instance) => tracker?.Remove(__instance);

    /// <summary>
    /// Runs after the game's Update, advancing level tracking every frame and sampling totals on a
    /// timer.
    /// </summary>
    void LateUpdate()
    {
        if (!ModStartupSucceeded) return;

        // Advance the run tracker every frame, also while the counter is hidden.
        var entered = tracker.EnterMission();

        var level = LevelGenerator.Instance;
        var director = GameDirector.instance;
        var round = RoundDirector.instance;
        var hudState = HUD.instance;
        var canvas = HUDCanvas.instance;
        // A missing object, a state other than Main, a hidden HUD or a paused time scale hides the
        // row and resets the timer, so the next visible frame samples at once.
        if (!entered || !level.Generated || !director
            || director.currentState != GameDirector.gameState.Main
            || !round
            || !hudState || hudState.hidden || !hudState.hideParent
            || !hudState.hideParent.activeInHierarchy
            || !canvas
            || Time.timeScale <= 0f)
        {
            hud.Hide();
            nextSample = 0f;
            return;
        }

        if (Time.unscaledTime >= nextSample)
        {
            // Sampled at most every 0.2 s of unscaled time, while lens correction below runs every
            // frame.
            nextSample = Time.unscaledTime + 0.2f;
            hud.Show(canvas.transform as RectTransform, tracker.Snapshot(round));
        }
        hud.UpdateLensCorrection();
    }

    void OnDestroy()
    {
        // Removes both patch sets and the status row, destroys the text row and clears the static
        // tracker.
        hooks?.UnpatchSelf();
        lobby?.UnpatchSelf();
        StartupStatusRows.Unregister();
        hud?.Dispose();
        tracker = null;
    }
}
