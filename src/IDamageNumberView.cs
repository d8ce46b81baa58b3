namespace SulfurDamageNumbersMod
{
    /// <summary>
    /// What the manager's pool limits need of a view, whichever renderer draws it.
    /// </summary>
    internal interface IDamageNumberView
    {
        bool IsActive { get; }
        float StartTime { get; }
        void Stop();
    }
}
