// Stand-in for the game's TaleWorlds.CampaignSystem assembly: kingdoms at war or peace, the campaign's
// events and the two diplomatic actions, with only the members that the module and the game's part use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem
{
    public interface IFaction
    {
        TextObject Name { get; }

        bool IsAtWarWith(IFaction other);
    }

    public class Kingdom : IFaction
    {
        readonly HashSet<IFaction> enemies = new HashSet<IFaction>();

        public TextObject Name { get; }

        public Kingdom(string name)
        {
            Name = new TextObject(name);
        }

        public bool IsAtWarWith(IFaction other) => enemies.Contains(other);

        // The module keys cooldowns by this string as well as by Name.
        public override string ToString() => Name.ToString();

        internal static void setWar(IFaction faction1, IFaction faction2, bool atWar)
        {
            foreach (var (kingdom, other) in new[] { (faction1, faction2), (faction2, faction1) })
            {
                if (atWar)
                    ((Kingdom)kingdom).enemies.Add(other);
                else
                    ((Kingdom)kingdom).enemies.Remove(other);
            }
        }
    }

    public class Settlement
    {
        public IFaction MapFaction { get; set; }
    }

    public class Hero
    {
        public static Hero MainHero { get; set; }

        public IFaction MapFaction { get; set; }

        public Settlement CurrentSettlement { get; set; }
    }

    public class Campaign : GameType
    {
        public List<Kingdom> Kingdoms { get; }

        public Campaign(IEnumerable<Kingdom> kingdoms)
        {
            Kingdoms = new List<Kingdom>(kingdoms);
            // A new campaign hears nothing that was registered for an earlier one.
            CampaignEvents.reset();
        }
    }

    public interface IDataStore
    {
        void SyncData<T>(string key, ref T data);
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase behavior) => CampaignBehaviors.Add(behavior);
    }

    public class CampaignEvent<TListener> where TListener : Delegate
    {
        readonly List<TListener> listeners = new List<TListener>();

        public void AddNonSerializedListener(object owner, TListener listener) => listeners.Add(listener);

        // Raised by the game's part; a listener added while it runs hears the next one.
        public void Invoke(params object[] arguments)
        {
            foreach (var listener in listeners.ToArray())
                listener.DynamicInvoke(arguments);
        }
    }

    public static class CampaignEvents
    {
        public static CampaignEvent<Action<CampaignGameStarter>> OnSessionLaunchedEvent { get; private set; }
        public static CampaignEvent<Action<IFaction, IFaction>> MakePeace { get; private set; }
        public static CampaignEvent<Action<IFaction, IFaction>> WarDeclared { get; private set; }
        public static CampaignEvent<Action> DailyTickEvent { get; private set; }

        static CampaignEvents() => reset();

        internal static void reset()
        {
            OnSessionLaunchedEvent = new CampaignEvent<Action<CampaignGameStarter>>();
            MakePeace = new CampaignEvent<Action<IFaction, IFaction>>();
            WarDeclared = new CampaignEvent<Action<IFaction, IFaction>>();
            DailyTickEvent = new CampaignEvent<Action>();
        }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class MakePeaceAction
    {
        public static void Apply(IFaction faction1, IFaction faction2)
        {
            Kingdom.setWar(faction1, faction2, false);
            CampaignEvents.MakePeace.Invoke(faction1, faction2);
        }
    }

    public static class DeclareWarAction
    {
        public static void Apply(IFaction faction1, IFaction faction2)
        {
            Kingdom.setWar(faction1, faction2, true);
            CampaignEvents.WarDeclared.Invoke(faction1, faction2);
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuCallbackArgs
    {
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns
{
    using TaleWorlds.CampaignSystem.GameMenus;

    public class PlayerTownVisitCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        // The village menu's hostile-action option is offered while the main hero is in a settlement.
        // Never inlined, so the module's Harmony postfix is seen by every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool game_menu_village_hostile_action_on_condition(MenuCallbackArgs args)
        {
            return Hero.MainHero?.CurrentSettlement != null;
        }
    }
}
