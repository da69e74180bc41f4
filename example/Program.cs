// The game's part, to run the module by hand: it loads WarCooldown from Modules/WarCooldown under the
// current directory as the game does, then runs a campaign from commands typed on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace WarCooldown.Example
{
    /// <summary>
    /// Holds one campaign at a time; each run call carries out one command against it and returns
    /// the reply as text, so the same object serves both the console loop and the tests.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Created by reflection from the manifest; OnSubModuleLoad runs once here, and OnGameStart
        /// runs again on every start and load.
        /// </summary>
        readonly MBSubModuleBase module;

        /// <summary>
        /// Kept in the order added, and kept across start and load, so a reloaded campaign uses the
        /// current list rather than one from the save.
        /// </summary>
        readonly List<Kingdom> kingdoms = new List<Kingdom>();

        /// <summary>
        /// Replaced by the starter's list on each start or load; until then it is empty, so a save
        /// before start stores nothing.
        /// </summary>
        List<CampaignBehaviorBase> behaviors = new List<CampaignBehaviorBase>();

        // One store per behaviour, as a save keeps each behaviour's data apart.
        Dictionary<Type, SaveStore> savedStores;

        public static void Main()
        {
            var program = new Program();
            string line;
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(program.run(line));
        }

        public Program()
        {
            // The manifest names the module's assembly and its class; the build puts the assembly
            // beside this program.
            var subModule = XDocument.Load(Path.Combine(BasePath.Name, "Modules", "WarCooldown", "SubModule.xml"))
                .Root.Element("SubModules").Element("SubModule");
            // Element returns null for a missing element, so a manifest without the named element
            // throws NullReferenceException here, which nothing catches.
            string value(string name) => subModule.Element(name).Attribute("value").Value;
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, value("DLLName")));
            module = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(value("SubModuleClassType")));
            // The main hero belongs to the first kingdom added.
            Hero.MainHero = new Hero();
            module.OnSubModuleLoad();
        }

        public string run(string line)
        {
            // Empty entries are dropped, so repeated spaces are harmless; a blank line leaves no
            // words, FirstOrDefault gives null and the default branch answers.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "kingdom":
                        kingdoms.Add(new Kingdom(words[1]));
                        // ??= assigns only while unset, so later kingdoms never replace
                        // kingdoms[0].
                        Hero.MainHero.MapFaction ??= kingdoms[0];
                        return "kingdom " + words[1] + " added";
                    case "start":
                        // With no stores, each behaviour starts from its own defaults.
                        startCampaign(null);
                        return "campaign started";
                    case "war":
                        DeclareWarAction.Apply(kingdom(words[1]), kingdom(words[2]));
                        // The relation is read after the action's listeners have run, so it shows
                        // any change they made, such as a war undone at once.
                        return relation(words[1], words[2]);
                    case "peace":
                        MakePeaceAction.Apply(kingdom(words[1]), kingdom(words[2]));
                        return relation(words[1], words[2]);
                    case "day":
                        // A non-number throws FormatException and gets the usage reply; a negative
                        // count runs no ticks but is still echoed.
                        int days = int.Parse(words[1]);
                        for (int i = 0; i < days; i++)
                            CampaignEvents.DailyTickEvent.Invoke();
                        return days + " days passed";
                    case "raid":
                        Hero.MainHero.CurrentSettlement = new Settlement { MapFaction = kingdom(words[1]) };
                        // The reply reflects what this method returns when called, including any
                        // change the loaded module makes to it.
                        return new PlayerTownVisitCampaignBehavior().game_menu_village_hostile_action_on_condition(new MenuCallbackArgs())
                            ? "hostile action offered" : "no hostile action";
                    case "save":
                        save();
                        return "campaign saved";
                    case "load":
                        if (savedStores == null)
                            return "nothing saved";
                        startCampaign(savedStores);
                        return "campaign loaded";
                    default:
                        return "unknown command: " + line;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                return "usage: kingdom NAME | start | war A B | peace A B | day N | raid NAME | save | load";
            }
            catch (KeyNotFoundException e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// The first kingdom whose name matches wins.
        /// </summary>
        Kingdom kingdom(string name) => kingdoms.FirstOrDefault(k => k.Name.ToString() == name)
            ?? throw new KeyNotFoundException("unknown kingdom: " + name);

        string relation(string name1, string name2) =>
            name1 + " and " + name2 + (kingdom(name1).IsAtWarWith(kingdom(name2)) ? " are at war" : " are at peace");

        /// <summary>
        /// Each definer registers its types into static sets before any SyncData call, because
        /// copying refuses a class that has not been registered.
        /// </summary>
        void save()
        {
            // The save system learns the module's saveable types from its definers.
            foreach (var type in module.GetType().Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SaveableTypeDefiner))))
            {
                var definer = (SaveableTypeDefiner)Activator.CreateInstance(type);
                definer.DefineClassTypes();
                definer.DefineContainerDefinitions();
            }
            // A new dictionary each time, so load always restores the most recent save.
            savedStores = new Dictionary<Type, SaveStore>();
            foreach (var behavior in behaviors)
            {
                // IsSaving must be true while SyncData runs so values are written, and false
                // afterwards so the same store reads them back on load; a second behaviour of the
                // same type would overwrite the first.
                var store = new SaveStore { IsSaving = true };
                behavior.SyncData(store);
                store.IsSaving = false;
                savedStores[behavior.GetType()] = store;
            }
        }

        void startCampaign(Dictionary<Type, SaveStore> stores)
        {
            var starter = new CampaignGameStarter();
            // Constructing a Campaign clears every event's listeners, so this must come before
            // RegisterEvents, or the behaviours would be wiped out.
            module.OnGameStart(new Game(new Campaign(kingdoms)), starter);
            behaviors = starter.CampaignBehaviors;
            foreach (var behavior in behaviors)
            {
                behavior.RegisterEvents();
                // Each behaviour registers its events and then receives its saved data; the
                // session-launched event fires only after all of them are done.
                if (stores != null && stores.TryGetValue(behavior.GetType(), out var store))
                    behavior.SyncData(store);
            }
            CampaignEvents.OnSessionLaunchedEvent.Invoke(starter);
        }
    }
}
