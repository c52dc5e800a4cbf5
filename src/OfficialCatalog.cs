/*
 * Holds the fixed baseline that maps each official item or build piece name to a progression tier
 * from 0 to 7, and derives every lookup from it. The per-tier name arrays are folded once, during
 * static initialization, into a case-insensitive name-to-tier dictionary. That pass rejects empty
 * names and duplicates and checks for the exact expected total. TryTier and IsFreeVanillaAction
 * answer from that dictionary or from a small separate set of always-free actions. CreateMap
 * copies the dictionary into fresh Resultado entries keyed through MapaNucleo.ChaveDoTier. CanonicalBytes
 * writes the arrays, in tier order, into a stable UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RecipeGate
{
    /// <summary>
    /// All state here is static and filled by the type initializer. No method in the class writes
    /// to the arrays or dictionaries afterwards, so the public methods can be called in any order
    /// and repeatedly.
    /// </summary>
    public static class OfficialCatalog
    {
        /// <summary>
        /// Must equal the total number of names across Tier0 to Tier7. BuildTiers compares its
        /// finished count against this constant and throws if they differ, so adding or removing a
        /// name means changing this value in the same edit. It also presizes the dictionaries built
        /// in BuildTiers and CreateMap.
        /// </summary>
        public const int ItemCount = 851;
        /// <summary>
        /// Names in this list get tier 0. Spelling and case vary freely, as with "bed" next to
        /// "Bed", because every lookup ignores case. Any name may appear in only one list across
        /// all tiers.
        /// </summary>
        private static readonly string[] Tier0 = {
            "ArmorLeatherChest", "ArmorLeatherLegs", "ArmorRagsChest", "ArmorRagsLegs",
            "ArrowFire", "ArrowFlint", "ArrowWood", "AxeEarly", "AxeFlint", "AxeStone",
            "bed", "Beech_Sapling", "blackmarble_pile", "blackwood_stack", "bone_stack",
            "Bow", "CapeDeerHide", "Club", "coal_pile", "fire_pit", "fire_pit_iron",
            "FireworksRocket_Cyan", "FireworksRocket_Red", "FireworksRocket_Yellow",
            "flint_pile", "grausten_pile", "Hammer", "HelmetFishingHat", "HelmetLeather",
            "HelmetMidsummerCrown", "Hoe", "KnifeFlint", "piece_beehive", "piece_chest_wood",
            "piece_cookingstation", "piece_groundtorch_wood", "piece_workbench",
            "piece_workbench_ext1", "piece_workbench_ext2", "piece_xmastree", "placeable_bigrock_01",
            "placeable_bigrock_02", "Raft", "rug_deer", "ShieldBoneTower", "ShieldWood",
            "ShieldWoodTower", "skull_pile", "SpearFlint", "stake_wall", "stone_fence", "stone_pile",
            "Torch", "treasure_pile", "treasure_stack", "wood_beam", "wood_beam_1",
            "wood_beam_26", "wood_beam_45", "wood_beam_67", "wood_core_stack", "wood_door",
            "wood_fence", "wood_fence_gate", "wood_fine_stack", "wood_floor", "wood_floor_1x1",
            "wood_gate", "wood_pole", "wood_pole2", "wood_roof", "wood_roof_45", "wood_roof_67",
            "wood_roof_icorner", "wood_roof_icorner_45", "wood_roof_icorner_67", "wood_roof_ocorner",
            "wood_roof_ocorner_45", "wood_roof_ocorner_67", "wood_roof_top", "wood_roof_top_45",
            "wood_roof_top_67", "wood_stack", "wood_stair", "wood_stepladder", "wood_wall_half",
            "wood_wall_quarter", "wood_wall_roof_45", "wood_wall_roof_45_upsidedown",
            "wood_wall_roof_67_a", "wood_wall_roof_67_upsidedown", "wood_wall_roof_a",
            "wood_wall_roof_top", "wood_wall_roof_top_45", "wood_wall_roof_top_67",
            "wood_wall_roof_upsidedown", "wood_yggdrasil_stack", "woodwall"
        };
        /// <summary>
        /// Names here get tier 1. Related pieces are gated one name at a time: forge is here while
        /// forge_ext1 sits in Tier2, and piece_workbench_ext3 is here while ext1 and ext2 are in
        /// Tier0.
        /// </summary>
        private static readonly string[] Tier1 = {
            "ArmorBerserkerChest", "ArmorBerserkerLegs", "ArmorBronzeChest", "ArmorBronzeLegs",
            "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "ArrowBronze", "AtgeirBronze",
            "AxeBronze", "bar_bronze_stack", "bar_copper_stack", "bar_tin_stack", "Birch_Sapling",
            "BoarJerky", "BowFineWood", "Bronze", "BronzeNails", "CapeOdin", "CapeTrollHide",
            "CarrotSoup", "Cart", "charcoal_kiln", "Cultivator", "DeerStew", "fermenter",
            "FireworksRocket_Blue", "FirTree_Sapling", "FistBjornClaw", "forge", "forge_ext2",
            "forge_ext5", "guard_stone", "HelmetBerserkerHood", "HelmetBronze", "HelmetCelebration",
            "HelmetOdin", "HelmetPointyHat", "HelmetTrollLeather", "itemstand", "itemstandh",
            "Karve", "KnifeButcher", "KnifeChitin", "KnifeCopper", "MaceBronze", "MeadBaseHealthMinor",
            "MeadBasePoisonResist", "MeadBaseStaminaMinor", "MeadBaseTasty", "MinceMeatSauce",
            "Oak_Sapling", "PickaxeAntler", "PickaxeBronze", "piece_ArcheryTarget", "piece_banner01",
            "piece_banner02", "piece_banner03", "piece_banner08", "piece_banner09", "piece_barber",
            "piece_bench01", "piece_cartographytable", "piece_cauldron", "piece_CelebrationGarland",
            "piece_chair", "piece_chair02", "piece_chest_barrel", "piece_FairylightGarland",
            "piece_gift1", "piece_gift2", "piece_gift3", "piece_logbench01", "piece_maypole",
            "piece_MeadCauldron", "piece_sharpstakes", "piece_table", "piece_TrainingDummy",
            "piece_walltorch", "piece_workbench_ext3", "piece_xmasgarland", "PineTree_Sapling",
            "Placeable_HardRock", "portal_wood", "PulledBear", "QueensJam", "rug_Bjorn",
            "sapling_carrot", "sapling_seedcarrot", "ShieldBronzeBuckler", "sign",
            "SledgeStagbreaker", "smelter", "SpearBronze", "SpearChitin", "SwordBronze", "SwordWood",
            "Tankard", "TankardOdin", "TrinketBronzeHealth", "TrinketBronzeStamina",
            "TrinketChitinSwim", "wood_dragon1", "wood_log_26", "wood_log_45", "wood_log_67",
            "wood_pole_log", "wood_pole_log_4", "wood_wall_log", "wood_wall_log_4x0.5", "wood_window"
        };
        /// <summary>
        /// Names here get tier 2. Entries are plain strings, not identifiers, so anything except an
        /// empty value or a duplicate is accepted by BuildTiers.
        /// </summary>
        private static readonly string[] Tier2 = {
            "ArmorIronChest", "ArmorIronLegs", "ArmorRootChest", "ArmorRootLegs", "ArmorStand",
            "ArrowIron", "AtgeirIron", "AxeIron", "bar_iron_stack", "Battleaxe", "BlackSoup",
            "BombBlob_Poison", "BombBlob_PoisonElite", "BombOoze", "bonfire", "BowHuntsman",
            "Candle_resin", "cauldron_ext1_spice", "FeastBlackforest_Material", "FeastMeadows_Material",
            "FeastOceans_Material", "FeastSwamps_Material", "FireworksRocket_Green",
            "FireworksRocket_Purple", "FishingBaitForest", "FishingBaitOcean", "FishingBaitSwamp",
            "FishRaw", "forge_ext1", "forge_ext3", "forge_ext4", "forge_ext6", "hearth",
            "HelmetIron", "HelmetRoot", "incinerator", "iron_floor_1x1_v2", "iron_floor_2x2",
            "iron_grate", "iron_wall_1x1", "iron_wall_2x2", "IronNails", "MaceIron",
            "MeadBaseFrostResist", "MeadBaseHasty", "MeadBaseHealthMedium", "MeadBaseStrength",
            "MeadBaseSwimmer", "PickaxeIron", "piece_banner04", "piece_banner05", "piece_birdnest",
            "piece_brazierceiling01", "piece_chest", "piece_chest_private", "piece_cookingstation_iron",
            "piece_groundtorch", "piece_groundtorch_blue", "piece_groundtorch_green", "piece_jackoturnip",
            "piece_preptable", "piece_stonecutter", "piece_throne01", "sapling_seedturnip", "sapling_turnip",
            "Sausages", "SerpentStew", "SharpeningStone", "ShieldBanded", "ShieldIronBuckler",
            "ShieldIronTower", "ShieldRoots", "ShieldSerpentscale", "ShocklateSmoothie", "SledgeIron",
            "SpearElderbark", "stone_arch", "stone_floor_2x2", "stone_pillar", "stone_stair",
            "stone_wall_1x1", "stone_wall_2x1", "stone_wall_4x2", "SwordIron", "TankardAnniversary",
            "TrinketIronHealth", "TrinketIronStamina", "TurnipStew", "VikingShip",
            "VineGreen_sapling", "woodiron_beam", "woodiron_beam_26", "woodiron_beam_45",
            "woodiron_beam_67", "woodiron_pole"
        };
        /// <summary>
        /// Names here get tier 3.
        /// </summary>
        private static readonly string[] Tier3 = {
            "ArmorFenringChest", "ArmorFenringLegs", "ArmorWolfChest", "ArmorWolfLegs",
            "ArrowFrost", "ArrowObsidian", "ArrowPoison", "ArrowSilver", "bar_silver_stack",
            "BattleaxeCrystal", "BombBlob_Frost", "BowDraugrFang", "CapeWolf",
            "cauldron_ext3_butchertable", "crystal_wall_1x1", "Eyescream", "FishingBaitCave",
            "FishingBaitDeepNorth", "FistFenrirClaw", "HelmetDrake", "HelmetFenring", "jute_carpet",
            "KnifeSilver", "MaceSilver", "MeadBaseTamer", "OnionSoup", "piece_bed02",
            "piece_brazierfloor01", "piece_brazierfloor02", "piece_chest_treasure",
            "piece_cloth_hanging_door", "piece_drawbridge_log", "piece_mistletoe", "piece_throne02",
            "piece_workbench_ext4", "piece_xmascrown", "rug_wolf", "sapling_onion", "sapling_seedonion",
            "ShieldSilver", "SpearWolfFang", "SwordSilver", "TrinketSilverDamage",
            "TrinketSilverResist", "WolfJerky", "WolfMeatSkewer"
        };
        /// <summary>
        /// Names here get tier 4.
        /// </summary>
        private static readonly string[] Tier4 = {
            "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs", "ArmorLoxChest", "ArmorLoxLegs",
            "ArmorPaddedCuirass", "ArmorPaddedGreaves", "ArrowNeedle", "AtgeirBlackmetal",
            "AxeBlackMetal", "bar_blackmetal_stack", "BarleyWineBase", "BattleaxeBlackmetal", "blastfurnace",
            "BloodPudding", "BombBlob_Tar", "BreadDough", "CapeLinen", "CapeLox",
            "cauldron_ext4_pots", "darkwood_arch", "darkwood_beam", "darkwood_beam4x4",
            "darkwood_beam_26", "darkwood_beam_45", "darkwood_beam_67", "darkwood_decowall",
            "darkwood_gate", "darkwood_pole", "darkwood_pole4", "darkwood_raven", "darkwood_roof",
            "darkwood_roof_45", "darkwood_roof_67", "darkwood_roof_icorner",
            "darkwood_roof_icorner_45", "darkwood_roof_icorner_67", "darkwood_roof_ocorner",
            "darkwood_roof_ocorner_45", "darkwood_roof_ocorner_67", "darkwood_roof_top",
            "darkwood_roof_top_45", "darkwood_roof_top_67", "darkwood_wolf", "FeastMountains_Material",
            "FishAndBreadUncooked", "FishingBaitMistlands", "FishingBaitPlains", "FishWraps",
            "FistBjornUndeadClaw", "HelmetBerserkerUndead", "HelmetLox", "HelmetPadded",
            "KnifeBlackMetal", "LoxPieUncooked", "MaceNeedle", "MeadBaseBugRepellent",
            "MeadBaseBzerker", "MeadBaseStaminaMedium", "piece_artisanstation", "piece_banner06",
            "piece_banner07", "piece_banner10", "piece_banner11", "piece_bathtub", "piece_chair03",
            "piece_chest_blackmetal", "piece_oven", "piece_spinningwheel", "piece_table_oak",
            "piece_table_round", "rug_fur", "rug_straw", "SaddleLox", "sapling_barley",
            "sapling_flax", "Scythe", "ShieldBlackmetal", "ShieldBlackmetalTower", "SwordBlackmetal",
            "TrinketBlackDamageHealth", "TrinketBlackStamina", "TurretBolt", "TurretBoltWood", "windmill"
        };
        /// <summary>
        /// Names here get tier 5.
        /// </summary>
        private static readonly string[] Tier5 = {
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorMageChest", "ArmorMageLegs",
            "ArrowCarapace", "AtgeirHimminAfl", "AxeJotunBane", "BattleaxeSkullSplittur",
            "blackforge", "blackforge_ext1", "blackforge_ext2_vise", "blackmarble_1x1",
            "blackmarble_2x1x1", "blackmarble_2x2x2", "blackmarble_arch", "blackmarble_base_1",
            "blackmarble_basecorner", "blackmarble_column_1", "blackmarble_column_2",
            "blackmarble_floor", "blackmarble_floor_triangle", "blackmarble_out_1",
            "blackmarble_outcorner", "blackmarble_stair", "blackmarble_tip", "BoltBlackmetal",
            "BoltBone", "BoltCarapace", "BoltIron", "BombBile", "BowSpineSnap", "CapeFeather",
            "cauldron_ext5_mortarandpestle", "CookedEgg", "CrossbowArbalest", "Demister",
            "DvergrKey", "eitrrefinery", "FeastPlains_Material", "GrapplingHook", "HelmetCarapace",
            "HelmetMage", "HoneyGlazedChickenUncooked", "jute_carpet_blue", "KnifeSkollAndHati",
            "Lantern", "MagicallyStuffedShroomUncooked", "MeadBaseEitrMinor", "MeadBaseHealthMajor",
            "MeadBaseLightFoot", "MeadBaseStaminaLingering", "MeatPlatterUncooked",
            "MechanicalSpring", "MisthareSupremeUncooked", "MushroomOmelette", "PickaxeBlackMetal",
            "piece_blackmarble_bench", "piece_blackmarble_table", "piece_blackmarble_throne",
            "piece_cloth_hanging_door_blue", "piece_cloth_hanging_door_blue2", "piece_dvergr_lantern",
            "piece_dvergr_lantern_pole", "piece_dvergr_metal_wall_2x2", "piece_dvergr_sharpstakes",
            "piece_dvergr_spiralstair", "piece_dvergr_spiralstair_right", "piece_dvergr_stake_wall",
            "piece_groundtorch_mist", "piece_hexagonal_door", "piece_magetable", "piece_magetable_ext",
            "piece_magetable_ext2", "piece_sapcollector", "piece_trap_troll", "piece_turret",
            "piece_wisplure", "rug_hare", "Salad", "sapling_jotunpuffs", "sapling_magecap",
            "SeekerAspic", "ShieldCarapace", "ShieldCarapaceBuckler", "SledgeDemolisher",
            "SpearCarapace", "StaffFireball", "StaffIceShards", "StaffShield", "StaffSkeleton",
            "SwordMistwalker", "THSwordKrom", "TrinketCarapaceEitr", "TrinketScaleStaminaDamage",
            "VikingCupcakeUncooked", "YggdrasilPorridge"
        };
        /// <summary>
        /// Names here get tier 6. Both "Piece_grausten_..." and "piece_grausten_..." spellings
        /// occur. A new name that differed from an existing one only by letter case would count as
        /// a duplicate and make BuildTiers throw.
        /// </summary>
        private static readonly string[] Tier6 = {
            "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "ArmorFlametalChest",
            "ArmorFlametalLegs", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands",
            "ArrowCharred", "artisan_ext1", "ashwood_arch_big", "ashwood_beam_1m",
            "ashwood_beam_2m", "ashwood_bed", "ashwood_deco_floor", "ashwood_decowall_2x2",
            "ashwood_decowall_divider", "ashwood_decowall_tree", "ashwood_door", "ashwood_floor_1x1",
            "ashwood_floor_2x2", "ashwood_halfwall_1x2", "ashwood_pole_1m", "ashwood_pole_2m",
            "ashwood_quarterwall_1x1", "ashwood_stair", "ashwood_wall_2x2", "ashwood_wall_arch",
            "ashwood_wall_beam_26", "ashwood_wall_beam_45", "ashwood_wall_beam_67",
            "ashwood_wall_cross_26", "ashwood_wall_cross_45", "ashwood_wall_cross_67",
            "ashwood_wall_roof_26", "ashwood_wall_roof_26_upsidedown", "ashwood_wall_roof_45",
            "ashwood_wall_roof_45_upsidedown", "ashwood_wall_roof_67_a",
            "ashwood_wall_roof_67_upsidedown", "AxeBerzerkr", "AxeBerzerkrBlood",
            "AxeBerzerkrLightning", "AxeBerzerkrNature", "bar_flametal_stack", "BatteringRam",
            "Bell", "blackforge_ext3_metalcutter", "blackforge_ext4_gemcutter", "BoltCharred",
            "BombBlob_Lava", "BombLava", "BombSiege", "BombSmoke", "BowAshlands", "BowAshlandsBlood",
            "BowAshlandsRoot", "BowAshlandsStorm", "CapeAsh", "CapeAsksvin", "Catapult",
            "Catapult_ammo", "cauldron_ext6_rollingpins", "CeramicPlate", "CrossbowRipper",
            "CrossbowRipperBlood", "CrossbowRipperLightning", "CrossbowRipperNature",
            "FeastMistlands_Material", "FierySvinstew", "FishingBaitAshlands", "flametal_gate",
            "HelmetAshlandsMediumHood", "HelmetFlametal", "HelmetMage_Ashlands", "MaceEldner",
            "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature", "MarinatedGreens",
            "MashedMeat", "MeadBaseHealthLingering", "MeadBaseEitrLingering",
            "piece_asksvinskeleton", "piece_blackwood_bench01", "piece_bone_throne",
            "piece_chest_grausten", "Piece_flametal_beam", "Piece_flametal_pillar",
            "Piece_grausten_floor_1x1", "Piece_grausten_floor_2x2", "Piece_grausten_floor_4x4",
            "Piece_grausten_pillar_arch", "Piece_grausten_pillar_arch_small",
            "Piece_grausten_pillarbase_medium", "Piece_grausten_pillarbase_small",
            "Piece_grausten_pillarbase_tapered", "Piece_grausten_pillarbase_tapered_inverted",
            "Piece_grausten_pillarbeam_medium", "Piece_grausten_pillarbeam_small",
            "piece_grausten_roof_45", "piece_grausten_roof_45_arch", "piece_grausten_roof_45_arch_corner",
            "piece_grausten_roof_45_arch_corner2", "piece_grausten_roof_45_corner",
            "piece_grausten_roof_45_corner2", "Piece_grausten_stone_ladder", "piece_grausten_stonestair",
            "Piece_grausten_wall_1x2", "Piece_grausten_wall_2x2", "Piece_grausten_wall_4x2",
            "Piece_grausten_wall_arch", "Piece_grausten_wall_arch_inverted", "Piece_grausten_window_2x2",
            "Piece_grausten_window_4x2", "piece_Lavalantern", "piece_magetable_ext3", "piece_pot1",
            "piece_pot2", "piece_pot3", "piece_shieldgenerator", "piece_stakewall_blackwood",
            "PiquantPieUncooked", "portal_stone", "RoastedCrustPieUncooked", "rug_asksvin",
            "SaddleAsksvin", "ScorchingMedley", "ShieldCore", "ShieldFlametal", "ShieldFlametalTower",
            "SizzlingBerryBroth", "SparklingShroomshake", "SpearSplitner", "SpearSplitner_Blood",
            "SpearSplitner_Lightning", "SpearSplitner_Nature", "SpicyMarmalade", "StaffClusterbomb",
            "StaffGreenRoots", "StaffLightning", "StaffRedTroll", "SwordDyrnwyn", "SwordNiedhogg",
            "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature", "THSwordSlayer",
            "THSwordSlayerBlood", "THSwordSlayerLightning", "THSwordSlayerNature",
            "TrinketFlametalEitr", "TrinketFlametalStaminaHealth", "TurretBoltFlametal",
            "VikingShip_Ashlands", "VineAsh_sapling"
        };
        /// <summary>
        /// Names here get tier 7, the highest tier TryTier can report. A further tier needs a new
        /// array appended to ItemsPerTier and a matching rise in ItemCount.
        /// </summary>
        private static readonly string[] Tier7 = {
            "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "ArmorDeepNorthMageChest",
            "ArmorDeepNorthMagelegs", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs",
            "ArmorGoldHeavyChestUncooked", "ArmorGoldHeavyHelmetUncooked",
            "ArmorGoldHeavyLegsUncooked", "ArmorGoldMageChestUncooked",
            "ArmorGoldMageHelmetUncooked", "ArmorGoldMageLegsUncooked",
            "ArmorGoldMediumChestUncooked", "ArmorGoldMediumHelmetUncooked",
            "ArmorGoldMediumLegsUncooked", "ArrowBloodGold", "AtgeirGold",
            "AtgeirGold_BloodLightning", "AtgeirGold_FrostFire", "AtgeirGoldUncooked", "AxeGold",
            "AxeGold_BloodLightning", "AxeGold_FrostFire", "AxeGoldUncooked",
            "BakedPoteitrUncooked", "bar_gold_stack", "BattleaxeGold",
            "BattleaxeGold_BloodLightning", "BattleaxeGold_FrostFire", "BattleaxeGoldUncooked",
            "blackforge_ext5_apron", "BoltBloodGold", "BombBlob_Morkhalla", "BombDynamite",
            "BowGold", "BowGold_BloodLightning", "BowGold_FrostFire", "BowGoldUncooked",
            "CapeDeepNorth", "CapeDeepNorthMage", "Catapult_Ammo_BloodGold",
            "cauldron_ext7_smoker", "CrossbowGold", "CrossbowGold_BloodLightning",
            "CrossbowGold_FrostFire", "CrossbowGoldUncooked", "FeastAshlands_Material",
            "FeastDeepNorth_Material", "FirTree_big_Sapling", "FishSoup", "FistGold",
            "FistGold_BloodLightning", "FistGold_FrostFire", "FistGoldUncooked",
            "HelmetCrownofValheim", "HelmetDNHeavy", "HelmetDNMage", "HelmetDNMediumHood",
            "KaleChipsUncooked", "KeysGoldUncooked", "KnifeGold", "KnifeGold_BloodLightning",
            "KnifeGold_FrostFire", "KnifeGoldUncooked", "Lingondricka", "MaceGold",
            "MaceGold_BloodLightning", "MaceGold_FrostFire", "MaceGoldUncooked",
            "MeatballsMashedPoteitr", "MooseKebab", "OatmealLingonberryJam", "OatMilk",
            "OvenPancakeUncooked", "Pancakes", "piece_bench_runed", "piece_chair_runed",
            "piece_chest_warderobe", "piece_drawbridge", "piece_EternalPyre", "piece_FrostFoundry",
            "piece_FrostKiln", "piece_hoodedlantern", "piece_icecube", "piece_magetable_ext4",
            "piece_moose_throne", "piece_snowlantern", "piece_table_runed", "piece_table_runed_small",
            "rug_moose", "rug_seal", "SaddleMoose", "sapling_Kale", "sapling_oat",
            "sapling_poteitr", "sapling_seedkale", "scale_halfwall_1x2", "scale_quarterwall_1x1",
            "scale_wall_2x2", "scale_wall_roof_26", "scale_wall_roof_26_flipped",
            "scale_wall_roof_26_upsidedown", "scale_wall_roof_26_upsidedown_flipped",
            "scale_wall_roof_45", "scale_wall_roof_45_flipped", "scale_wall_roof_45_upsidedown",
            "scale_wall_roof_45_upsidedown_flipped", "scale_wall_roof_67",
            "scale_wall_roof_67_flipped", "scale_wall_roof_67_upsidedown",
            "scale_wall_roof_67_upsidedown_flipped", "SealSoup", "ShieldBucklerGoldUncooked",
            "ShieldGold", "ShieldGoldBuckler", "ShieldGoldTower", "ShieldRoundGoldUncooked",
            "ShieldTowerGoldUncooked", "Shovel", "SledgeGold", "SledgeGold_BloodLightning",
            "SledgeGold_FrostFire", "SledgeGoldUncooked", "SmokedFish", "SmokedMooseMeat",
            "Snowball", "SpearGold", "SpearGold_BloodLightning", "SpearGold_FrostFire",
            "SpearGoldUncooked", "StaffFrostOrbs", "StaffFrostOrbsUncooked", "StaffOrbofAhri",
            "StaffOrbofAhriUncooked", "StaffSpiritCaller", "StaffSpiritCallerUncooked",
            "StaffThunderBlood", "StaffThunderbloodUncooked", "stave_beam_26", "stave_beam_2m",
            "stave_beam_45", "stave_beam_4m", "stave_beam_67", "stave_deco_beam_26",
            "stave_deco_beam_2m", "stave_deco_beam_45", "stave_deco_beam_67",
            "stave_deco_pole_2m", "stave_deco_wall_2x2", "stave_gate", "stave_pole_2m",
            "stave_pole_4m", "stave_wall_2x2", "stave_wall_cross_26", "stave_wall_cross_45",
            "stave_wall_cross_67", "SwordGold", "SwordGold_BloodLightning", "SwordGold_FrostFire",
            "SwordGoldUncooked", "THSwordGold", "THSwordGold_BloodLightning",
            "THSwordGold_FrostFire", "THSwordGoldUncooked", "TrinketBloodGoldHealth",
            "TrinketBloodGoldStamina", "TurretBoltBloodgold", "wood_frost_stack"
        };
        /// <summary>
        /// An array's position here is its tier number. BuildTiers and CanonicalBytes both walk
        /// this by index, so reordering the lists renumbers every item in them and changes the
        /// canonical bytes.
        /// </summary>
        private static readonly string[][] ItemsPerTier = {
            Tier0, Tier1, Tier2, Tier3, Tier4, Tier5, Tier6, Tier7
        };
        /// <summary>
        /// Static field initializers run in textual order. This line must stay below ItemsPerTier
        /// and the tier arrays; moved above them, BuildTiers would read a null array while the type
        /// is being initialized.
        /// </summary>
        private static readonly Dictionary<string, int> Tiers = BuildTiers();
        /// <summary>
        /// Actions that are free regardless of tier. They are kept out of the tier lists, so
        /// TryTier returns false for them and PolicyCore.TryReadOverrides rejects them as outside
        /// the baseline. Like the tier dictionary, this set ignores case.
        /// </summary>
        private static readonly HashSet<string> FreeVanillaActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cultivate_v2", "mud_road_v2", "path_v2", "paved_road_v2",
            "piece_remove_feaster", "piece_repair", "Placeable_Stone", "raise_v2", "replant_v2"
        };
        /// <summary>
        /// Walks the tiers in order and, within each tier, the names in array order, recording each
        /// name against its tier index.
        /// </summary>
        private static Dictionary<string, int> BuildTiers()
        {
            // The dictionary ignores case, so every caller of TryTier and every override item is
            // matched without regard to case.
            var result = new Dictionary<string, int>(ItemCount, StringComparer.OrdinalIgnoreCase);
            for (int tier = 0; tier < ItemsPerTier.Length; ++tier)
            {
                string[] items = ItemsPerTier[tier];
                for (int index = 0; index < items.Length; ++index)
                {
                    // The dictionary persists across all tiers, so this catches duplicates between
                    // lists as well as within one. Adding "Bed" to Tier3, for example, throws
                    // because "bed" is already in Tier0. Because this runs inside the type
                    // initializer, the exception surfaces as a TypeInitializationException, and
                    // the class stays unusable for the rest of the process.
                    if (string.IsNullOrEmpty(items[index]) || result.ContainsKey(items[index])) throw new InvalidDataException("official baseline contains an empty or duplicate item: " + items[index]);
                    result[items[index]] = tier;
                }
            }
            // Empty names and duplicates have already thrown by this point, so a mismatch here can
            // only mean that ItemCount is out of step with the lists.
            if (result.Count != ItemCount) throw new InvalidDataException("invalid official baseline count");
            return result;
        }
        /// <summary>
        /// Returns true only for a non-empty name found in the baseline. On null or an empty
        /// string, tier stays -1. For an unknown non-empty name, TryGetValue resets tier to 0, so
        /// callers must rely on the return value and never on tier alone.
        /// </summary>
        public static bool TryTier(string prefab, out int tier)
        {
            tier = -1;
            return !string.IsNullOrEmpty(prefab) && Tiers.TryGetValue(prefab, out tier);
        }
        /// <summary>
        /// Null and empty names return false. Matching ignores case, as in TryTier.
        /// </summary>
        public static bool IsFreeVanillaAction(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && FreeVanillaActions.Contains(prefab);
        }
        /// <summary>
        /// Builds a new dictionary on every call, so a caller can change or remove entries without
        /// touching the shared Tiers table. Each entry carries the item's tier, the literal source
        /// tag "official-baseline" and the key MapaNucleo.ChaveDoTier gives for that tier.
        /// </summary>
        public static Dictionary<string, Resultado> CreateMap()
        {
            var result = new Dictionary<string, Resultado>(ItemCount, StringComparer.OrdinalIgnoreCase);
            // Iterates the dictionary rather than the arrays; the result is keyed by name, so
            // iteration order does not affect it.
            foreach (var item in Tiers) result[item.Key] = new Resultado(item.Value, "official-baseline", MapaNucleo.ChaveDoTier(item.Value));
            return result;
        }
        /// <summary>
        /// Produces one line per name, in tier order and then array order, in the form name, tab,
        /// tier, newline. The first line is therefore "ArmorLeatherChest\t0\n". The output depends
        /// only on the arrays, so any edit, reorder or case change in a name alters the bytes.
        /// </summary>
        public static byte[] CanonicalBytes()
        {
            var builder = new StringBuilder();
            for (int tier = 0; tier < ItemsPerTier.Length; ++tier)
            {
                string[] items = ItemsPerTier[tier];
                // The tier is appended as its decimal digits. Names are written with their stored
                // casing, unlike lookups, which ignore case.
                for (int index = 0; index < items.Length; ++index) builder.Append(items[index]).Append('\t').Append(tier).Append('\n');
            }
            // The encoder writes no byte-order mark, so the bytes begin with the first name. Its
            // throw-on-invalid setting makes it raise an exception on malformed UTF-16 instead of
            // substituting characters.
            return new UTF8Encoding(false, true).GetBytes(builder.ToString());
        }
    }
}
