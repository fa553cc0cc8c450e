namespace MideDex.UniConfig
{
    /// <summary>
    /// The supported fire systems. History stores the value as a number.
    /// </summary>
    enum FireSystemTypes
    {
        S7000M,
        S70001MC,
    }
}
