namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// The game phase as GameStateProbe reads it.
    /// </summary>
    internal enum GameplayPhase
    {
        NoGame,
        Loading,
        Running,
        Other
    }
}
