namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The outcome of screening a network-carried request: whether it was accepted,
    /// on which surface, and why.
    /// </summary>
    internal readonly struct NetworkCarriedRequestDecision
    {
        /// <summary>
        /// Values are stored as given; a null surface or reason is not replaced.
        /// </summary>
        internal NetworkCarriedRequestDecision(bool accepted, string surface, string reason)
        {
            Accepted = accepted;
            Surface = surface;
            Reason = reason;
        }

        internal bool Accepted { get; }
        internal string Surface { get; }
        internal string Reason { get; }
    }
}
