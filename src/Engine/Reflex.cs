namespace AutoVerk.Engine
{
    /// <summary>
    /// A condition that seizes control when it's met — danger, usually — without ending whatever was
    /// running.
    /// </summary>
    public abstract class Reflex
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Defaults to the type name in snake case; Description defaults to this.
        /// </summary>
        public virtual string Id => Skill.SnakeCase(GetType().Name);
        public virtual string Description => Id;

        /// <summary>The skill to run for this frame, or null when the situation doesn't apply.</summary>
        public abstract Skill Check();
    }
}
