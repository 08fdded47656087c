/*
 * Recovers pair eggs for the host in the egg mode, and draws the host menu, the rescue window and
 * world-space egg labels with IMGUI. A half-second scan marks each pair's egg that is neither held
 * nor present in the scene as a networked item. A one-second pass saves a checkpoint under pair.A
 * while a member stands steadily holding the pair's egg. Recovery runs either through AskRecovery
 * then ConfirmRecovery, which capture the epoch and guid to detect changes in between, or directly
 * from the rescue window. Recover spawns and registers a replacement first, publishes the new
 * state, and only then destroys the old eggs, so a failed spawn leaves the old egg in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Action = System.Action;

namespace CalnoLio;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// True when any room player's character either has the egg as its current item or has it, per
    /// EggSlotPresence, in one of the listed slot ids.
    /// </summary>
    private bool EggHeld(string guid) =>
        PhotonNetwork.PlayerList.Any(player => CharacterFor(player.ActorNumber) is { } c && c.player != null &&
            (c.data.currentItem != null && GuidOf(c.data.currentItem.data) == guid ||
             new byte[]{0,1,2,250}.Any(id => EggSlotPresence.Contains(c.player.GetItemSlot(id), guid))));
    private void WatchMissingEggs()
    {
        // Gated on unscaled time so the scan keeps its half-second pace when timeScale changes.
        if (Time.unscaledTime < nextMissingScan) return;
        nextMissingScan = Time.unscaledTime + .5f;
        // One scene query is shared by every pair in this pass.
        var eggs = FindObjectsByType<Item>(FindObjectsSortMode.None);
        foreach (Pair pair in State.Pairs)
        {
            // Finding the egg anywhere resets its absence timer, so only a continuous absence
            // counts.
            if (EggHeld(pair.Egg) || eggs.Any(item => IsNetworkEgg(item, pair.Egg)))
            {
                missingEggs.Remove(pair.Egg);
                continue;
            }
            // The first miss records a timestamp; later scans compare against it. With a first
            // miss at 10.0, the scan at 13.0 or later queues the egg, and the ContainsKey guard
            // keeps the warning to a single entry.
            if (!missingEggs.TryGetValue(pair.Egg, out float first)) missingEggs[pair.Egg] = Time.unscaledTime;
            else if (Time.unscaledTime - first >= 3f && !brokenRecovery.ContainsKey(pair.Egg))
            {
                brokenRecovery[pair.Egg] = Time.unscaledTime;
                Logger.LogWarning($"Egg absent from world and all inventories; recovery queued pair={pair.A}/{pair.B}");
            }
        }
    }
    private void TrackCheckpoints()
    {
        // Runs at most once per second of unscaled time.
        if (Time.unscaledTime < nextCheckpoint) return;
        nextCheckpoint = Time.unscaledTime + 1f;
        foreach (Pair pair in State.Pairs)
        foreach (int actor in new[]{pair.A,pair.B})
        {
            Character c = CharacterFor(actor);
            // A member qualifies only when alive, holding this pair's egg, grounded for at least
            // one second, not climbing, with safe ground beneath, and the save accepted. Both
            // members write under pair.A, which is the key Recover reads.
            if (!Living(c) || c.data.currentItem == null || GuidOf(c.data.currentItem.data) != pair.Egg ||
                !c.data.isGrounded || c.data.groundedFor < 1f || c.data.isClimbing || c.data.isRopeClimbing || c.data.isVineClimbing ||
                !SafeGround(c.Center, out Vector3 ground) || !checkpoints.TrySave(pair.A, ground, true)) continue;
            Logger.LogInfo($"Saved checkpoint pair={pair.A}/{pair.B} at {ground}");
        }
    }
    private void Recover(int index, bool checkpoint)
    {
        // Returns with no message when not host, busy, outside armed egg mode.
        if (!Host || busy || State.Mode != Mode.Egg || !State.Armed) return;
        if (index < 0 || index >= State.Pairs.Length) { message = "Выберите существующую пару."; return; }
        Pair pair = State.Pairs[index];
        // Old copies are collected before the checks and destroyed only after the replacement
        // exists.
        Item[] oldEggs = FindObjectsByType<Item>(FindObjectsSortMode.None).Where(item => IsNetworkEgg(item, pair.Egg)).ToArray();
        foreach (Photon.Realtime.Player node in PhotonNetwork.PlayerList)
        {
            Character c = CharacterFor(node.ActorNumber);
            if (c == null || c.player == null) continue;
            // Any player holding the egg, in hand or in a listed slot, blocks recovery.
            if ((c.data != null && c.data.currentItem != null && GuidOf(c.data.currentItem.data) == pair.Egg) ||
                new byte[]{0,1,2,250}.Any(id => EggSlotPresence.Contains(c.player.GetItemSlot(id), pair.Egg)))
            { RecoveryBlocked(pair, $"held-by-actor={node.ActorNumber}", "Это яйцо у игрока. Сначала положите его на землю; замена отменена."); return; }
        }
        // Each old world egg must lie on the ground and belong to this client with a spawned view,
        // so the later PhotonNetwork.Destroy can remove it.
        if (oldEggs.Any(item => item.itemState != ItemState.Ground || item.photonView == null || item.photonView.ViewID <= 0 || !item.photonView.IsMine))
        { RecoveryBlocked(pair, "world-egg-not-removable", "Старое яйцо пока нельзя безопасно удалить. Попробуйте после приземления."); return; }
        // anchor stays 0 on the checkpoint path; it is only named in the message for the near-pair
        // path.
        Vector3 p; int anchor = 0;
        if (checkpoint)
        {
            if (!checkpoints.TryGetValue(pair.A, out p))
            { RecoveryBlocked(pair, "no-checkpoint", "Для этой пары ещё нет безопасной точки сохранения. Восстановление ожидает."); return; }
        }
        else if (!GroundNearPair(pair, out p, out anchor))
        { RecoveryBlocked(pair, "no-safe-ground-near-pair", "Рядом с участниками этой пары нет безопасной земли. Перейдите на площадку или используйте точку сохранения."); return; }
        GameObject replacement = null;
        // A fresh 32-hex-digit guid in "N" format becomes the pair's new egg identity.
        string guid = Guid.NewGuid().ToString("N");
        try
        {
            replacement = PhotonNetwork.InstantiateItemRoom("NestEgg", p, Quaternion.identity, true);
            if (replacement == null) throw new InvalidOperationException("Egg room spawn returned null.");
            Item item = replacement.GetComponent<Item>();
            if (item == null || item.photonView == null || item.photonView.ViewID <= 0)
                throw new InvalidOperationException("Replacement has no network Item.");
            // The guid is parsed back into instance data, registered locally, then sent by RPC to
            // all clients so GuidOf yields the same value everywhere.
            var data = new ItemInstanceData(Guid.ParseExact(guid, "N"));
            ItemInstanceDataHandler.AddInstanceData(data);
            item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, data);
            // Holds the replacement kinematic at the chosen point.
            item.SetKinematicNetworked(true, p, Quaternion.identity);
            // The next state is published before it replaces State, and the guid is recorded in
            // owned.
            ScenarioState next = State.ReplaceEgg(index, guid);
            Publish(next); owned.Add(guid); State = next; metadataDirty = false;
        }
        catch (Exception ex)
        {
            // A partial replacement is destroyed; the old eggs were not touched, so the pair keeps
            // its egg.
            Logger.LogError($"Pair egg recovery aborted; old egg retained: {ex}");
            if (replacement != null) try { PhotonNetwork.Destroy(replacement); } catch (Exception exception) { Logger.LogError(exception); }
            message = "Не удалось создать замену. Старое яйцо не удалено; смотрите журнал.";
            return;
        }
        // Old eggs go only after the state points at the new guid, then all pending markers for
        // the old guid are dropped.
        foreach (Item old in oldEggs) PhotonNetwork.Destroy(old.gameObject);
        recoveryBlocks.Remove(pair.Egg); missingEggs.Remove(pair.Egg); brokenRecovery.Remove(pair.Egg);
        PrepareEgg(replacement.GetComponent<Item>());
        nextEggScan = 0;
        message = $"Яйцо пары {index + 1} восстановлено {(checkpoint ? "у точки сохранения." : "рядом с " + Name(anchor) + ".")}";
         Logger.LogInfo($"Recovered pair={pair.A}/{pair.B} guid={guid} at={p} destination={(checkpoint ? "checkpoint" : "emergency-near-pair")} anchor={anchor} removed={oldEggs.Length}");
     }
     /// <summary>
     /// An empty guid never matches, and the item needs a spawned network view (ViewID above 0).
     /// </summary>
     private static bool IsNetworkEgg(Item item, string guid) => IsEgg(item) && guid != "" && GuidOf(item.data) == guid &&
         item.photonView != null && item.photonView.ViewID > 0;
     private void RecoveryBlocked(Pair pair, string reason, string text)
     {
         message = text;
         // The message always updates, but the warning is logged only when the blocking reason
         // differs from the last one recorded for this egg, so repeated clicks don't flood the
         // log.
         if (!recoveryBlocks.TryGetValue(pair.Egg, out string previous) || previous != reason)
             Logger.LogWarning($"Egg recovery waiting pair={pair.A}/{pair.B} guid={pair.Egg} reason={reason}");
         recoveryBlocks[pair.Egg] = reason;
     }
     private static bool GroundNearPair(Pair pair, out Vector3 position, out int actor)
     {
         // Two passes: the first accepts only grounded members, A before B; the second accepts any
         // living member. If A is airborne and B grounded, B wins in the first pass.
         foreach (bool grounded in new[]{true,false}) foreach (int id in new[]{pair.A,pair.B})
         {
             Character c = CharacterFor(id);
             if (Living(c) && (!grounded || c.data.isGrounded) && SafeGround(c.Center, out position))
             { actor = id; return true; }
         }
         actor = 0; position = Vector3.zero; return false;
     }
     private static bool SafeGround(Vector3 center, out Vector3 position)
     {
        // Probes 1.3 units forward, right and left in world axes, then the centre itself.
        foreach (Vector3 offset in new[]{Vector3.forward*1.3f,Vector3.right*1.3f,Vector3.left*1.3f,Vector3.zero})
        {
            // Each ray starts 2 above the probe and runs 8 down, so it reaches 6 below centre;
            // hits are tried nearest first.
            foreach (RaycastHit hit in Physics.RaycastAll(center+offset+Vector3.up*2,Vector3.down,8,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))
            {
                // Rejects surfaces with normal.y below 0.65, points more than 3 vertically from
                // centre, and character or item colliders. An accepted point is lifted 0.35.
                if (hit.normal.y < .65f || Mathf.Abs(hit.point.y-center.y) > 3 || hit.collider == null ||
                    hit.collider.GetComponentInParent<Character>() != null || hit.collider.GetComponentInParent<Item>() != null) continue;
                position = hit.point + Vector3.up * .35f; return true;
            }
        }
        position = Vector3.zero; return false;
    }
    private void AskRecovery(int index, bool checkpoint)
    {
        if (index < 0 || index >= State.Pairs.Length) return;
        // Stores the epoch and guid so ConfirmRecovery can tell whether the pair changed in
        // between.
        recoveryPair = index; recoveryEpoch = State.Epoch; recoveryGuid = State.Pairs[index].Egg;
        recoveryCheckpoint = checkpoint;
    }
    private void ConfirmRecovery()
    {
        // The pending request is cleared first, so a confirmation acts once even when it is
        // rejected.
        int index = recoveryPair; recoveryPair = -1;
        // Any change of mode, arming, epoch or the pair's egg guid since AskRecovery cancels the
        // request.
        if (State.Mode != Mode.Egg || !State.Armed || State.Epoch != recoveryEpoch || index < 0 || index >= State.Pairs.Length || State.Pairs[index].Egg != recoveryGuid)
        { message = "Яйцо или режим уже изменились. Выберите пару заново."; return; }
        Recover(index, recoveryCheckpoint);
    }
    private void FixedUpdate() { }
    private void LateUpdate() { }
    private void ClearLines() { foreach (LineRenderer line in lines) if (line != null) Destroy(line.gameObject); lines.Clear(); }
    private void SetMenu(bool open)
    {
        // Closing the menu also closes the rescue view; cursorProxy is added to the active windows
        // only if absent, and removed on close.
        menuOpen = open; if (!open) rescueOpen = false;
        if (cursorProxy != null && MenuWindow.AllActiveWindows != null)
        {
            if (open && !MenuWindow.AllActiveWindows.Contains(cursorProxy)) MenuWindow.AllActiveWindows.Add(cursorProxy);
            if (!open) MenuWindow.AllActiveWindows.Remove(cursorProxy);
        }
        if (GUIManager.instance != null) GUIManager.instance.UpdateWindowStatus();
    }
    private static string ModeName(Mode mode) => mode switch
    {
        Mode.PitchBlack => "Pitch Black", Mode.Ghost => "Ghost", Mode.Coop => "Coop", Mode.Chains => "Chained", Mode.Egg => "Яйцо", _ => "ОБЫЧНАЯ ИГРА",
    };
    /// <summary>
    /// Actors not in the room, including 0, show the placeholder text.
    /// </summary>
    private static string Name(int actor) => PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == actor)?.NickName ?? "— выбрать —";
    private static Color TeamColor(int index)
    {
        // ColorRgb packs channels as 0xRRGGBB; 0xFF8000 becomes (1, 0.502, 0).
        int rgb = PairIdentity.ColorRgb(index);
        return new Color(((rgb>>16)&255)/255f,((rgb>>8)&255)/255f,(rgb&255)/255f);
    }
    private static string ShortName(int actor)
    {
        string text = Name(actor).Replace('\n',' ').Replace('\r',' ');
        // Newlines become spaces; names longer than 22 characters keep 21 plus an ellipsis, which
        // is still 22.
        return text.Length <= 22 ? text : text.Substring(0,21)+"…";
    }
    private string PairTitle(int index)
    {
        Pair pair = State.Pairs[index];
        return $"ПАРА {index+1} · {PairIdentity.ColorName(index)}\n{ShortName(pair.A)} + {ShortName(pair.B)}";
    }
    private void DrawEggLabels()
    {
        // When Begin succeeds, End is reached on each path out of the method.
        bool active = ready && InRun && !LoadingScreenHandler.loading && State.Mode == Mode.Egg && State.Armed;
        if (!eggWorldHud.Begin(active)) return;
        var main = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        if (main == null) main = Camera.main;
        if (main == null) { eggWorldHud.End(); return; }
        foreach (Item item in visibleEggs)
        {
            if (item == null || !item.gameObject.activeInHierarchy || item.itemState != ItemState.Ground) continue;
            DrawGroundEggMarker(item);
            // Eggs whose guid matches no pair get only the ground marker, not a label.
            string guid = GuidOf(item.data); int index = Array.FindIndex(State.Pairs, p => p.Egg == guid && guid != "");
            if (index < 0) continue;
            Vector3 world = item.transform.position + Vector3.up * .8f;
            Vector3 screen = main.WorldToScreenPoint(world);
            Vector3 delta = world - main.transform.position;
            // Skips labels behind the camera (z <= 0), off screen, or more than 60 units away.
            if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height ||
                delta.magnitude > 60f) continue;
            // The ray stops 0.35 short of the label point and ignores characters and items, so
            // only other geometry hides a label.
            bool blocked = Physics.RaycastAll(main.transform.position, delta.normalized, Mathf.Max(0f, delta.magnitude - .35f), ~0, QueryTriggerInteraction.Ignore)
                .Any(hit => hit.collider != null && hit.collider.GetComponentInParent<Character>() == null && hit.collider.GetComponentInParent<Item>() == null);
            if (blocked) continue;
            eggWorldHud.Popup(guid,$"ЯЙЦО · ПАРА {index+1} · {PairIdentity.ColorName(index).ToUpperInvariant()}",
                ShortName(State.Pairs[index].A)+"\n"+ShortName(State.Pairs[index].B),TeamColor(index),new Vector2(screen.x,screen.y));
        }
        eggWorldHud.End();
    }
    private void Styles()
    {
        // Built once; a non-null panel marks completion. GUI.skin is read here, so this runs from
        // the OnGUI path.
        if (panel != null) return;
        background = UiStyles.Texture(new Color(.035f,.040f,.055f,.98f));
        buttonBackground = UiStyles.Texture(new Color(.10f,.13f,.18f,1)); buttonHover = UiStyles.Texture(new Color(.17f,.22f,.29f,1)); buttonActive = UiStyles.Texture(new Color(.08f,.17f,.23f,1));
        sectionBackground = UiStyles.Texture(new Color(.065f,.080f,.100f,1)); modeBackground = UiStyles.Texture(new Color(.08f,.18f,.22f,1));
        stopBackground = UiStyles.Texture(new Color(.34f,.095f,.10f,1)); stopHover = UiStyles.Texture(new Color(.46f,.13f,.14f,1)); stopActive = UiStyles.Texture(new Color(.25f,.065f,.075f,1));
        panel = new GUIStyle(GUI.skin.window); UiStyles.Backgrounds(panel, background, background, background);
        Font sharedFont = GUI.skin.label.font != null ? GUI.skin.label.font : GUI.skin.font;
        panel.font = sharedFont; panel.fontSize = 22; panel.fontStyle = FontStyle.Bold; panel.padding = new RectOffset(12,12,34,12);
        choicePanel = new GUIStyle(GUI.skin.box){padding=new RectOffset(10,10,8,8),margin=new RectOffset(0,0,0,0)}; UiStyles.Backgrounds(choicePanel, background, background, background);
        sectionPanel = new GUIStyle(choicePanel); UiStyles.Backgrounds(sectionPanel, sectionBackground, sectionBackground, sectionBackground);
        modePanel = new GUIStyle(sectionPanel); UiStyles.Backgrounds(modePanel, modeBackground, modeBackground, modeBackground);
        label = new GUIStyle(GUI.skin.label) { font = sharedFont, fontSize = 16, wordWrap = true }; UiStyles.Text(label, Color.white);
        button = new GUIStyle(GUI.skin.button) { font = sharedFont, fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
        UiStyles.Backgrounds(button, buttonBackground, buttonHover, buttonActive);
        title = new GUIStyle(label) { fontSize = 18, fontStyle = FontStyle.Bold }; UiStyles.Text(title, new Color(1f,.67f,.16f,1f));
        goodLabel = new GUIStyle(label) { fontStyle = FontStyle.Bold }; UiStyles.Text(goodLabel, new Color(.30f,1,.45f,1));
        badLabel = new GUIStyle(label); UiStyles.Text(badLabel, new Color(1,.45f,.40f,1));
        stopButton = new GUIStyle(button); UiStyles.Backgrounds(stopButton, stopBackground, stopHover, stopActive);
        // One bold style per team colour for indices 0 to 7.
        pairLabels = new GUIStyle[8]; for (int i=0;i<8;i++) { pairLabels[i]=new GUIStyle(label){fontStyle=FontStyle.Bold}; UiStyles.Text(pairLabels[i], TeamColor(i)); }
    }
    private void OnGUI()
    {
        // The forced white colours are restored in finally, even if drawing throws.
        Color oldColor = GUI.color;
        Color oldBackground = GUI.backgroundColor;
        Color oldContent = GUI.contentColor;
        try
        {
            Color opaque = Color.white;
            GUI.contentColor = opaque; GUI.backgroundColor = opaque; GUI.color = opaque;
            DrawGui();
        }
        finally
        {
            GUI.color = oldColor;
            GUI.backgroundColor = oldBackground;
            GUI.contentColor = oldContent;
        }
    }
    private void DrawGui()
    {
        Styles();
        // The notice box shows to the host until noticeUntil passes, whether or not the menu is
        // open.
        if (Host && noticeUntil > Time.unscaledTime)
            GUI.Box(new Rect(Screen.width / 2f - 290, 80, 580, 62), message, panel);
        if (!menuOpen || !Host) return;
        if (rescueOpen)
        {
            Rect modal = new(Screen.width / 2f - 260f, Screen.height / 2f - 180f, 520f, 360f);
            // The rescue modal replaces the main window while open; the two use distinct ids.
            GUILayout.Window(917403, modal, DrawRescueWindow, "ВОССТАНОВИТЬ ЯЙЦО", panel);
            return;
        }
        window.width = UiLayout.WindowWidth(Screen.width, hostPanel.Present);
        window.height = UiLayout.WindowHeight(Screen.height, hostPanel.Present);
        // Clamping keeps the window on screen; Mathf.Max(0, …) pins it at 0 when it is wider or
        // taller than the screen.
        window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - window.width));
        window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height - window.height));
        window = GUILayout.Window(917402, window, DrawWindow, "CalnoLio", panel);
    }
    private void DrawRescueWindow(int id)
    {
        for (int pair=0; pair<State.Pairs.Length; pair++)
        {
            string caption=$"Пара {pair+1}: {Name(State.Pairs[pair].A)} + {Name(State.Pairs[pair].B)}";
            // These buttons call Recover directly for the near-pair spot, without the ask/confirm
            // step; exceptions go to Fail.
            if (GUILayout.Button(caption, button, GUILayout.Height(48))) { try { Recover(pair,false); } catch(Exception ex){ Fail(ex); } }
        }
        GUILayout.Label(message,label);
        if (GUILayout.Button("ЗАКРЫТЬ",stopButton,GUILayout.Height(40))) { rescueOpen=false; SetMenu(false); }
    }
    private void DrawWindow(int id)
    {
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(UiLayout.IdealWidth(window.width, hostPanel.Present)));
        DrawCalnoLioContent();
        GUILayout.EndVertical();
        if (hostPanel.Present)
        {
            GUILayout.Space(12);
            GUILayout.BeginVertical(GUILayout.Width(UiLayout.DirectorWidth(window.width)));
            // The host panel is drawn enabled with GUI state saved and restored, so its changes
            // don't leak into the rest of the window.
            bool oldEnabled = GUI.enabled; Color oldColor = GUI.color; Color oldContent = GUI.contentColor; Color oldBackground = GUI.backgroundColor;
            try { GUI.enabled = true; hostPanel.Draw(); }
            finally { GUI.enabled = oldEnabled; GUI.color = oldColor; GUI.contentColor = oldContent; GUI.backgroundColor = oldBackground; }
            GUILayout.EndVertical();
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(5);
        if (GUILayout.Button($"ЗАКРЫТЬ ({menuKey.Value})", button, GUILayout.Height(36))) SetMenu(false);
        // Only the top 28-pixel strip drags the window.
        GUI.DragWindow(new Rect(0, 0, window.width, 28));
    }
}
