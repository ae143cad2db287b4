namespace AlvaLix
{
    /// <summary>The instrument's processor, which decides the loader commands and the remote path form.</summary>
    public enum MicroprocessorType
    {
        PR1,
        CF2
    }
}
