// The entity view prefabs of the level (raccoon, zombie, vehicle, rides, loot, ammo drop) carrying the game's view
// components over placeholder skeletons, and the entity prototypes baked from them with the 003 adapters.
using Quantum;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using RaccoonHeist.Security;
using Adapters = Quantum.Prototypes.Unity;

namespace RaccoonHeist.Player {
  // A quadruped raccoon skeleton skinned by one placeholder mesh: spine, head, tail and four leg chains.
  sealed class RaccoonSkeleton {
    public Transform Visual, Body, Pelvis, Chest, Neck, Head, Jaw, LowerBite, LeftEar, RightEar;
    public Transform[] Spine, Tail;
    /// <summary>
    /// Indices 0 and 1 are the front legs, hung from Chest, and the carry and driver rigs reuse
    /// them as arms; indices 2 and 3 are the rear legs, hung from Pelvis.
    /// </summary>
    public Leg[] Legs = new Leg[4];   // front left, front right, rear left, rear right
    public SkinnedMeshRenderer Skin;
    /// <summary>
    /// Built from the layer names handed to the constructor, so the ride, vehicle-occupant and menu
    /// figures, which pass no names, get an Animator with no extra layers.
    /// </summary>
    public Animator Animator;
    /// <summary>
    /// Each Leg holds one limb chain in order from the shoulder or hip down to Contact, the last
    /// and lowest bone; the constructor loop fills all six fields.
    /// </summary>
    public sealed class Leg { public Transform Upper, Middle, Lower, Ankle, Toe, Contact; }

    /// <summary>
    /// The bones are built under a "Visual" child rather than under root itself, so callers can put
    /// movement components on root and the posing rigs on Visual.
    /// </summary>
    public RaccoonSkeleton(GameObject root, params string[] layers) {
      Visual = root.Child("Visual").transform;
      Animator = Visual.gameObject.Animator(layers);
      // Body has a zero offset and is the common ancestor of every bone; Skin.bones and the stop
      // transition's bone list are both gathered from it.
      Body = Visual.Bone("Body", Vector3.zero);
      // With no bone rotated, the offsets add up to these positions: Pelvis at (0, .32, -.18);
      // Spine, Chest and UpperChest take UpperChest to (0, .38, .16); Neck and Head then take the
      // head to (0, .48, .28).
      Pelvis = Body.Bone("Pelvis", new Vector3(0, .32f, -.18f));
      var spine0 = Pelvis.Bone("Spine", new Vector3(0, .02f, .12f));
      Chest = spine0.Bone("Chest", new Vector3(0, .02f, .12f));
      var spine2 = Chest.Bone("UpperChest", new Vector3(0, .02f, .1f));
      // Chest is also the middle Spine entry, so a rig that drives Spine and one that drives Chest
      // move the same transform.
      Spine = new[] { spine0, Chest, spine2 };
      Neck = spine2.Bone("Neck", new Vector3(0, .05f, .06f));
      Head = Neck.Bone("Head", new Vector3(0, .05f, .06f));
      Jaw = Head.Bone("Jaw", new Vector3(0, -.03f, .06f));
      LowerBite = Jaw.Bone("LowerBite", new Vector3(0, 0, .05f));
      LeftEar = Head.Bone("LeftEar", new Vector3(-.04f, .06f, 0));
      RightEar = Head.Bone("RightEar", new Vector3(.04f, .06f, 0));
      var tail = Pelvis.Bone("Tail1", new Vector3(0, 0, -.08f));
      // The third slot starts as null and the next line fills it from Tail[1], so Tail is only
      // complete once both statements have run.
      Tail = new[] { tail, tail.Bone("Tail2", new Vector3(0, 0, -.1f)), null };
      Tail[2] = Tail[1].Bone("Tail3", new Vector3(0, 0, -.1f));
      // Each leg's bone names get these prefixes, which keeps the names unique across the four
      // chains.
      string[] names = { "FrontLeft", "FrontRight", "RearLeft", "RearRight" };
      for (int i = 0; i < 4; i++) {
        // Even indices get x -.07 (left) and odd ones x .07 (right); indices below 2 hang from
        // Chest. For example, i = 3 gives a Pelvis child at x .07, named "RearRightUpper".
        var parent = i < 2 ? Chest : Pelvis;
        var upper = parent.Bone(names[i] + "Upper", new Vector3(i % 2 == 0 ? -.07f : .07f, -.03f, 0));
        var middle = upper.Bone(names[i] + "Middle", new Vector3(0, -.1f, 0));
        var lower = middle.Bone(names[i] + "Lower", new Vector3(0, -.1f, 0));
        // The paw bone is stored as Ankle. Summed, the chain drops .34 below its parent bone. With
        // no rotation, the rear Contact ends about .02 below Body (.32 − .34) and the front one
        // about .02 above it (.36 − .34).
        var ankle = lower.Bone(names[i] + "Paw", new Vector3(0, -.08f, 0));
        var toe = ankle.Bone(names[i] + "Toe", new Vector3(0, -.02f, .03f));
        Legs[i] = new Leg { Upper = upper, Middle = middle, Lower = lower, Ankle = ankle, Toe = toe, Contact = toe.Bone(names[i] + "Contact", new Vector3(0, -.01f, 0)) };
      }
      // The skin gets a fresh empty Mesh, so it draws nothing until vertices are assigned; the
      // carry rig later receives this same Mesh object as UprightMesh.
      Skin = Visual.gameObject.Child("Skin").AddComponent<SkinnedMeshRenderer>();
      Skin.sharedMesh = new Mesh { name = "Raccoon skin" };
      // The bone list is gathered once here, so transforms hung under Body later, such as the
      // mouth, carry, overhead and back sockets, are not part of Skin.bones.
      Skin.bones = Body.GetComponentsInChildren<Transform>(true);
      Skin.rootBone = Body;
      Skin.sharedMaterial = Art.Material("Raccoon");
    }

    /// <summary>
    /// Builds a fresh RaccoonRig.Leg on each call, with the paw set to Ankle; the sole height of
    /// .02 equals the Toe bone's drop below the paw.
    /// </summary>
    public RaccoonRig.Leg RigLeg(int i) => new RaccoonRig.Leg { upper = Legs[i].Upper, middle = Legs[i].Middle, lower = Legs[i].Lower, paw = Legs[i].Ankle, soleHeight = .02f };
  }

  /// <summary>
  /// All fields are static and stay null until Build runs, so Build has to run before anything
  /// reads a view or bakes one of these prototypes.
  /// </summary>
  static class Prefabs {
    public static EntityView Raccoon, Zombie, Car, Skateboard, Scooter, Loot, AmmoDrop;
    public static GameObject RidePrototype, LootPrototype, BulletPrototype;
    /// <summary>
    /// This single instance is shared by the raccoon turret, every gun model, the car explosion and
    /// both roof-gun feedback slots, so a change to one of its assets affects all of them.
    /// </summary>
    public static WeaponFeedback Feedback;

    /// <summary>
    /// Bakes the view's prefab, which gives a prototype only for views whose prefab has had a
    /// QuantumEntityPrototype added (Car and AmmoDrop in Build).
    /// </summary>
    public static EntityPrototype Bake(EntityView view) => Bake(view.Prefab);
    public static EntityPrototype Bake(GameObject prefab) => QuantumEntityPrototypeConverter.Bake(prefab);

    /// <summary>
    /// QuantumEntityView is added before the build callback runs, and the returned EntityView pairs
    /// the new prefab with the same name.
    /// </summary>
    static EntityView View(string name, System.Action<GameObject> build) {
      var prefab = Engine.CreatePrefab(name, go => { go.AddComponent<QuantumEntityView>(); build(go); });
      return new EntityView { Name = name, Prefab = prefab };
    }
    /// <summary>
    /// A null view leaves the prototype's View unset; the adapters are appended in argument order.
    /// </summary>
    static GameObject Prototype(string name, EntityView view, params QuantumUnityPrototypeAdapter[] adapters) => Engine.CreatePrefab(name, go => {
      var entity = go.AddComponent<QuantumEntityPrototype>();
      if (view != null) entity.View = view;
      entity.Adapters.AddRange(adapters);
    });

    /// <summary>
    /// Feedback is filled first because BuildRaccoon and BuildCar store it while the views are
    /// built; the car and ammo-drop prefabs then double as their own entity prototypes.
    /// </summary>
    public static void Build() {
      Feedback = ScriptableObject.CreateInstance<WeaponFeedback>();
      Feedback.TracerMaterial = Art.Material("Tracer"); Feedback.SparkMaterial = Art.Material("Spark");
      Feedback.FlashMaterial = Art.Material("Flash"); Feedback.SmokeMaterial = Art.Material("Smoke"); Feedback.ExplosionMaterial = Art.Material("Explosion");
      Feedback.FlashlightBeamShader = Shader.Find("Heist/Barrel Flashlight"); Feedback.ReloadVaporMaterial = Art.Material("Vapour");
      Feedback.ShotClips = new[] { Art.Clip("Shot") }; Feedback.ImpactClip = Art.Clip("Impact"); Feedback.FlashlightClick = Art.Clip("Click"); Feedback.ExplosionClip = Art.Clip("Explosion");
      Raccoon = View("Raccoon", BuildRaccoon);
      Zombie = View("Zombie", BuildZombie);
      AmmoDrop = View("Ammo drop", go => {
        var view = go.AddComponent<QuantumAmmoDropView>();
        view.Icon = go.Child("Icon", Vector3.up * .4f).Model("Ammo icon");
        view.GlowLight = go.Child("Glow").AddComponent<Light>();
      });
      Loot = View("Cash bag", go => {
        go.AddComponent<BoxCollider>().size = new Vector3(.6f, .4f, .4f);
        go.Child("Model").Model("Bag");
        go.AddComponent<QuantumLootView>().CarryMode = HeistCarryMode.TwoPaws;
      });
      // Both rides use BuildRide; the config passed in decides between the skate rig and the
      // scooter rig.
      Skateboard = View("Skateboard", go => BuildRide(go, Level.Skateboard));
      Scooter = View("Scooter", go => BuildRide(go, Level.Scooter));
      Car = View("Hatchback", BuildCar);
      // The prototype sits on the view prefab itself and points back at Car, so baking Car yields
      // a vehicle entity that carries its own view.
      var car = Car.Prefab.AddComponent<QuantumEntityPrototype>();
      car.View = Car;
      car.Adapters.Add(new Adapters.HeistVehiclePrototype());
      // Ride, Loot and Bullet are prototypes without a view; only Ride gets an adapter, a
      // HeistRidePrototype with Grounded set.
      RidePrototype = Prototype("Ride", null, new Adapters.HeistRidePrototype { Grounded = true });
      LootPrototype = Prototype("Loot", null);
      BulletPrototype = Prototype("Bullet", null);
      // The bullet prototype is the only one here with HasTransform3D switched off.
      BulletPrototype.GetComponent<QuantumEntityPrototype>().HasTransform3D = false;
      // Like the car, the ammo-drop view prefab becomes its own prototype, but with no adapters.
      AmmoDrop.Prefab.AddComponent<QuantumEntityPrototype>().View = AmmoDrop;
    }

    /// <summary>
    /// Builds a new asset on every call, so each raccoon build gets its own copy. Every action
    /// except CycleCamera has both a keyboard or mouse binding and a gamepad binding.
    /// </summary>
    static InputActionAsset Actions() {
      var asset = ScriptableObject.CreateInstance<InputActionAsset>();
      var player = asset.AddActionMap("Player");
      // W, S, A and D feed one 2D vector through the composite; the gamepad stick is added to the
      // same action on the next line, so either device drives Move.
      player.AddAction("Move").AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
      player.FindAction("Move").AddBinding("<Gamepad>/leftStick");
      // Look is given no type, so it keeps the default Value type, and mouse delta and the right
      // stick both feed it.
      player.AddAction("Look", binding: "<Mouse>/delta").AddBinding("<Gamepad>/rightStick");
      player.AddAction("Jump", InputActionType.Button, "<Keyboard>/space").AddBinding("<Gamepad>/buttonSouth");
      player.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift").AddBinding("<Gamepad>/leftStickPress");
      player.AddAction("Crouch", InputActionType.Button, "<Keyboard>/c").AddBinding("<Gamepad>/rightStickPress");
      player.AddAction("CycleCamera", InputActionType.Button, "<Keyboard>/tab");
      return asset;
    }

    /// <summary>
    /// Builds the player raccoon on the view prefab: the skeleton, the movement components on root,
    /// the follow-camera rig, the posing rigs on Visual, the carry rig, the gun and the melee view.
    /// Components are created before being wired because many of them reference each other.
    /// </summary>
    static void BuildRaccoon(GameObject go) {
      // The five names become the skeleton Animator's layers.
      var skeleton = new RaccoonSkeleton(go, "Box Carry", "Overhead Carry", "Burglar Sneak", "Melee", "Hurt");
      var view = go.AddComponent<QuantumRaccoonView>();
      var capsule = go.AddComponent<CharacterController>();
      var motor = go.AddComponent<RaccoonMotor>();
      var traversal = go.AddComponent<RaccoonTraversal>();
      var cadence = go.AddComponent<RaccoonPoseCadence>();
      var input = go.AddComponent<RaccoonInput>().Set("actions", Actions());
      var target = go.AddComponent<SecurityCameraTarget>();
      // The follow camera rig: a pivot, the brain on the output camera and the three Cinemachine views.
      var pivot = go.Child("Camera pivot").transform;
      var cameraObject = go.Child("Follow camera");
      var camera = cameraObject.AddComponent<Camera>();
      var listener = cameraObject.AddComponent<AudioListener>();
      var brain = cameraObject.AddComponent<CinemachineBrain>();
      // There is one Cinemachine camera per view mode; third person uses ThirdPersonFollow, while
      // top down and isometric both use CinemachineFollow.
      var third = go.Child("Third person").AddComponent<CinemachineCamera>();
      third.gameObject.AddComponent<CinemachineThirdPersonFollow>();
      var top = go.Child("Top down").AddComponent<CinemachineCamera>();
      top.gameObject.AddComponent<CinemachineFollow>();
      var iso = go.Child("Isometric").AddComponent<CinemachineCamera>();
      iso.gameObject.AddComponent<CinemachineFollow>();
      // The follow script sits on the output camera object and gets the skin as its visibility
      // renderer, with Head and Chest as its probe points.
      var follow = cameraObject.AddComponent<RaccoonCamera>().Set("target", go.transform).Set("motor", motor).Set("input", input).Set("trackingPivot", pivot)
        .Set("brain", brain).Set("thirdPersonCamera", third).Set("topDownCamera", top).Set("isometricCamera", iso)
        .Set("visibilityRenderers", new[] { skeleton.Skin }).Set("visibilityProbes", new[] { skeleton.Head, skeleton.Chest });
      view.Motor = motor; view.Traversal = traversal; view.Input = input; view.FollowCamera = follow; view.Capsule = capsule; view.Target = target;
      // Only the output camera, its listener, the brain and the follow script go into this group;
      // the three Cinemachine cameras are left out.
      view.OwnerOnly = new Behaviour[] { camera, listener, brain, follow };
      view.VisualRenderer = skeleton.Skin;
      // The same cadence instance is handed to RaccoonRig and the carry rig below, so all three
      // share one source.
      cadence.Set("skeleton", skeleton.Body);
      // This rig is reused as the animation's weaponRig, as GroundRig for the carry and combat
      // views, and as the turret's BodyRig.
      var rig = skeleton.Visual.gameObject.AddComponent<RaccoonRig>().Set("motor", motor).Set("traversal", traversal).Set("visual", skeleton.Visual)
        .Set("head", skeleton.Head).Set("jaw", skeleton.Jaw).Set("lookReference", go.transform).Set("spine", skeleton.Spine).Set("tail", skeleton.Tail)
        .Set("legs", new[] { skeleton.RigLeg(0), skeleton.RigLeg(1), skeleton.RigLeg(2), skeleton.RigLeg(3) }).Set("poseCadence", cadence);
      // The bone list is read before the sockets and gun are hung under Body and Chest further
      // down, so those transforms are not in it.
      var stop = skeleton.Visual.gameObject.AddComponent<RaccoonStopTransition>().Set("motor", motor).Set("animator", skeleton.Animator)
        .Set("bones", skeleton.Body.GetComponentsInChildren<Transform>(true));
      var paws = new RaccoonStopTransition.Paw[4];
      // The stop transition's paw tip is Ankle, not Toe or Contact.
      for (int i = 0; i < 4; i++) paws[i] = new RaccoonStopTransition.Paw { upper = skeleton.Legs[i].Upper, middle = skeleton.Legs[i].Middle, lower = skeleton.Legs[i].Lower, tip = skeleton.Legs[i].Ankle };
      stop.Set("paws", paws);
      skeleton.Visual.gameObject.AddComponent<RaccoonAnimation>().Set("motor", motor).Set("animator", skeleton.Animator).Set("traversal", traversal)
        .Set("stopTransition", stop).Set("weaponRig", rig);
      // The carry rig uses front legs 0 and 1 as arms and gets its own new RigLeg objects for hind
      // legs 2 and 3, separate from the ones given to RaccoonRig.
      var carry = go.AddComponent<RaccoonCarryRig>();
      carry.View = view; carry.Animator = skeleton.Animator; carry.GroundRig = rig; carry.StopRig = stop; carry.BodyRoot = skeleton.Body;
      // These sockets are added after the skin's bone list was taken, so they can move without
      // deforming the skin.
      carry.MouthSocket = skeleton.Head.Bone("Mouth socket", new Vector3(0, -.02f, .08f));
      carry.CarrySocket = skeleton.Chest.Bone("Carry socket", new Vector3(0, 0, .25f));
      carry.OverheadSocket = skeleton.Head.Bone("Overhead socket", new Vector3(0, .3f, 0));
      // UprightMesh is the same Mesh object as the skin's sharedMesh, not a copy.
      carry.Jaw = skeleton.Jaw; carry.LowerBitePoint = skeleton.LowerBite; carry.Skin = skeleton.Skin; carry.UprightMesh = skeleton.Skin.sharedMesh;
      carry.LeftArm = new[] { skeleton.Legs[0].Upper, skeleton.Legs[0].Middle, skeleton.Legs[0].Lower };
      carry.RightArm = new[] { skeleton.Legs[1].Upper, skeleton.Legs[1].Middle, skeleton.Legs[1].Lower };
      carry.LeftPaw = skeleton.Legs[0].Ankle; carry.RightPaw = skeleton.Legs[1].Ankle;
      carry.HindLegs = new[] { skeleton.RigLeg(2), skeleton.RigLeg(3) };
      // The upright spine runs Chest, UpperChest, Neck, so it leaves out the first Spine bone.
      carry.Chest = skeleton.Chest; carry.UprightSpine = new[] { skeleton.Chest, skeleton.Spine[2], skeleton.Neck }; carry.Head = skeleton.Head;
      carry.Tail = skeleton.Tail; carry.PoseCadence = cadence;
      // The hand gun on the back socket, and the melee/hurt presentation.
      var turret = go.AddComponent<QuantumTurretView>();
      // The turret's own Barrels and Muzzles below hang directly on Pitch, apart from the
      // per-model barrels that Gun builds under each weapon root.
      var (back, mount, yaw, pitch, models) = Gun(skeleton.Chest);
      turret.BackSocket = back; turret.Mount = mount; turret.Yaw = yaw; turret.Pitch = pitch; turret.WeaponModels = models;
      turret.Barrels = new[] { pitch.Bone("Barrel L", new Vector3(-.03f, 0, .2f)), pitch.Bone("Barrel R", new Vector3(.03f, 0, .2f)) };
      turret.Muzzles = new[] { turret.Barrels[0].Bone("Muzzle", new Vector3(0, 0, .1f)), turret.Barrels[1].Bone("Muzzle", new Vector3(0, 0, .1f)) };
      turret.Feedback = Feedback; turret.ShotAudio = go.Child("Shot audio").AddComponent<AudioSource>();
      turret.EjectionPort = pitch.Bone("Ejection port", new Vector3(.04f, .02f, .05f));
      turret.CasingMesh = Art.Mesh; turret.CasingMaterial = Art.Material("Casing");
      // The harness skin is bound to Chest alone and starts with an empty mesh.
      var harness = skeleton.Visual.gameObject.Child("Harness").AddComponent<SkinnedMeshRenderer>();
      harness.sharedMesh = new Mesh { name = "Harness" }; harness.bones = new[] { skeleton.Chest }; harness.sharedMaterial = Art.Material("Harness");
      turret.Harness = new[] { harness }; turret.PlayerView = view; turret.BodyRig = rig;
      var combat = go.AddComponent<QuantumRaccoonCombatView>();
      combat.Player = view; combat.Weapon = turret; combat.Animator = skeleton.Animator; combat.GroundRig = rig; combat.StopRig = stop;
      combat.SwingAudio = go.Child("Swing audio").AddComponent<AudioSource>(); combat.ImpactAudio = go.Child("Impact audio").AddComponent<AudioSource>();
      combat.SwingSound = Art.Clip("Swing"); combat.ContactSound = Art.Clip("Contact"); combat.HurtSound = Art.Clip("Hurt");
    }

    // The back-mounted gun: socket, mount, yaw and pitch pivots and the four weapon models (HeistHordeConfig.Weapons order).
    public static (Transform back, Transform mount, Transform yaw, Transform pitch, QuantumTurretView.WeaponModel[] models) Gun(Transform chest) {
      // Back socket sits .12 above the chest bone; mount, yaw and pitch all have zero offsets, so
      // they share one point and split the rotation into separate pivots.
      var back = chest.Bone("Back socket", new Vector3(0, .12f, 0));
      var mount = back.Bone("Mount", Vector3.zero);
      var yaw = mount.Bone("Yaw", Vector3.zero);
      var pitch = yaw.Bone("Pitch", Vector3.zero);
      var models = new QuantumTurretView.WeaponModel[4];
      for (int i = 0; i < 4; i++) {
        var root = pitch.Bone("Weapon " + i, Vector3.zero);
        root.gameObject.Model("Weapon");
        // Only weapon 0 starts active; the other three roots are built but inactive.
        root.gameObject.SetActive(i == 0);
        // With no rotation, each barrel sits .03 to the side and .2 forward of its model root, and
        // each muzzle .1 further on, so the muzzles end up .3 ahead of Pitch.
        var barrels = new[] { root.Bone("Barrel L", new Vector3(-.03f, 0, .2f)), root.Bone("Barrel R", new Vector3(.03f, 0, .2f)) };
        models[i] = new QuantumTurretView.WeaponModel { Root = root.gameObject, Barrels = barrels, Muzzles = new[] { barrels[0].Bone("Muzzle", new Vector3(0, 0, .1f)), barrels[1].Bone("Muzzle", new Vector3(0, 0, .1f)) },
          EjectionPort = root.Bone("Ejection port", new Vector3(.04f, .02f, .05f)), Feedback = Feedback };
      }
      // The tuple is unpacked by BuildRaccoon and by the main menu's MenuGun.
      return (back, mount, yaw, pitch, models);
    }

    static void BuildZombie(GameObject go) {
      var view = go.AddComponent<QuantumZombieView>();
      var visual = go.Child("Visual");
      // Only the Animator from Art.Humanoid is kept; the second value is discarded.
      var (animator, _) = Art.Humanoid(visual);
      var set = ScriptableObject.CreateInstance<ZombieAnimationSet>();
      // Group wraps one clip, rooted at "Hips", in an array, so each state set below holds exactly
      // one clip.
      AnimationClip[] Group(string name) => new[] { Art.Motion(name, "Hips") };
      set.Idle = Group("Idle"); set.Walk = Group("Walk"); set.Run = Group("Run"); set.Attack = Group("Attack"); set.Hit = Group("Hit"); set.Death = Group("Death");
      set.Emerge = Art.Motion("Emerge", "Hips"); set.SpawnStand = Art.Motion("Spawn stand", "Hips");
      // Each speed array holds one entry, matching the single clip in the Walk and Run groups.
      set.WalkClipSpeeds = new[] { 1.1f }; set.RunClipSpeeds = new[] { 2.55f };
      view.Animator = animator; view.VisualRoot = visual.transform; view.Animations = set;
      view.ContactMaterial = Art.Material("Contact shadow");
      view.Voices = new[] { Art.Clip("Groan") };
    }

    /// <summary>
    /// Builds a deck with front and rear wheels .3 either side of its centre, a rider skeleton with
    /// no animator layers, and either the skate rig or the scooter rig. Any kind other than
    /// Skateboard takes the scooter branch.
    /// </summary>
    static void BuildRide(GameObject go, HeistRideConfig config) {
      var view = go.AddComponent<QuantumRideView>();
      var visual = go.Child("Visual");
      var deck = visual.Child("Deck");
      deck.Model("Deck");
      view.Config = config; view.VisualRoot = visual.transform; view.Deck = deck.transform;
      view.Wheels = new[] { deck.transform.Bone("Wheel F", new Vector3(0, -.05f, .3f)), deck.transform.Bone("Wheel R", new Vector3(0, -.05f, -.3f)) };
      // Only a scooter gets a Handlebar; for a skateboard it stays null, which the grip lines
      // below test.
      if (config.Kind == HeistRideKind.Scooter) view.Handlebar = deck.transform.Bone("Handlebar", new Vector3(0, .8f, .3f));
      var rider = visual.Child("Rider");
      var skeleton = new RaccoonSkeleton(rider);
      view.RiderRoot = rider; view.RiderSkin = skeleton.Skin;
      view.PoseCadence = rider.AddComponent<RaccoonPoseCadence>().Set("skeleton", skeleton.Body);
      view.RollingAudio = go.Child("Rolling").AddComponent<AudioSource>();
      view.LandingAudio = go.Child("Landing").AddComponent<AudioSource>();
      view.LandingClip = Art.Clip("Landing");
      view.RollingAudio.clip = Art.Clip("Rolling");
      view.WeaponSocket = skeleton.Chest.Bone("Weapon socket", new Vector3(0, .12f, 0));
      // The foot targets are mirrored: the left one is .05 to the left and .15 forward, the right
      // one .05 to the right and .15 back.
      view.LeftFootTarget = deck.transform.Bone("Left foot", new Vector3(-.05f, .02f, .15f)); view.RightFootTarget = deck.transform.Bone("Right foot", new Vector3(.05f, .02f, -.15f));
      // On a scooter the grips sit .2 either side of the handlebar; without a handlebar, both
      // grips are the deck transform itself.
      view.LeftGrip = view.Handlebar != null ? view.Handlebar.Bone("Left grip", new Vector3(-.2f, 0, 0)) : deck.transform;
      view.RightGrip = view.Handlebar != null ? view.Handlebar.Bone("Right grip", new Vector3(.2f, 0, 0)) : deck.transform;
      view.Tail = skeleton.Tail;
      view.WeaponHarnessBones = new[] { skeleton.Chest };
      // The skate rig also takes Chest, the ears and each leg's Upper; the scooter rig's limbs
      // start at Middle and get no Upper.
      if (config.Kind == HeistRideKind.Skateboard) {
        var rig = rider.AddComponent<RaccoonSkateRig>();
        rig.Support = deck.transform; rig.Body = skeleton.Body; rig.Pelvis = skeleton.Pelvis; rig.Chest = skeleton.Chest; rig.Head = skeleton.Head;
        rig.Spine = skeleton.Spine; rig.Tail = skeleton.Tail; rig.LeftEar = skeleton.LeftEar; rig.RightEar = skeleton.RightEar;
        rig.Paws = new RaccoonSkateRig.Paw[4];
        for (int i = 0; i < 4; i++) { var l = skeleton.Legs[i]; rig.Paws[i] = new RaccoonSkateRig.Paw { Upper = l.Upper, Middle = l.Middle, Lower = l.Lower, Ankle = l.Ankle, Toe = l.Toe, Contact = l.Contact }; }
        view.SkateRig = rig;
      } else {
        var rig = rider.AddComponent<RaccoonScooterRig>();
        rig.Support = deck.transform; rig.Body = skeleton.Body; rig.Pelvis = skeleton.Pelvis; rig.Head = skeleton.Head; rig.Spine = skeleton.Spine; rig.Tail = skeleton.Tail;
        rig.Limbs = new RaccoonScooterRig.Limb[4];
        for (int i = 0; i < 4; i++) { var l = skeleton.Legs[i]; rig.Limbs[i] = new RaccoonScooterRig.Limb { Middle = l.Middle, Lower = l.Lower, Ankle = l.Ankle, Toe = l.Toe, Contact = l.Contact }; }
        view.ScooterRig = rig;
      }
    }

    static void BuildCar(GameObject go) {
      var view = go.AddComponent<QuantumVehicleView>();
      var body = go.Child("Body", new Vector3(0, .8f, 0));
      body.Model("Car paint");
      view.Body = body.transform;
      var wheels = new Transform[4];
      // Even i sits at x -.9 (left) and odd i at .9; i < 2 sits at z 1.9 (front), the rest at
      // -1.35. For example, i = 2 gives (-.9, .4, -1.35), the rear left wheel.
      for (int i = 0; i < 4; i++) wheels[i] = go.Child("Wheel " + i, new Vector3(i % 2 == 0 ? -.9f : .9f, .4f, i < 2 ? 1.9f : -1.35f)).transform;
      view.Wheels = wheels;
      var chase = go.Child("Chase camera");
      view.ChaseCamera = chase.AddComponent<Camera>();
      // The chase camera and its listener are both created disabled.
      view.ChaseCamera.enabled = false;
      view.Listener = chase.AddComponent<AudioListener>();
      view.Listener.enabled = false;
      view.Headlights = new[] { go.Child("Headlight", new Vector3(0, .8f, 2.3f)).AddComponent<Light>() };
      view.BrakeLights = new[] { go.Child("Brake light", new Vector3(0, .8f, -2.3f)).AddComponent<Light>() };
      // Trails and smoke get empty arrays rather than null.
      view.TireTrails = new TrailRenderer[0];
      view.TireSmoke = new ParticleSystem[0];
      view.Engine = go.Child("Engine").AddComponent<AudioSource>();
      view.Tires = go.Child("Tires").AddComponent<AudioSource>();
      view.Engine.clip = Art.Clip("Engine"); view.Tires.clip = Art.Clip("Tires");
      // Hull damage and the explosion that throws the body panel.
      var panel = body.GetComponent<MeshFilter>();
      // The body's MeshFilter gets a 1 × .5 × 2.6 box, and that same filter is the single panel
      // for both the explosion and the damage view.
      panel.sharedMesh = Art.Box(new Vector3(1, .5f, 2.6f));
      var explosion = go.AddComponent<VehicleExplosionView>();
      explosion.BreakawayParts = new[] { panel }; explosion.BreakawayRoots = new[] { body.transform };
      explosion.Feedback = Feedback; explosion.BurstMesh = Art.Mesh;
      var damage = go.AddComponent<VehicleDamageView>();
      // The engine point (0, .9, 1.8) sits near the front, close to the front-wheel line at z 1.9.
      damage.Panels = new[] { panel }; damage.EnginePosition = new Vector3(0, .9f, 1.8f);
      damage.SmokeMaterial = Art.Material("Engine smoke"); damage.FireMaterial = Art.Material("Engine fire"); damage.Explosion = explosion;
      view.DamageView = damage;
      // The roof gun of the gunner seat.
      var turret = go.AddComponent<VehicleTurretView>();
      // The roof gun's yaw sits 1.83 up and .3 back, the same z as the gunner seat below.
      var yaw = go.Child("Roof yaw", new Vector3(0, 1.83f, -.3f)).transform;
      var pitch = yaw.Bone("Roof pitch", Vector3.zero);
      turret.Vehicle = view; turret.Yaw = yaw; turret.Pitch = pitch;
      turret.RecoilPods = new[] { pitch.Bone("Pod L", new Vector3(-.48f, 0, .5f)), pitch.Bone("Pod R", new Vector3(.48f, 0, .5f)) };
      turret.MachineMuzzles = new Transform[4];
      // i % 2 alternates the pod and i < 2 picks the side. i = 0 is on pod L at x -.06, i = 1 on
      // pod R at -.06, i = 2 on pod L at .06 and i = 3 on pod R at .06, so each pod gets one
      // muzzle on each side.
      for (int i = 0; i < 4; i++) turret.MachineMuzzles[i] = turret.RecoilPods[i % 2].Bone("Machine muzzle " + i, new Vector3(i < 2 ? -.06f : .06f, -.1f, .66f));
      // Each recoil pod gets one cannon muzzle, .065 up and .72 forward.
      turret.HeavyMuzzles = new[] { turret.RecoilPods[0].Bone("Cannon muzzle", new Vector3(0, .065f, .72f)), turret.RecoilPods[1].Bone("Cannon muzzle", new Vector3(0, .065f, .72f)) };
      turret.MachineFeedback = Feedback; turret.HeavyFeedback = Feedback;
      turret.ProjectileMesh = Art.Mesh; turret.ExplosionMesh = Art.Mesh; turret.ProjectileMaterial = Art.Material("Projectile");
      view.RoofTurret = turret;
      // Driver and gunner figures, posed by their rigs and walked in and out by the boarding views.
      var leftDoor = go.Child("Left door", new Vector3(-.95f, .8f, .6f)).transform;
      var rightDoor = go.Child("Right door", new Vector3(.95f, .8f, .6f)).transform;
      view.DoorWindows = new[] { leftDoor.Bone("Window", Vector3.up * .3f), rightDoor.Bone("Window", Vector3.up * .3f) };
      (RaccoonDriverRig rig, VehicleBoardingView boarding, Transform socket) Occupant(string name, Vector3 seat, Transform grips) {
        // Each call builds its own skeleton with no animator layers and its own driver rig, and
        // adds another VehicleBoardingView to the car root, so the car ends up with two boarding
        // views.
        var root = go.Child(name, seat);
        var skeleton = new RaccoonSkeleton(root);
        var rig = root.AddComponent<RaccoonDriverRig>().Set("spine", skeleton.Chest).Set("head", skeleton.Head).Set("jaw", skeleton.Jaw)
          .Set("leftEar", skeleton.LeftEar).Set("rightEar", skeleton.RightEar).Set("tail", skeleton.Tail[0])
          .Set("leftArm", new[] { skeleton.Legs[0].Upper, skeleton.Legs[0].Middle, skeleton.Legs[0].Lower })
          .Set("rightArm", new[] { skeleton.Legs[1].Upper, skeleton.Legs[1].Middle, skeleton.Legs[1].Lower })
          .Set("leftPaw", skeleton.Legs[0].Ankle).Set("rightPaw", skeleton.Legs[1].Ankle)
          .Set("leftGrip", grips.Bone("Left grip", new Vector3(-.18f, 0, 0))).Set("rightGrip", grips.Bone("Right grip", new Vector3(.18f, 0, 0)));
        var boarding = go.AddComponent<VehicleBoardingView>().Set("leftDoor", leftDoor).Set("rightDoor", rightDoor);
        boarding.DriverRoot = skeleton.Visual; boarding.DriverMesh = skeleton.Skin;
        boarding.IdleClip = Art.Motion("Seated idle", "Body"); boarding.WalkClip = Art.Motion("Boarding walk", "Body");
        // The weapon socket uses the same .12 offset above Chest as the ride rider's socket.
        return (rig, boarding, skeleton.Chest.Bone("Weapon socket", new Vector3(0, .12f, 0)));
      }
      // The steering wheel is created before the driver, whose grips hang .18 either side of it;
      // the gunner's grips hang from the roof pitch, so they turn with the gun.
      view.SteeringWheel = go.Child("Steering wheel", new Vector3(-.42f, 1.1f, .5f)).transform;
      (view.DriverRig, view.Boarding, view.WeaponSocket) = Occupant("Driver", new Vector3(-.42f, .75f, .1f), view.SteeringWheel);
      (view.GunnerRig, view.GunnerBoarding, view.GunnerWeaponSocket) = Occupant("Gunner", new Vector3(0, 1.4f, -.3f), pitch);
    }
  }
}
