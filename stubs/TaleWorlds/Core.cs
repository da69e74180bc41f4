// Stand-in for the game's TaleWorlds.Library, Core, Localization and MountAndBlade assemblies: only
// what the module calls, and what the game's part needs to drive it.
using System;

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        // The game's root folder; here the current directory.
        public static string Name => Environment.CurrentDirectory;
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        readonly string text;

        public TextObject(string text)
        {
            this.text = text;
        }

        public override string ToString() => text;

        public override bool Equals(object obj) => obj is TextObject other && other.text == text;

        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace TaleWorlds.Core
{
    public abstract class GameType
    {
    }

    public interface IGameStarter
    {
    }

    public class Game
    {
        public GameType GameType { get; }

        public Game(GameType gameType)
        {
            GameType = gameType;
        }
    }

    public class InformationMessage
    {
        public string Information { get; }

        public InformationMessage(string information)
        {
            Information = information;
        }
    }

    public static class InformationManager
    {
        // The game's on-screen message log; here standard output.
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarter)
        {
        }

        protected internal virtual void OnApplicationTick(float dt)
        {
        }
    }
}
