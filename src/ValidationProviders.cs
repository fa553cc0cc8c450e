namespace MideDex.UniConfig
{
    /// <summary>
    /// System validates through the fire system's native library, Xsd against the schema alone.
    /// </summary>
    enum ValidationProviders
    {
        System,
        Xsd,
    }
}
