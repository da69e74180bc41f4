/*
 * Keeps, for each unordered pair of faction names, a count of days that starts when the two make
 * peace; while the entry exists, any war declared between them is undone at once by applying peace
 * again. Campaign events drive it. A peace event adds an entry, a war event checks for one, and
 * the daily tick counts entries down and removes expired ones. The list and a one-time flag are
 * stored in the save game through the registered save types. On session launch, older saves can
 * optionally be given cooldowns for every kingdom pair. The village patch reads the same list
 * through the static instance.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.SaveSystem;
using static TaleWorlds.CampaignSystem.CampaignEvents;

/// <summary>
/// This id must match the one passed to AddClassDefinition in the save definer below.
/// </summary>
[SaveableClass(1020304050)]
public class WarCooldownData
{

    [SaveableProperty(2020)]
    public string faction1 { get;  set; }

    [SaveableProperty(2021)]
    public string faction2 { get;  set; }

    /// <summary>
    /// Days left; the daily tick lowers it by one, and the entry is removed once it reaches zero or
    /// below.
    /// </summary>
    [SaveableProperty(2022)]
    public int cooldown { get;  set; }


    public WarCooldownData(string faction1, string faction2, int cooldown)
    {
        this.faction1 = faction1;
        this.faction2 = faction2;
        this.cooldown = cooldown;
    }

}

/// <summary>
/// Registers WarCooldownData and its list type with the save system, so the behavior's saveable
/// fields can be written and read back.
/// </summary>
public class WarCooldownDataSaveDefiner : SaveableTypeDefiner
{
    public WarCooldownDataSaveDefiner() : base(1020304051)
    {
    }

    protected override void DefineClassTypes()
    {
        try
        {
            base.AddClassDefinition(typeof(WarCooldownData), 1020304050);
        }
        catch (Exception e)
        {
            WarCooldown.Logger.log("error registering class definition", e);
        }
    }

    protected override void DefineContainerDefinitions()
    {
        try
        {
            // The list itself needs a container definition, not just its element type, for the
            // warCooldowns field to be saved.
            ConstructContainerDefinition(typeof(List<WarCooldownData>));
        }
        catch (Exception e)
        {
            WarCooldown.Logger.log("error registering class definition", e);
        }
    }
}

namespace WarCooldown
{

    public class WarCooldownBehavior : CampaignBehaviorBase
    {

        /// <summary>
        /// Points to the most recently constructed behavior; the village patch reaches the cooldown
        /// list through it.
        /// </summary>
        public static WarCooldownBehavior instance;


        [SaveableField(1010)]
        List<WarCooldownData> warCooldowns;



        /// <summary>
        /// Stored in the save, so a loaded campaign that already ran initSaveData has this set to
        /// true and skips it.
        /// </summary>
        [SaveableField(1011)]
        bool alreadySaved = false;


        public WarCooldownBehavior()
        {

            // Starts empty; when a save is loaded, SyncData replaces it with the stored list.
            warCooldowns = new List<WarCooldownData>();
            instance = this;
        }


        /// <summary>
        /// Linear search that treats pairs as unordered, so a query for ("A","B") finds an entry
        /// stored as ("B","A"). The first match is returned.
        /// </summary>
        private WarCooldownData getWarCooldown(string faction1, string faction2)
        {

            foreach (var data in warCooldowns)
            {
                if ((data.faction1.Equals(faction1) && data.faction2.Equals(faction2)) || (data.faction1.Equals(faction2) && data.faction2.Equals(faction1)))
                {
                    return data;
                }
            }

            return null;
        }

        public bool hasWarCooldown(string faction1, string faction2)
        {
            return getWarCooldown(faction1, faction2) != null;
        }


        /// <summary>
        /// Only reports whether a cooldown exists; it never changes the list.
        /// </summary>
        public void madeWar(string faction1, string faction2, out bool shouldMakePeaceAgain)
        {

            if (getWarCooldown(faction1, faction2) != null)
            {
                shouldMakePeaceAgain = true;
                return;
            }
            shouldMakePeaceAgain = false;
        }

        /// <summary>
        /// Returns true only when it adds a new entry. An existing pair keeps its remaining days
        /// and gets false. With the player-kingdom option on, pairs not involving the player's
        /// faction also get false, unless the hero has no faction, in which case the filter is
        /// skipped.
        /// </summary>
        public bool madePeace(string faction1, string faction2)
        {

            // this is used to only create war cooldowns between the players kingdom and any other kingdom
            if (SubModule.settings.doOnlyApplyCooldownToPlayerKingdom)
            {
                var currentFaction = Hero.MainHero.MapFaction;
                if (currentFaction != null)
                {
                    var mainHeroFaction = currentFaction.ToString();
                    if (!mainHeroFaction.Equals(faction1) && !mainHeroFaction.Equals(faction2))
                    {
                        return false;
                    }
                }
            }


            if (getWarCooldown(faction1, faction2) == null)
            {
                warCooldowns.Add(new WarCooldownData(faction1, faction2, SubModule.settings.warCooldownInDays));
                return true;
            }
            return false;
        }


        // is called every in-game day by the created event callback
        public void decrementCooldowns()
        {
            // Entries are lowered in place. After RemoveAt, i-- makes the element that shifted
            // into slot i get checked next. For example, with counts [1, 5], the first entry drops
            // to 0 and is removed, then the 5 moves to slot 0 and becomes 4.
            for (int i = 0; i < warCooldowns.Count; i++)
            {
                var data = warCooldowns[i];

                if (--data.cooldown <= 0)
                {
                    Logger.log("the war cooldown between " + data.faction1 + " and " + data.faction2 + " is gone");
                    warCooldowns.RemoveAt(i--);
                }

            }
        }


        /// <summary>
        /// Non-serialized listeners are not saved, so they are registered again each session.
        /// </summary>
        public override void RegisterEvents()
        {
            try
            {
                OnSessionLaunchedEvent.AddNonSerializedListener(this, onSessionLaunched);
                MakePeace.AddNonSerializedListener(this, onPeaceDeclaredDelegate);
                WarDeclared.AddNonSerializedListener(this, onWarDeclaredDelegate);
                DailyTickEvent.AddNonSerializedListener(this, dayPassedDelegate);
            }
            catch (Exception e)
            {
                Logger.log("error registering WarCooldownBehavior events", e);
            }
        }


        private void onSessionLaunched(CampaignGameStarter obj)
        {
            try
            {

                initSaveData();
                Logger.log("WarCooldown initialized");
            }
            catch (Exception e)
            {
                Logger.log("error initializing session", e);
            }
        }


        private void initSaveData()
        {

            // called once after creating a WarCooldownBehavior
            // starts war cooldowns for all factions if the config allows it and the save is old
            // in addition to that makes peace between kingdoms that got a new cooldown and are at war
            if (!alreadySaved)
            {
                if (SubModule.settings.doStartWarCooldownsForOldSaves)
                {
                    Campaign campaignInstance = (Campaign)SubModule.currentGame.GameType;
                    if (campaignInstance != null)
                    {
                        var kingdomsList = campaignInstance.Kingdoms;
                        // Starting j at i + 1 visits each unordered kingdom pair exactly once.
                        for (int i = 0; i < kingdomsList.Count; i++)
                        {
                            for (int j = i + 1; j < kingdomsList.Count; j++)
                            {
                                Kingdom kingdom1 = kingdomsList[i];
                                Kingdom kingdom2 = kingdomsList[j];

                                if (kingdom1 != null && kingdom2 != null && kingdom1.Name != null && kingdom2.Name != null && !kingdom1.Name.Equals(kingdom2.Name))
                                {

                                    var kingdom1Str = kingdom1.Name.ToString();
                                    var kingdom2Str = kingdom2.Name.ToString();

                                    try
                                    {
                                        // Peace is forced only when a new cooldown was just
                                        // created, so pairs that already had one, or were filtered
                                        // out by the player-kingdom option, are left alone.
                                        if (madePeace(kingdom1Str, kingdom2Str))
                                        {
                                            if (kingdom1.IsAtWarWith(kingdom2))
                                            {
                                                MakePeaceAction.Apply(kingdom1, kingdom2);
                                                Logger.log(kingdom1.Name + " made peace with " + kingdom2.Name);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Catching per pair lets one failed peace action leave the
                                        // remaining pairs to be processed.
                                        Logger.log(kingdom1Str + " could not make peace with " + kingdom2Str + " because of an ongoing hostile action, or an internal exception");
                                    }
                                }
                            }
                        }
                    }
                }

                // Set even when the old-save option is off, so turning the option on later has no
                // effect on this campaign.
                alreadySaved = true;
            }
        }


        private void onPeaceDeclaredDelegate(IFaction faction1, IFaction faction2)
        {
            // Factions are keyed by their name strings, so a missing name cannot be stored and is
            // logged instead.
            if (faction1 == null || faction2 == null || faction1.Name == null || faction2.Name == null)
            {
                Logger.log("error handeling peace, because of invalid factions");
                return;
            }


            var faction1Str = faction1.Name.ToString();
            var faction2Str = faction2.Name.ToString();

            try
            {
                if (madePeace(faction1Str, faction2Str))
                {
                    Logger.log(faction1Str + " made peace with " + faction2Str);
                }
            }
            catch (Exception e)
            {
                Logger.log("error handeling peace from factions: " + faction1Str + " and " + faction2Str, e);
            }
        }


        private void onWarDeclaredDelegate(IFaction faction1, IFaction faction2)
        {

            if (faction1 == null || faction2 == null || faction1.Name == null || faction2.Name == null)
            {
                Logger.log("error handeling war, because of invalid factions");
                return;
            }

            var faction1Str = faction1.Name.ToString();
            var faction2Str = faction2.Name.ToString();

            try
            {
                madeWar(faction1Str, faction2Str, out bool potentiallyOverrideWar);

                if (potentiallyOverrideWar)
                {
                    Logger.log(faction1Str + " tried to declare war on " + faction2Str + ", but they still had cooldown");
                    // Re-applies peace right away, undoing the declaration. If that raises the
                    // peace event, madePeace finds the existing entry and leaves its remaining
                    // days unchanged.
                    MakePeaceAction.Apply(faction1, faction2);
                }
                else
                {
                    Logger.log(faction1Str + " declared war on " + faction2Str);
                }
            }
            catch (Exception e)
            {
                Logger.log("error handeling war from factions: " + faction1Str + " and " + faction2Str, e);
            }
        }

        private void dayPassedDelegate()
        {
            try
            {
                decrementCooldowns();
            }
            catch (Exception e)
            {
                Logger.log("error decrementing cooldowns", e);
            }
        }


        /// <summary>
        /// The same call serves both saving and loading. On load, the ref arguments overwrite the
        /// list and the flag with the stored values.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            try
            {
                Logger.log("synchronizing data");

                dataStore.SyncData("warCooldowns", ref warCooldowns);

                dataStore.SyncData("alreadySaved", ref alreadySaved);

            }
            catch (Exception e)
            {
                Logger.log("error synchronizing data", e);
            }

        }

    }
}
