using PerfectRandom.Sulfur.Core;

namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// Reads which phase the game is currently in.
    /// The GameManager and its gameState are managed by the game.
    /// </summary>
    internal static class GameStateProbe
    {
        /// <summary>
        /// No manager gives NoGame. Loading and Running map directly, and every other state becomes
        /// Other.
        /// </summary>
        public static GameplayPhase Read()
        {
            GameManager manager = StaticInstance<GameManager>.Instance;
            if (manager == null)
            {
                return GameplayPhase.NoGame;
            }

            GameState state = manager.gameState;
            if (state == GameState.Loading)
            {
                return GameplayPhase.Loading;
            }

            if (state == GameState.Running)
            {
                return GameplayPhase.Running;
            }

            return GameplayPhase.Other;
        }

        /// <summary>
        /// Checks only that a manager exists, not its state.
        /// </summary>
        public static bool HasGameManager
        {
            get { return StaticInstance<GameManager>.Instance != null; }
        }
    }
}
