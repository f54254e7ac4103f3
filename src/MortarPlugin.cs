/*
 * Registers a buildable mortar piece and two cloned effect prefabs once the game's base prefabs
 * exist, and installs patches and helper components at startup. Awake loads the translations,
 * subscribes CreateMortarPrefab to the vanilla-prefabs event, applies the Harmony patches and
 * attaches the HUD and coordinate-mode components to the plugin object. CreateMortarPrefab removes
 * its own subscription, loads the embedded asset bundle and clones its prefab. It then adds
 * network, piece and damage components and hands the result to Jotunn for the hammer. It also
 * fills two static fields that other code reads, and OnDestroy undoes the subscription and the
 * patches.
 */
using HarmonyLib;
using System;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MortarMod
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    [BepInDependency(Jotunn.Jotunn.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class MortarPlugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.Dalnono.mortarmod";
        public const string PLUGIN_NAME = "Mortar Mod";
        public const string PLUGIN_VERSION = "1.18.1";

        /// <summary>
        /// Stays null when the game's explosion prefab was not found, so readers of either static
        /// field must allow for null.
        /// </summary>
        internal static GameObject DynamiteImpact;
        internal static GameObject MuzzleFire;
        /// <summary>
        /// The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PLUGIN_GUID);

        private void Awake()
        {
            // Runs first so the piece's $ keys resolve. If a language resource is absent, Register
            // throws, and Awake stops before the event subscription and the patches.
            MortarText.Register();
            PrefabManager.OnVanillaPrefabsAvailable += CreateMortarPrefab;
            // PatchAll applies every Harmony patch class found in this assembly.
            _harmony.PatchAll();
            gameObject.AddComponent<MortarHud>();
            gameObject.AddComponent<MortarCoordinateMode>();
            Jotunn.Logger.LogInfo("Mortar Mod initialized.");
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= CreateMortarPrefab;
            _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Any exception inside is caught and logged. Because the handler has already unsubscribed,
        /// a failed run leaves the game without the mortar piece for the rest of the session.
        /// </summary>
        private void CreateMortarPrefab()
        {
            // Снимаем подписку СРАЗУ, чтобы метод выполнился только 1 раз
            PrefabManager.OnVanillaPrefabsAvailable -= CreateMortarPrefab;
            Jotunn.Logger.LogInfo("=== НАЧАЛО ЗАГРУЗКИ МИНОМЁТА ===");

            try
            {
                Assembly myAssembly = typeof(MortarPlugin).Assembly;
                // Reads the bundle embedded in this assembly under the resource name "mortar".
                AssetBundle bundle = AssetUtils.LoadAssetBundleFromResources("mortar", myAssembly);

                if (bundle == null)
                {
                    Jotunn.Logger.LogError("ОШИБКА: AssetBundle 'mortar' не найден!");
                    return;
                }

                GameObject prefab = bundle.LoadAsset<GameObject>("assets/mortar.prefab");
                if (prefab == null)
                {
                    bundle.Unload(false);
                    Jotunn.Logger.LogError("ОШИБКА: Префаб 'assets/mortar.prefab' не найден!");
                    return;
                }

                GameObject mortar = PrefabManager.Instance.CreateClonedPrefab("Mortar_Prefab", prefab);
                // Unload(false) releases the bundle but keeps loaded assets, so it runs only after
                // the clone has been made from the loaded prefab.
                bundle.Unload(false);
                if (!mortar)
                {
                    throw new InvalidOperationException("Не удалось клонировать префаб mortar.");
                }
                // Puts the model on the game's building-piece layer.
                mortar.layer = LayerMask.NameToLayer("piece");

                ZNetView netView = mortar.GetComponent<ZNetView>();
                if (!netView)
                {
                    // m_persistent is set only on a newly added view, so placed mortars are saved
                    // with the world; an existing view keeps its own setting.
                    netView = mortar.AddComponent<ZNetView>();
                    netView.m_persistent = true;
                }
                MortarArticulation.PreparePrefab(mortar);

                // Piece обязателен для кнопки Destruction и ручного сноса
                Piece piece = mortar.GetComponent<Piece>();
                if (!piece)
                {
                    piece = mortar.AddComponent<Piece>();
                }
                piece.m_name = "$dalnono_mortar_name";
                piece.m_description = "$dalnono_mortar_description";
                piece.m_category = Piece.PieceCategory.Misc;
                // Without a graphics device (headless server) no icon can be rendered.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    // Renders the prefab from the isometric angle into the build-menu sprite.
                    piece.m_icon = RenderManager.Instance.Render(mortar, RenderManager.IsometricRotation);
                }

                if (!mortar.GetComponent<WearNTear>())
                {
                    // Health 400 applies only when WearNTear is added here; a component already on
                    // the prefab keeps its values.
                    WearNTear wear = mortar.AddComponent<WearNTear>();
                    wear.m_health = 400f;
                }

                MortarModelColliders.Prepare(mortar);
                MortarAudioAssets.Prepare(mortar);
                MortarShotAudio.Prepare();

                // MortarLogic работает на каждом узле, где объект создан, без зависимости от локальной роли.
                if (!mortar.GetComponent<MortarLogic>())
                {
                    mortar.AddComponent<MortarLogic>();
                }

                PieceConfig config = new PieceConfig();
                config.PieceTable = "Hammer";
                config.Category = "Misc";
                // Costs one Wood with no per-level increase, and the final true marks it as
                // returned when the piece is removed.
                config.AddRequirement(new RequirementConfig("Wood", 1, 0, true));

                CustomPiece customPiece = new CustomPiece(mortar, true, config);

                // Сразу добавляем постройку в Valheim
                PieceManager.Instance.AddPiece(customPiece);

                // Копия игрового огня, частицы которой симулируются в локальном пространстве.
                GameObject muzzleSource = PrefabManager.Instance.GetPrefab("vfx_FireAddFuel");
                if (muzzleSource)
                {
                    MuzzleFire = PrefabManager.Instance.CreateClonedPrefab("Mortar_FireAddFuel", muzzleSource);
                    foreach (ParticleSystem fire in MuzzleFire.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = fire.main;
                        // With local simulation, already emitted flames follow the muzzle
                        // transform as the barrel moves, instead of staying where they spawned.
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    }
                    PrefabManager.Instance.AddPrefab(MuzzleFire);
                }
                else
                {
                    Jotunn.Logger.LogWarning("[Mortar] vfx_FireAddFuel не найден; дульный эффект недоступен.");
                }

                // Мгновенный взрыв динамитной бомбы без фитиля и паузы
                GameObject impactSource = PrefabManager.Instance.GetPrefab("bombdynamite_explosion");
                if (impactSource)
                {
                    DynamiteImpact = PrefabManager.Instance.CreateClonedPrefab("Mortar_DynamiteImpact", impactSource);
                    foreach (Aoe aoe in DynamiteImpact.GetComponentsInChildren<Aoe>(true))
                    {
                        // With zero delay and a lifetime of a thousandth of a second, each
                        // area-damage component acts at once and then ends, so the clone works as
                        // an instant blast.
                        aoe.m_activationDelay = 0f;
                        aoe.m_ttl = 0.001f;
                        aoe.m_ttlMax = 0f;
                    }
                    PrefabManager.Instance.AddPrefab(DynamiteImpact);
                }
                else
                {
                    Jotunn.Logger.LogWarning("[Mortar] bombdynamite_explosion не найден; мгновенный взрыв недоступен.");
                }

                Jotunn.Logger.LogInfo("=== МИНОМЁТ УСПЕШНО ЗАРЕГИСТРИРОВАН С ИКОНКОЙ ===");
            }
            catch (Exception ex)
            {
                // This handler also catches the InvalidOperationException thrown when cloning
                // fails.
                Jotunn.Logger.LogError($"КРИТИЧЕСКАЯ ОШИБКА: {ex}");
            }
        }
    }
}
