/*
 * Blocks the player's hostile actions against a village when the player's faction and the
 * village's faction still share a war cooldown, and wires the mod into the game. On load,
 * SubModule first opens a fresh log file and then reads the XML settings, so a settings failure
 * can still be logged. It then applies the Harmony patches. When a campaign starts, it stores the
 * game and adds one WarCooldownBehavior, whose static instance the patch queries. Logger reads the
 * shared static settings and currentGame to decide whether a message goes to the file, to the
 * screen, or to both.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Xml.Serialization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.SaveSystem;
using static TaleWorlds.CampaignSystem.CampaignEvents;

namespace WarCooldown
{
    /// <summary>
    /// PatchAll in OnSubModuleLoad finds this class through its attribute and hooks the named
    /// condition method of PlayerTownVisitCampaignBehavior.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTownVisitCampaignBehavior))]
    public class SettlementHostileActionPatch
    {
        /// <summary>
        /// Runs after the game's own condition check. Setting __result to false makes the hostile
        /// action unavailable. When there is no cooldown, the game's result is kept unchanged.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(
            "game_menu_village_hostile_action_on_condition")]
        private static void canRaidVillage(PlayerTownVisitCampaignBehavior __instance, ref bool __result, MenuCallbackArgs args)
        {
            // An exception here, such as one from a null settlement or faction, is logged and
            // leaves __result as the game set it.
            try
            {
                // Argument order does not matter, because the cooldown lookup matches a pair in
                // either order.
                if (WarCooldownBehavior.instance.hasWarCooldown(Hero.MainHero.MapFaction.ToString(), Hero.MainHero.CurrentSettlement.MapFaction.Name.ToString()))
                {
                    __result = false;
                }
            }
            catch (Exception e)
            {
                Logger.log("error handeling settlement patch", e);
            }
        }

    }

    public class Logger
    {
        /// <summary>
        /// Set once by initLog; every later write appends to this one file for the whole session.
        /// </summary>
        static string logPath;
        //This should be called at the start of your SubModule's OnSubModuleLoad() function.
        public static void initLog(string moduleName)
        {
            // BasePath.Name is the game's root folder, so logs end up under
            // Modules/<moduleName>/logs, which is created if it is missing.
            string logFolder = Path.Combine(BasePath.Name, "Modules", moduleName, "logs");
            Directory.CreateDirectory(logFolder);

            // Picks the first unused number. For example, if log1.txt and log2.txt exist, n runs
            // 1, 2, 3 and the session writes to log3.txt.
            int n = 0;
            do
                logPath = Path.Combine(logFolder, $"log{++n}.txt");
            while (File.Exists(logPath));
        }


        //I recommend only using this for small logging
        //IE: "Beginning Battle", or "Ending Battle".
        //Then following it up with more detailed logging.
        public static void log(string message)
        {
            try
            {
                string fullMessage = "WarCooldown log: " + message;
                // A null settings counts as logging enabled, so messages written before or during
                // settings loading still reach the file.
                if (SubModule.settings == null || SubModule.settings.doWriteLog)
                {
                    using (StreamWriter streamWriter = File.AppendText(logPath))
                    {
                        streamWriter.WriteLine(DateTime.Now + " " + fullMessage);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }
                // On-screen messages also need a running game, and currentGame is only set in
                // OnGameStart.
                if (SubModule.settings != null && SubModule.settings.doIngameLog && SubModule.currentGame != null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(fullMessage));
                }

            }
            catch (Exception e)
            {
            }
        }

        public static void log(string message, Exception ex)
        {
            // Packs the exception message and stack trace into a single log line.
            log(message + " Exception: " + ex.Message + " Stacktrace: " + ex.StackTrace);
        }
    }

    public class SubModule : MBSubModuleBase
    {
        public static string moduleName = "WarCooldown";

        public static Settings settings;

        public static TaleWorlds.Core.Game currentGame;

        protected override void OnSubModuleLoad()
        {
            try
            {
                // The log must be initialised first, because loadSettings logs its own failures
                // through it.
                Logger.initLog(moduleName);
                settings = Settings.loadSettings(moduleName);
                var harmony = new Harmony("example.bannerlord.WarCooldown");
                harmony.PatchAll();
                Logger.log("submodule loaded");
            }
            catch (Exception e)
            {
                Logger.log("error loading submodule", e);
            }
        }


        protected override void OnGameStart(TaleWorlds.Core.Game game, IGameStarter gameStarter)
        {
            try
            {

                // Only campaign games get the behavior. Each campaign start creates a new one,
                // whose constructor replaces the static instance used by the patch.
                if (game.GameType is Campaign && gameStarter is CampaignGameStarter)
                {
                    CampaignGameStarter starter = gameStarter as CampaignGameStarter;
                    currentGame = game;
                    starter.AddBehavior(new WarCooldownBehavior());
                    Logger.log("game started");
                }
            }
            catch (Exception e)
            {
                Logger.log("error loading OnGameStart", e);
            }
        }


        protected override void OnApplicationTick(float dt)
        {

        }

    }

    /// <summary>
    /// XmlSerializer maps these public fields to XML elements and needs the parameterless
    /// constructor. Any element missing from the file keeps the initializer value shown here.
    /// </summary>
    public class Settings
    {
        public int warCooldownInDays = 30;

        // disabled by default
        public bool doOnlyApplyCooldownToPlayerKingdom = false;

        // disabled by default
        public bool doStartWarCooldownsForOldSaves = false;

        // enabled by default
        public bool doWriteLog = true;

        // disabled by default
        public bool doIngameLog = false;

        public Settings()
        {

        }

        public static Settings loadSettings(string moduleName)
        {
            string path = Path.Combine(BasePath.Name, "Modules", moduleName, "Settings.xml");
            Stream fileStream = null;
            try
            {
                using (TextReader textReader = new StreamReader(path))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(Settings));
                    return (Settings)deserializer.Deserialize(textReader);
                }
            }
            catch (Exception e)
            {
                try
                {
                    Logger.log("Error loading config file", e);
                    fileStream.Close();
                    fileStream.Dispose();
                }
                catch (Exception exception)
                {

                }
                // A missing or malformed Settings.xml falls back to all defaults, for example a
                // 30-day cooldown with file logging on.
                return new Settings();
            }
        }
    }

}
