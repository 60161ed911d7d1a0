// The three scenes the game loads (MainMenu, Loading, ShopCoop), built in code from the game's own components,
// wired as the editor scenes would be.
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using UnityEngine;
using RaccoonHeist.Security;

namespace RaccoonHeist.Player {
  /// <summary>
  /// Builds each scene through callbacks registered with Engine. The scene paths are read from a
  /// HeistFrontend on a prefab, and the server settings, game settings and music player are created
  /// lazily and shared between scenes.
  /// </summary>
  static class Scenes {
    /// <summary>
    /// Created when the Scenes class is first initialised; the three path properties read it on
    /// each access.
    /// </summary>
    static readonly HeistFrontend Paths = Engine.CreatePrefab("Scene paths").AddComponent<HeistFrontend>();
    public static string MainMenu => Paths.MenuScene;
    public static string Loading => Paths.LoadingScene;
    public static string ShopCoop => Paths.GameplayScene;
    /// <summary>
    /// These three caches are created on first use and then reused, so every scene gets the same
    /// instances.
    /// </summary>
    static PhotonServerSettings server;
    static GameSettings settings;
    static HeistMusicPlayer musicPlayer;

    /// <summary>
    /// The scene keys come from the Paths properties; the streetlamp beam material is registered as
    /// a named resource.
    /// </summary>
    public static void Register() {
      Engine.RegisterScene(MainMenu, BuildMainMenu);
      Engine.RegisterScene(Loading, BuildLoading);
      Engine.RegisterScene(ShopCoop, BuildShopCoop);
      Engine.RegisterResource("StreetlampBeam", Art.Material("Streetlamp beam"));
    }

    /// <summary>
    /// Created once with a new empty AppSettings; the menu frontend and the gameplay session both
    /// receive this same object.
    /// </summary>
    static PhotonServerSettings Server() {
      if (server != null) return server;
      server = ScriptableObject.CreateInstance<PhotonServerSettings>();
      server.AppSettings = new AppSettings();
      return server;
    }
    /// <summary>
    /// Same lazy pattern: one GameSettings is shared by the menu atmosphere, the weather and the
    /// day–night cycle.
    /// </summary>
    static GameSettings Settings() => settings != null ? settings : settings = ScriptableObject.CreateInstance<GameSettings>();

    /// <summary>
    /// The player prefab with its two audio sources is made only on the first call. Each call
    /// builds a new one-track playlist and a new "Music" object, e.g. Music("Menu") plays the clip
    /// "Menu theme".
    /// </summary>
    static HeistMusicScene Music(string playlist) {
      if (musicPlayer == null) musicPlayer = Engine.CreatePrefab("Music player", go => {
        var player = go.AddComponent<HeistMusicPlayer>();
        player.SourceA = go.Child("Voice A").AddComponent<AudioSource>();
        player.SourceB = go.Child("Voice B").AddComponent<AudioSource>();
      }).GetComponent<HeistMusicPlayer>();
      var list = ScriptableObject.CreateInstance<HeistMusicPlaylist>();
      list.name = playlist;
      list.Tracks = new[] { new HeistMusicPlaylist.Track { Clip = Art.Clip(playlist + " theme") } };
      var music = new GameObject("Music").AddComponent<HeistMusicScene>();
      music.PlayerPrefab = musicPlayer; music.Playlist = list;
      return music;
    }

    // A raccoon figure posed by a looping clip, as on the menu stage and the loading screen.
    static MenuActor Actor(GameObject parent, string name, Vector3 position) {
      // The figure's skeleton has no extra animator layers, and its looping clip is rooted at
      // "Body".
      var go = parent.Child(name, position);
      var skeleton = new RaccoonSkeleton(go);
      var actor = go.AddComponent<MenuActor>();
      actor.Kind = MenuActor.Role.Raccoon; actor.Animator = skeleton.Animator; actor.Skin = skeleton.Skin;
      actor.Clip = Art.Motion("Idle", "Body");
      return actor;
    }

    static void BuildMainMenu() {
      var world = Level.World;
      var stage = new GameObject("Menu stage").AddComponent<MenuStage>();
      var cameraObject = stage.gameObject.Child("Menu camera");
      stage.Camera = cameraObject.AddComponent<Camera>();
      cameraObject.AddComponent<AudioListener>();
      stage.Focus = stage.gameObject.Child("Focus", Vector3.up).transform;
      var cast = stage.gameObject.Child("Cast");
      stage.CastRoot = cast.transform;
      // Crew x positions are i − 1.5, i.e. -1.5, -.5, .5 and 1.5, centred on the stage.
      for (int i = 0; i < 4; i++) stage.Crew[i] = Actor(cast, "Crew " + i, new Vector3(i - 1.5f, 0, 0));
      // Only crew member 0 carries a gun, hung from the skeleton bone named "Chest" through
      // Prefabs.Gun.
      var gun = stage.Crew[0].gameObject.AddComponent<MenuGun>();
      (gun.BackSocket, gun.Mount, gun.Yaw, gun.Pitch, gun.Weapons) = Prefabs.Gun(Art.Find(stage.Crew[0].transform, "Chest"));
      gun.CasingMesh = Art.Mesh; gun.CasingMaterial = Art.Material("Casing");
      stage.Crew[0].Gun = gun;
      var lobby = stage.gameObject.Child("Lobby").AddComponent<MenuLobbyStage>();
      lobby.CameraPose = lobby.gameObject.Child("Lobby camera", new Vector3(0, 1.6f, -5)).transform;
      for (int i = 0; i < 4; i++) {
        // Pedestal x positions are i × 1.5 − 2.25, i.e. -2.25, -.75, .75 and 2.25.
        var pedestal = lobby.gameObject.Child("Pedestal " + i, new Vector3(i * 1.5f - 2.25f, 0, 0));
        lobby.PedestalIndicators[i] = pedestal.Model("Pedestal light");
        lobby.NameAnchors[i] = pedestal.transform.Bone("Name", Vector3.up * 1.2f);
        // Each lobby figure stands .3 up on its pedestal, below the name anchor at 1.2.
        lobby.Crew[i] = Actor(pedestal, "Crew", Vector3.up * .3f);
      }
      stage.Lobby = lobby;
      var atmosphere = stage.gameObject.Child("Atmosphere").AddComponent<MenuAtmosphere>();
      atmosphere.Sun = atmosphere.gameObject.Child("Sun").AddComponent<Light>();
      atmosphere.Sun.type = LightType.Directional;
      atmosphere.Focus = stage.Focus;
      atmosphere.SkyShader = Shader.Find("Heist/Sky"); atmosphere.ParticleShader = Shader.Find("Heist/Particles");
      atmosphere.LightingSettings = Settings();
      stage.Atmosphere = atmosphere;
      // This frontend is a separate HeistFrontend from the one that holds the scene paths.
      var frontend = new GameObject("Frontend").AddComponent<HeistFrontend>();
      frontend.ServerSettings = Server(); frontend.World = world; frontend.Stage = stage; frontend.DisplayFont = Art.Font;
      frontend.Music = Music("Menu");
    }

    static void BuildLoading() {
      var screen = new GameObject("Loading screen").AddComponent<HeistLoadingScreen>();
      // The portrait camera sits .5 up and 2 back from the loading figure placed at the origin.
      var portrait = screen.gameObject.Child("Portrait camera", new Vector3(0, .5f, -2));
      screen.PortraitCamera = portrait.AddComponent<Camera>();
      screen.Listener = portrait.AddComponent<AudioListener>();
      screen.Raccoon = Actor(screen.gameObject, "Raccoon", Vector3.zero);
      screen.DisplayFont = Art.Font;
      screen.PreloadAudio = new[] { Art.Clip("Shot"), Art.Clip("Hit") };
    }

    static void BuildShopCoop() {
      var root = new GameObject("Heist");
      var session = root.AddComponent<HeistSession>();
      session.ServerSettings = Server();
      var sessionConfig = ScriptableObject.CreateInstance<QuantumDeterministicSessionConfigAsset>();
      // The session runs 60 updates per second for four players.
      sessionConfig.Config = new DeterministicSessionConfig { UpdateFPS = 60, PlayerCount = 4 };
      session.SessionConfig = sessionConfig;
      session.Map = root.AddComponent<QuantumMapData>();
      session.Map.Asset = Level.Map;
      session.World = Level.World;
      session.Set("comicDisplayFont", Art.Font);
      var menuCamera = root.Child("Menu camera", new Vector3(0, 6, -12));
      session.MenuCamera = menuCamera.AddComponent<Camera>();
      session.MenuListener = menuCamera.AddComponent<AudioListener>();
      session.ViewUpdater = root.Child("Entity views").AddComponent<HeistEntityViewUpdater>();
      // The session and the streaming component reference each other, so both assignments are
      // needed.
      var streaming = root.AddComponent<HeistSceneStreaming>();
      streaming.Session = session;
      streaming.UnlitFadeShader = Shader.Find("Heist/Unlit Fade");
      session.Streaming = streaming;
      session.Music = Music("Heist");
      root.AddComponent<HeistSmokeTest>().Session = session;
      var hud = root.AddComponent<HeistSurvivalHud>();
      hud.Session = session; hud.DisplayFont = Art.Font; hud.WaveCue = Art.Clip("Wave cue");
      hud.Portrait = Art.Icon("Portrait"); hud.Swap = Art.Icon("Swap"); hud.Ammo = Art.Icon("Ammo"); hud.Scrap = Art.Icon("Scrap");
      hud.Locked = Art.Icon("Locked"); hud.Unlocked = Art.Icon("Unlocked"); hud.Zombie = Art.Icon("Zombie");
      hud.Weapons = new[] { Art.Icon("Pistol"), Art.Icon("Shotgun"), Art.Icon("Rifle"), Art.Icon("Machine gun") };
      hud.ZombieTrailMaterial = Art.Material("Zombie trail");
      var interaction = root.AddComponent<HeistInteractionView>();
      interaction.Session = session; interaction.OutlineMaterial = Art.Material("Outline");
      var sun = root.Child("Sun").AddComponent<Light>();
      sun.type = LightType.Directional;
      // The weather is built before the day–night cycle because that component is handed the
      // weather object.
      var weather = root.Child("Weather").AddComponent<HeistWeather>().Set("settings", Settings()).Set("session", session)
        .Set("groundFogShader", Shader.Find("Heist/Ground Fog")).Set("precipitationShader", Shader.Find("Heist/Precipitation")).Set("cloudShader", Shader.Find("Heist/Cloud"))
        .Set("cloudMeshes", new[] { Art.Mesh }).Set("rainLoop", Art.Clip("Rain")).Set("thunder", Art.Clip("Thunder"));
      root.Child("Day and night").AddComponent<HeistDayNightCycle>().Set("settings", Settings()).Set("session", session).Set("sun", sun)
        .Set("skyShader", Shader.Find("Heist/Sky")).Set("weather", weather);

      // The baked area: ShopCoop itself, always loaded, whose door and camera are the scene-placed ones.
      var area = new GameObject("Area").AddComponent<HeistArea>();
      // The offsets are the lengths of the world's door and camera arrays.
      area.DoorOffset = Level.World.Doors.Length; area.CameraOffset = Level.World.Cameras.Length;
      // The single streamed area is this scene, always loaded, with bounds centred at the origin:
      // twice the level extents across and 10 high, e.g. an X extent of 20 gives 40 wide.
      streaming.Areas = new[] { new HeistSceneStreaming.Area { ScenePath = ShopCoop, AlwaysLoaded = true,
        Bounds = new Bounds(Vector3.zero, new Vector3(Level.Extents.X.AsFloat * 2, 10, Level.Extents.Z.AsFloat * 2)) } };

      var level = new GameObject("Level");
      var ground = level.Child("Ground");
      // The ground is scaled to the full level size (twice the extents) and .01 thick.
      ground.Model("Asphalt").transform.localScale = new Vector3(Level.Extents.X.AsFloat * 2, .01f, Level.Extents.Z.AsFloat * 2);
      ground.AddComponent<BoxCollider>();
      foreach (var (position, half) in Level.Boxes) {
        var box = level.Child("Box", position.ToUnityVector3());
        box.Model("Concrete");
        // The boxes store half sizes, so the scale is doubled; a half size of (1, 2, 1) gives a 2
        // × 4 × 2 box.
        box.transform.localScale = half.ToUnityVector3() * 2;
        box.AddComponent<BoxCollider>();
      }
      // The session gets exactly one placed door and one placed camera.
      session.Doors = new[] { Door(level, Level.Door) };
      session.Cameras = new[] { SecurityCamera(level, Level.Camera) };
      // Only the world's first vehicle station is built.
      VehicleStation(level, session, Level.World.VehicleStations[0]);
      // Route supplies get no stand-alone station here; the barrier below builds its purchase from
      // Supplies[0].
      foreach (var supply in Level.Supplies)
        if (supply.Kind != HeistSupplyKind.Route) Supply(level, supply);
      Barrier(level, session, Level.Barrier, Level.Supplies[0]);
      // The lamp stands at (10, 0, 6), with its spot light 5 up on the head.
      var lamp = level.Child("Street lamp", new Vector3(10, 0, 6));
      lamp.Model("Lamp post");
      var head = lamp.Child("Head", Vector3.up * 5);
      var light = head.AddComponent<Light>();
      light.type = LightType.Spot;
      lamp.AddComponent<HeistStreetLamp>().Set("lights", new[] { light }).Set("visibleCone", true).Set("lenses", new Renderer[] { head.Model("Lamp lens") });
    }

    static SwingDoor Door(GameObject level, HeistDoorDefinition definition) {
      var hinge = level.Child("Door", definition.Position.ToUnityVector3());
      hinge.transform.rotation = definition.Rotation.ToUnityQuaternion();
      // The collider and the kinematic body sit on the hinge; the collider's centre offset places
      // the leaf away from the pivot, and its size is twice the extents.
      var leaf = hinge.AddComponent<BoxCollider>();
      leaf.center = definition.Center.ToUnityVector3(); leaf.size = definition.Extents.ToUnityVector3() * 2;
      var body = hinge.AddComponent<Rigidbody>();
      body.isKinematic = true;
      hinge.Child("Leaf", definition.Center.ToUnityVector3()).Model("Door");
      return hinge.AddComponent<SwingDoor>().Set("leafCollider", leaf).Set("body", body).Set("audioSource", hinge.AddComponent<AudioSource>())
        .Set("unlatchSound", Art.Clip("Unlatch")).Set("latchSound", Art.Clip("Latch"));
    }

    static SecurityCameraSensor SecurityCamera(GameObject level, HeistCameraDefinition definition) {
      // The housing takes the definition's origin and heading; the head, lamp and view-cone light
      // are passed to the sensor.
      var go = level.Child("Security camera", definition.Origin.ToUnityVector3());
      go.transform.rotation = definition.Heading.ToUnityQuaternion();
      go.Model("Camera housing");
      var head = go.Child("Head");
      var overlay = go.Child("Blind overlay");
      return go.AddComponent<SecurityCameraSensor>().Set("head", head.transform).Set("recordingLamp", head.Child("Lamp").Model("Lamp"))
        .Set("viewCone", head.AddComponent<Light>()).Set("blindOverlay", overlay);
    }

    static void VehicleStation(GameObject level, HeistSession session, HeistVehicleStationDefinition definition) {
      var go = level.Child("Vehicle station", definition.Position.ToUnityVector3());
      go.Model("Station sign");
      var station = go.AddComponent<HeistVehicleStation>();
      // BakedIndex is fixed at 0, matching the single station built from index 0.
      station.Session = session; station.BakedIndex = 0; station.Range = definition.Range.AsFloat;
      station.SpawnPoint = level.Child("Vehicle pad", definition.SpawnPosition.ToUnityVector3()).transform;
      // Only the definition's first choice is offered, paired with the level's car prototype and
      // config.
      station.Choices = new[] { new HeistVehicleStation.Choice { Name = definition.Choices[0].Name, Prototype = Level.CarPrototype, Config = Level.Car } };
      station.Display = go.AddComponent<TextMesh>();
    }

    /// <summary>
    /// When given an existing object, the station is added to it and no crate or weapon-cache view
    /// is made. FocusCenter is stored relative to the station, e.g. a position of (5, 0, 5) and a
    /// focus of (6, 1, 5) give (1, 1, 0).
    /// </summary>
    static HeistSupplyStation Supply(GameObject level, HeistSupplyDefinition definition, GameObject at = null) {
      var go = at ?? level.Child(definition.Kind + " station", definition.Position.ToUnityVector3());
      var station = go.AddComponent<HeistSupplyStation>();
      station.Kind = definition.Kind; station.Weapon = definition.Weapon; station.Route = definition.Route; station.RequiredRegions = definition.RequiredRegions;
      station.FocusCenter = definition.FocusCenter.ToUnityVector3() - definition.Position.ToUnityVector3(); station.FocusExtents = definition.FocusExtents.ToUnityVector3();
      if (at == null) {
        var box = go.Child("Box", Vector3.up * .5f).Model("Crate");
        // A weapon-cache view is added only for Weapon stations that got their own crate.
        if (definition.Kind == HeistSupplyKind.Weapon)
          go.AddComponent<HeistWeaponCacheView>().Set("station", station).Set("boxRenderers", new Renderer[] { box })
            .Set("weaponIcon", Art.Icon("Rifle")).Set("iconShader", Shader.Find("Heist/Icon"));
      }
      return station;
    }

    /// <summary>
    /// The gate's name, price and locked hint come from the first horde route, and its purchase
    /// station is placed on the gate object itself, so it gets no crate.
    /// </summary>
    static void Barrier(GameObject level, HeistSession session, HeistRouteBarrierDefinition definition, HeistSupplyDefinition purchase) {
      var go = level.Child("Yard gate", definition.Position.ToUnityVector3());
      var panel = go.Child("Panel");
      panel.Model("Shutter");
      var collider = panel.AddComponent<BoxCollider>();
      collider.center = definition.Center.ToUnityVector3(); collider.size = definition.Extents.ToUnityVector3() * 2;
      var gate = go.AddComponent<HeistRouteBarrierView>();
      gate.Session = session; gate.Panel = collider; gate.Route = definition.Route; gate.Retract = definition.Retract; gate.OpeningDirection = definition.OpeningDirection;
      gate.PlacedGate = true; gate.OpenSeconds = definition.OpenSeconds.AsFloat; gate.GateName = Level.Horde.Routes[0].Name; gate.Price = Level.Horde.Routes[0].Price;
      gate.LockedHint = Level.Horde.Routes[0].LockedHint; gate.BakedIndex = 0;
      gate.Purchase = Supply(level, purchase, go);
    }
  }
}
