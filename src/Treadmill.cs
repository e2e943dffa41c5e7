/*
 * Lets a player train the Run skill by running in place on a buildable treadmill. Register builds
 * the piece once from the vanilla floor and rug assets. Use is arbitrated by the ZDO owner through
 * a short lease: the local client requests it, the owner records user, peer, token and expiry in
 * the ZDO, and the client renews it every second while training. Harmony patches drive each
 * physics tick through Train, scale stamina and Run experience only while the run check runs, and
 * end training on detach or player destruction. The static active and pending fields allow at most
 * one training and one pending request per client.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fitness;

internal sealed class Treadmill : MonoBehaviour, Interactable, Hoverable {
  private const string PrefabName = "FitnessTreadmill";
  private const string RequestRpc = "FitnessRequestTreadmill";
  private const string HeartbeatRpc = "FitnessTreadmillHeartbeat";
  private const string LeaseRpc = "FitnessTreadmillLease";
  private const string ReleaseRpc = "FitnessReleaseTreadmill";
  private const float UseDistance = 3f;
  /// <summary>
  /// Lease length in DateTime ticks of 100 ns, so 50,000,000 ticks is 5 seconds of network time,
  /// well above the 1 second heartbeat.
  /// </summary>
  private const long LeaseTicks = 50000000L;
  private static readonly KeyValuePair<int, int> UserKey = ZDO.GetHashZDOID("FitnessTreadmillUser");
  private static readonly int PeerKey = "FitnessTreadmillPeer".GetStableHashCode();
  private static readonly int TokenKey = "FitnessTreadmillToken".GetStableHashCode();
  private static readonly int LeaseKey = "FitnessTreadmillLease".GetStableHashCode();
  private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
  private static readonly int SideSpeed = ZSyncAnimation.GetHash("sideway_speed");
  private static readonly int TurnSpeed = ZSyncAnimation.GetHash("turn_speed");
  private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");
  private static readonly int InWater = ZSyncAnimation.GetHash("inWater");
  private static readonly int Flying = ZSyncAnimation.GetHash("flying");
  private static readonly int Encumbered = ZSyncAnimation.GetHash("encumbered");
  /// <summary>
  /// Every started instance, so Shutdown can disable them all; instances join in Start and leave in
  /// OnDestroy.
  /// </summary>
  private static readonly List<Treadmill> instances = [];
  private static readonly AccessTools.FieldRef<Character, bool> RunInput = AccessTools.FieldRefAccess<Character, bool>("m_run");
  private static readonly AccessTools.FieldRef<Character, bool> Running = AccessTools.FieldRefAccess<Character, bool>("m_running");
  private delegate bool RunCheck(Player player, Vector3 direction, float dt);
  private static readonly RunCheck CheckRun = AccessTools.MethodDelegate<RunCheck>(AccessTools.DeclaredMethod(typeof(Player), "CheckRun"));
  private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"));
  private static readonly Action<Player> UpdateAttach = AccessTools.MethodDelegate<Action<Player>>(AccessTools.DeclaredMethod(typeof(Player), "UpdateAttach"));
  private static readonly Action<Player> StopEmote = AccessTools.MethodDelegate<Action<Player>>(AccessTools.DeclaredMethod(typeof(Player), "StopEmote"));
  private static readonly Func<Player, float> RunSpeedFactor = AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.DeclaredMethod(typeof(Player), "GetRunSpeedFactor"));
  private static CustomPiece? registeredPiece;
  /// <summary>
  /// The one treadmill the local client is training on, and the one it is waiting on for a lease
  /// reply.
  /// </summary>
  private static Treadmill? active;
  private static Treadmill? pending;
  /// <summary>
  /// Client-local counter that stamps each request, so late lease replies for an older request can
  /// be told apart.
  /// </summary>
  private static int nextToken;
  /// <summary>
  /// True only while Train is inside the CheckRun call, which limits the stamina and experience
  /// multipliers to that call.
  /// </summary>
  private static bool checkingRun;
  [SerializeField]
  private Transform? attachPoint;

  /// <summary>
  /// Builds the piece once; a second call returns early. Any missing vanilla asset throws instead
  /// of registering a partial piece.
  /// </summary>
  internal static void Register() {
    if (registeredPiece != null) {
      return;
    }
    GameObject woodFloor = PrefabManager.Instance.GetPrefab("wood_floor")
      ?? throw new InvalidOperationException("Fitness requires the vanilla wood_floor prefab.");
    WearNTear pieceWear = woodFloor.GetComponent<WearNTear>();
    if (!pieceWear || !pieceWear.m_new) {
      throw new InvalidOperationException("Fitness requires wood_floor's intact wood visual.");
    }
    Material? woodMaterial = null;
    // Takes the first renderer with a material that is not one of the snow-state renderers, so the
    // wood look is used rather than a snow overlay.
    foreach (MeshRenderer renderer in pieceWear.m_new.GetComponentsInChildren<MeshRenderer>(true)) {
      if (renderer != pieceWear.m_snow && renderer != pieceWear.m_snowWorn && renderer != pieceWear.m_snowBroken
          && renderer.sharedMaterial) {
        woodMaterial = renderer.sharedMaterial;
        break;
      }
    }
    if (!woodMaterial) {
      throw new InvalidOperationException("Fitness could not find the vanilla wood floor material.");
    }

    GameObject hide = PrefabManager.Instance.GetPrefab("rug_deer")
      ?? throw new InvalidOperationException("Fitness requires the vanilla deer-hide rug prefab.");
    Material? hideMaterial = null;
    foreach (MeshRenderer renderer in hide.GetComponentsInChildren<MeshRenderer>(true)) {
      if (renderer.sharedMaterial && renderer.sharedMaterial.name == "deerhide_rug") {
        hideMaterial = renderer.sharedMaterial;
        break;
      }
    }
    if (!hideMaterial) {
      throw new InvalidOperationException("Fitness could not find the native deer-hide rug material.");
    }

    PieceConfig config = new() {
      Name = "Wooden treadmill",
      Description = "Run in place to train Run. Uses normal running stamina and causes muscle strain. Move or jump to stop.",
      PieceTable = "Hammer",
      Category = "Furniture",
      CraftingStation = "piece_workbench",
      Requirements = [
        new("Wood", 20, 0, true),
        new("RoundLog", 10, 0, true),
        new("BronzeNails", 10, 0, true),
        new("DeerHide", 6, 0, true),
        new("LeatherScraps", 10, 0, true)
      ]
    };
    CustomPiece piece = new(PrefabName, "wood_floor", config);
    GameObject prefab = piece.PiecePrefab;
    if (!prefab) {
      throw new InvalidOperationException("Fitness could not clone wood_floor.");
    }

    // Strips every child and every component except the building and networking ones, leaving a
    // bare networked piece for the custom visual to hang from.
    for (int i = prefab.transform.childCount - 1; i >= 0; i--) {
      UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
    }
    foreach (Component component in prefab.GetComponents<Component>()) {
      if (component is not Transform && component is not Piece && component is not WearNTear
          && component is not ZNetView && component is not ZSyncTransform) {
        UnityEngine.Object.DestroyImmediate(component);
      }
    }
    prefab.transform.localScale = Vector3.one;
    GameObject visual = TreadmillVisual.Build(prefab, woodMaterial, hideMaterial);

    WearNTear? wear = prefab.GetComponent<WearNTear>();
    // The clone must still carry WearNTear and ZNetView, or it could not be built, damaged or
    // synced; the half-built prefab and visual resources are torn down before throwing.
    if (!wear || !prefab.GetComponent<ZNetView>()) {
      UnityEngine.Object.DestroyImmediate(prefab);
      TreadmillVisual.Shutdown();
      throw new InvalidOperationException("Fitness wood_floor clone lacks construction networking.");
    }
    // Points every damage state and the fragment root at the single custom visual and drops the
    // snow, wet and non-solid references left over from the floor.
    wear.m_new = wear.m_worn = wear.m_broken = visual;
    wear.m_wet = null;
    wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
    wear.m_nonSolidRenderers.Clear();
    wear.m_fragmentRoots = [visual];
    wear.m_comOffset = new Vector3(0f, 0.65f, 0f);

    piece.Piece.m_usage = Piece.UsageTagFlags.Hoverable;
    piece.Piece.m_clipEverything = false;
    piece.Piece.m_clipGround = false;
    piece.Piece.m_noClipping = true;
    piece.Piece.m_notOnTiltingSurface = true;
    piece.Piece.m_noInWater = true;

    GameObject point = new("FitnessRunPoint");
    point.transform.SetParent(prefab.transform, false);
    // Attach point sits half a metre up and a quarter metre back from the piece origin; the player
    // is pinned here while running.
    point.transform.localPosition = new Vector3(0f, 0.5f, -0.25f);
    prefab.AddComponent<Treadmill>().attachPoint = point.transform;
    if (!PieceManager.Instance.AddPiece(piece)) {
      UnityEngine.Object.DestroyImmediate(prefab);
      TreadmillVisual.Shutdown();
      throw new InvalidOperationException("Fitness treadmill registration failed.");
    }
    registeredPiece = piece;
  }

  private object[]? userArguments;
  private ZNetView? view;
  private TreadmillVisual? visual;
  private Player? runner;
  private Player? requestingPlayer;
  private ZDOID userId;
  private int token;
  private long confirmedLease;
  private float requestTimeout;
  private float nextHeartbeat;
  private bool initialized;

  /// <summary>
  /// Without a valid network view the component turns itself off and never joins instances, so
  /// initialized stays false and every RPC handler returns early.
  /// </summary>
  private void Start() {
    view = GetComponent<ZNetView>();
    if (!view || !view.IsValid()) {
      enabled = false;
      return;
    }
    visual = GetComponentInChildren<TreadmillVisual>(true);
    view.Register<ZDOID, int>(RequestRpc, RequestUse);
    view.Register<ZDOID, int>(HeartbeatRpc, RenewUse);
    view.Register<ZDOID, int, long>(LeaseRpc, ReceiveLease);
    view.Register<ZDOID, int>(ReleaseRpc, ReleaseUse);
    initialized = true;
    instances.Add(this);
  }

  [HarmonyPatch(typeof(Player), "UseStamina")]
  private static class TrainingStamina {
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref float v) {
      if (IsTrainingRun(__instance)) {
        v *= Plugin.StaminaMultiplier;
      }
    }
  }

  [HarmonyPatch(typeof(Player), "RaiseSkill")]
  private static class TrainingExperience {
    [HarmonyPrefix]
    private static void Prefix(Player __instance, Skills.SkillType skill, ref float value) {
      if (skill == Skills.SkillType.Run && IsTrainingRun(__instance)) {
        value *= Plugin.TrainingMultiplier;
      }
    }
  }

  [HarmonyPatch(typeof(Player), "AttachStop")]
  private static class NativeDetach {
    [HarmonyPostfix]
    private static void Postfix(Player __instance) {
      // Runs after any detach. If the runner is no longer on this treadmill's attach point,
      // training ends. StopTraining has already cleared runner before its own AttachStop, so this
      // does not re-enter.
      if (active && active!.runner == __instance && __instance.GetAttachPoint() != active.attachPoint) {
        active.StopTraining();
      }
    }
  }
  [HarmonyPatch(typeof(Player), "OnDestroy")]
  private static class PlayerDestroyed {
    [HarmonyPrefix]
    private static void Prefix(Player __instance) {
      if (active && active!.runner == __instance) {
        active.StopTraining();
      }
      if (pending && pending!.requestingPlayer == __instance) {
        pending.CancelRequest();
      }
    }
  }

  [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
  private static class TrainingTick {
    [HarmonyPostfix]
    private static void Postfix(Character __instance, float dt) {
      // Runs Train on the physics tick, but only for the local runner of the active treadmill.
      if (active && __instance == active!.runner) {
        active.Train(active.runner, dt);
      }
    }
  }

  internal static bool IsTraining(Player? player) {
    // Requires both objects to be live Unity objects, the player alive and not teleporting, and
    // still attached to this exact treadmill point.
    return active && active!.isActiveAndEnabled && active.runner == player && player
      && player!.isActiveAndEnabled && !player.IsDead() && !player.IsTeleporting()
      && player.GetAttachPoint() == active.attachPoint;
  }

  internal static bool IsTrainingRun(Player? player) {
    return checkingRun && IsTraining(player);
  }

  public string GetHoverName() => "Wooden treadmill";
  public float GetHoverOffset() => 0.7f;

  public string GetHoverText() {
    // Three states: the local runner sees a stop prompt and distance, anyone else sees the
    // occupant if the lease is live, and a requester waiting on the owner sees a waiting line.
    if (runner && IsTraining(runner)) {
      return Localization.instance.Localize("Wooden treadmill\n[<color=yellow><b>$KEY_Use</b></color>] Stop training\nMove or jump to stop") + Distance(runner);
    }
    if (HasOccupant()) {
      ZDOID occupant = view!.GetZDO().GetZDOID(UserKey);
      // The occupant's distance is shown only if that player is loaded locally; otherwise Distance
      // gets null and adds nothing.
      return "Wooden treadmill\nIn use" + Distance(Player.GetAllPlayers().Find(player => player.GetZDOID() == occupant));
    }
    if (requestingPlayer) {
      return "Wooden treadmill\nWaiting for treadmill owner…";
    }
    return Localization.instance.Localize("Wooden treadmill\n[<color=yellow><b>$KEY_Use</b></color>] Train Run\nUses stamina; causes muscle strain");
  }

  /// <summary>
  /// Distance is rounded to whole metres, for example 1234.6 becomes 1235 m.
  /// </summary>
  private static string Distance(Player? player) => player ? $"\nTreadmill distance: {RunDistance.Metres(player!):0} m" : "";

  /// <summary>
  /// Only the local player may start a request; other clients' interactions are refused. Pressing
  /// use again while running stops training.
  /// </summary>
  public bool Interact(Humanoid user, bool hold, bool alt) {
    if (hold || !initialized || !view!.IsValid()) {
      return false;
    }
    Player? player = user as Player;
    if (!player || player != Player.m_localPlayer) {
      return false;
    }
    if (runner == player) {
      StopTraining();
      return true;
    }
    if (!CanStart(player)) {
      return false;
    }
    if (HasOccupant()) {
      player.Message(MessageHud.MessageType.Center, "This treadmill is in use.");
      return false;
    }
    // Clears any training or request this client has on another treadmill before starting a new
    // one, keeping the single active and pending slots consistent.
    if (active) {
      active!.StopTraining();
    }
    if (pending) {
      pending!.CancelRequest();
    }
    requestingPlayer = player;
    pending = this;
    userId = player.GetZDOID();
    // Zero is reserved for a cleared reservation and is rejected by RequestUse, so a counter that
    // wraps to zero is advanced once more.
    token = ++nextToken;
    if (token == 0) {
      token = ++nextToken;
    }
    userArguments = [userId, token];
    // The owner has 3 seconds to answer; after that Update or ReceiveLease cancels the request.
    requestTimeout = Time.time + 3f;
    // The parameterless-target InvokeRPC is routed to the ZDO owner, which is the only peer whose
    // RequestUse acts.
    view.InvokeRPC(RequestRpc, userArguments);
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

  private bool CanStart(Player player) {
    // Fully idle, local, able to move and take input, has stamina, and stands within 3 m of the
    // attach point (squared distance under 9).
    return isActiveAndEnabled && player && player.isActiveAndEnabled && player == Player.m_localPlayer
      && !player.IsDead() && !player.IsTeleporting() && !player.IsAttached()
      && !player.IsEncumbered() && !player.IsCrouching() && !player.InDodge()
      && !player.InAttack() && !player.InPlaceMode() && !player.IsSwimming()
      && !player.IsFlying() && !player.IsDebugFlying() && player.CanMove()
      && player.HaveStamina() && TakeInput(player)
      && (player.transform.position - attachPoint!.position).sqrMagnitude < UseDistance * UseDistance;
  }

  /// <summary>
  /// Network time in ticks, or 0 with no ZNet, so any positive lease reads as unexpired then.
  /// </summary>
  private static long NetworkTicks => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;

  /// <summary>
  /// The seat counts as taken only while a user is recorded and its lease expiry lies in the
  /// future; an expired record reads as free.
  /// </summary>
  private bool HasOccupant() {
    return initialized && view && view!.IsValid()
      && view.GetZDO().GetZDOID(UserKey) != ZDOID.None
      && view.GetZDO().GetLong(LeaseKey) > NetworkTicks;
  }

  /// <summary>
  /// The user's ZDO must be owned by the sending peer, so a peer can only book for its own player,
  /// and that player must be loaded here, alive, not teleporting and within range.
  /// </summary>
  private bool VerifyUser(long sender, ZDOID id) {
    ZDO? zdo = ZDOMan.instance.GetZDO(id);
    if (zdo == null || zdo.GetOwner() != sender) {
      return false;
    }
    List<Player> players = Player.GetAllPlayers();
    for (int i = 0; i < players.Count; i++) {
      Player player = players[i];
      if (player.GetZDOID() == id) {
        return !player.IsDead() && !player.IsTeleporting()
          && (player.transform.position - attachPoint!.position).sqrMagnitude < UseDistance * UseDistance;
      }
    }
    return false;
  }

  /// <summary>
  /// A reservation matches only when user, sending peer and token all agree, so a stale token from
  /// the same player does not match.
  /// </summary>
  private bool MatchesReservation(long sender, ZDOID id, int requestToken) {
    ZDO zdo = view!.GetZDO();
    return zdo.GetZDOID(UserKey) == id && zdo.GetLong(PeerKey) == sender
      && zdo.GetInt(TokenKey) == requestToken;
  }

  private void RequestUse(long sender, ZDOID id, int requestToken) {
    if (!initialized || !view!.IsOwner()) {
      return;
    }
    // A lease of 0 in the reply means refused; the reply is sent either way so the requester is
    // not left waiting for the timeout.
    long lease = 0L;
    if (isActiveAndEnabled && requestToken != 0 && VerifyUser(sender, id)
        && (!HasOccupant() || MatchesReservation(sender, id, requestToken))) {
      ZDO zdo = view.GetZDO();
      zdo.Set(UserKey, id);
      zdo.Set(PeerKey, sender);
      zdo.Set(TokenKey, requestToken);
      lease = NetworkTicks + LeaseTicks;
      zdo.Set(LeaseKey, lease);
    }
    view.InvokeRPC(sender, LeaseRpc, id, requestToken, lease);
  }

  private void RenewUse(long sender, ZDOID id, int requestToken) {
    if (!initialized || !view!.IsOwner()) {
      return;
    }
    long lease = 0L;
    // Only an existing, unexpired reservation matching this request is extended; an expired one is
    // not revived, and the zero reply makes the client stop.
    if (isActiveAndEnabled && HasOccupant() && MatchesReservation(sender, id, requestToken)
        && VerifyUser(sender, id)) {
      lease = NetworkTicks + LeaseTicks;
      view.GetZDO().Set(LeaseKey, lease);
    }
    view.InvokeRPC(sender, LeaseRpc, id, requestToken, lease);
  }

  private void ReceiveLease(long sender, ZDOID id, int requestToken, long lease) {
    // Lease replies are accepted only from the current ZDO owner.
    if (!initialized || !view!.IsValid() || sender != view.GetZDO().GetOwner()) {
      return;
    }
    // A reply for a request this client has moved on from is refused locally, and a granted one is
    // handed back so the seat is not held for nobody.
    if (id != userId || requestToken != token) {
      if (lease > 0L) {
        view.InvokeRPC(ReleaseRpc, id, requestToken);
      }
      return;
    }
    if (runner) {
      // During training a renewal either extends the local expiry or, if zero or already past,
      // ends training.
      if (lease <= NetworkTicks) {
        StopTraining();
      } else {
        confirmedLease = lease;
      }
      return;
    }
    Player? player = requestingPlayer;
    if (pending != this || !player
        || Time.time > requestTimeout || !CanStart(player!) || lease <= NetworkTicks) {
      if (player && lease <= NetworkTicks) {
        player.Message(MessageHud.MessageType.Center, "The treadmill is unavailable.");
      }
      // If this treadmill is still the pending one, CancelRequest below sends the release itself,
      // so a direct release is only needed when it is not.
      if (lease > 0L && pending != this) {
        view.InvokeRPC(ReleaseRpc, id, requestToken);
      }
      CancelRequest();
      return;
    }

    confirmedLease = lease;
    requestingPlayer = null;
    pending = null;
    if (active) {
      active!.StopTraining();
    }
    active = this;
    runner = player;
    runner!.m_onDamaged += OnRunnerDamaged;
    runner.m_onDeath += OnRunnerDeath;
    runner.m_autoRun = false;
    runner.SetMoveDir(Vector3.zero);
    runner.SetRun(false);
    StopEmote(runner);
    // Attaches the player to the run point in the onGround pose; if the game refuses the attach,
    // the check below ends training at once.
    runner.AttachStart(attachPoint, gameObject, true, false, false, "onGround", new Vector3(-1.45f, -0.45f, 0f), null);
    nextHeartbeat = Time.time + 1f;
    if (runner.GetAttachPoint() != attachPoint) {
      StopTraining();
    }
  }

  private void ReleaseUse(long sender, ZDOID id, int requestToken) {
    // Only the owner clears, and only for the reservation that matches, so a late release for an
    // old token leaves a newer booking intact.
    if (initialized && view!.IsOwner() && MatchesReservation(sender, id, requestToken)) {
      ClearReservation();
    }
  }

  private void ClearReservation() {
    ZDO zdo = view!.GetZDO();
    zdo.Set(UserKey, ZDOID.None);
    zdo.Set(PeerKey, 0L);
    zdo.Set(TokenKey, 0);
    zdo.Set(LeaseKey, 0L);
  }

  private void Update() {
    if (!initialized || !view || !view!.IsValid()) {
      StopTraining();
      CancelRequest();
      return;
    }
    // The owner wipes a reservation whose lease has run out, so expired data does not linger in
    // the ZDO.
    if (view.IsOwner() && view.GetZDO().GetZDOID(UserKey) != ZDOID.None && !HasOccupant()) {
      ClearReservation();
    }
    if (requestingPlayer && (Time.time > requestTimeout || !CanStart(requestingPlayer!))) {
      CancelRequest();
    }
    // Training stops on losing the attach, input, stamina or the lease; the lease check is the
    // last guard if heartbeats stop getting renewed.
    if (runner && (!IsTraining(runner) || !CanContinueTraining(runner!)
        || !runner!.HaveStamina() || confirmedLease <= NetworkTicks)) {
      StopTraining();
    }
    // Heartbeats are sent once per second with the same user and token used in the request.
    if (runner && Time.time >= nextHeartbeat) {
      nextHeartbeat = Time.time + 1f;
      view.InvokeRPC(HeartbeatRpc, userArguments);
    }
    if (visual && HasOccupant()) {
      // The belt moves at the local runner's real run speed, or at a fixed 6 when another player
      // is on it.
      visual!.Advance((runner ? runner!.m_runSpeed * RunSpeedFactor(runner) : 6f), Time.deltaTime);
    }
  }

  private static bool CanContinueTraining(Player player) {
    // Input is normally required, but an open inventory is tolerated as long as no chat, console,
    // text entry, menu, map, free camera, barber screen or build search field has focus.
    return TakeInput(player)
      || (InventoryGui.IsVisible() && !player.IsDead() && !player.InCutscene()
        && !player.IsTeleporting()
        && (!Chat.instance || !Chat.instance.HasFocus())
        && !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible()
        && !Menu.IsVisible() && (!TextViewer.instance || !TextViewer.instance.IsVisible())
        && !Minimap.IsOpen() && !GameCamera.InFreeFly() && !PlayerCustomizaton.IsBarberGuiVisible()
        && Hud.instance && !Hud.instance.m_buildUi.SearchFieldFocused);
  }

  private void Train(Player player, float dt) {
    if (!IsTraining(player) || !view || !view!.IsValid() || confirmedLease <= NetworkTicks
        || !CanContinueTraining(player) || !player.HaveStamina() || player.IsEncumbered() || player.IsCrouching()
        || player.InDodge() || !player.CanMove() || player.IsSwimming() || player.IsFlying()
        || player.IsDebugFlying()) {
      StopTraining();
      return;
    }
    // The run flag is forced on only for the CheckRun call, which applies run stamina and skill
    // gain, and the finally block restores it even if the call throws.
    bool oldRun = RunInput(player);
    bool moving;
    try {
      checkingRun = true;
      RunInput(player) = true;
      // Checks running along the treadmill's facing; a false result, for example when stamina runs
      // out, stops training.
      moving = CheckRun(player, attachPoint!.forward, dt);
    } finally {
      RunInput(player) = oldRun;
      checkingRun = false;
    }
    if (!moving) {
      StopTraining();
      return;
    }
    RunDistance.Add(player, player.m_runSpeed * RunSpeedFactor(player), dt);
    // Marks the player as running and reapplies the attach pose, then feeds the animator full
    // forward speed with no sideways or turning motion so the run animation plays in place.
    Running(player) = true;
    UpdateAttach(player);
    ZSyncAnimation animation = player.GetZAnim();
    animation.SetFloat(ForwardSpeed, player.m_runSpeed * RunSpeedFactor(player));
    animation.SetFloat(SideSpeed, 0f);
    animation.SetFloat(TurnSpeed, 0f);
    animation.SetBool(OnGround, true);
    animation.SetBool(InWater, false);
    animation.SetBool(Flying, false);
    animation.SetBool(Encumbered, false);
  }

  private void OnRunnerDamaged(float damage, Character attacker) {
    // Any hit that does positive damage knocks the player off; zero-damage events are ignored.
    if (damage > 0f) {
      StopTraining();
    }
  }

  private void OnRunnerDeath() {
    StopTraining();
  }

  private void CancelRequest() {
    // Returns early when this treadmill has no request, so repeated calls send at most one
    // release.
    if (pending != this && requestingPlayer == null) {
      return;
    }
    if (pending == this) {
      pending = null;
    }
    requestingPlayer = null;
    if (view && view!.IsValid() && userArguments != null) {
      view.InvokeRPC(ReleaseRpc, userArguments);
    }
    // Arguments are kept while running because heartbeats and the final release in StopTraining
    // still need them.
    if (!runner) {
      userArguments = null;
    }
  }

  private void StopTraining() {
    // Runner is cleared before detaching so the AttachStop postfix and damage handlers do not call
    // back in.
    Player? player = runner;
    runner = null;
    if (active == this) {
      active = null;
    }
    // The C# null check unsubscribes even when the Unity object is already destroyed, while the
    // Unity check below guards calls that need a live player.
    if (player != null) {
      player.m_onDamaged -= OnRunnerDamaged;
      player.m_onDeath -= OnRunnerDeath;
      if (player) {
        Running(player) = false;
        if (player.GetAttachPoint() == attachPoint) {
          player.AttachStop();
        }
        ZSyncAnimation animation = player.GetZAnim();
        if (animation) {
          animation.SetFloat(ForwardSpeed, 0f);
          animation.SetFloat(SideSpeed, 0f);
          animation.SetFloat(TurnSpeed, 0f);
        }
      }
      if (view && view!.IsValid() && userArguments != null) {
        view.InvokeRPC(ReleaseRpc, userArguments);
      }
      userArguments = null;
    }
    confirmedLease = 0L;
  }

  /// <summary>
  /// Besides local cleanup, an owning peer drops the reservation so the seat does not stay booked
  /// for a disabled treadmill.
  /// </summary>
  private void OnDisable() {
    StopTraining();
    CancelRequest();
    if (initialized && view && view!.IsValid() && view.IsOwner()) {
      ClearReservation();
    }
  }

  private void OnDestroy() {
    StopTraining();
    CancelRequest();
    instances.Remove(this);
  }

  /// <summary>
  /// Order matters: local training and requests end first, then every instance is disabled, then
  /// the piece is taken off the Hammer table, unregistered and destroyed, and the visual resources
  /// are released last.
  /// </summary>
  internal static void Shutdown() {
    if (pending) {
      pending!.CancelRequest();
    }
    if (active) {
      active!.StopTraining();
    }
    for (int i = instances.Count - 1; i >= 0; --i) {
      if (instances[i]) {
        instances[i].enabled = false;
      }
    }
    if (registeredPiece != null) {
      GameObject? prefab = registeredPiece.PiecePrefab;
      if (prefab) {
        PieceTable? table = PieceManager.Instance.GetPieceTable("Hammer");
        if (table) {
          table.m_pieces.Remove(prefab);
        }
        PieceManager.Instance.RemovePiece(registeredPiece);
        UnityEngine.Object.Destroy(prefab);
      }
      registeredPiece = null;
    }
    TreadmillVisual.Shutdown();
  }
}
