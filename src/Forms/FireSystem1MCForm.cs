namespace MideDex.UniConfig.Forms
{
    /// <summary>
    /// The developer mode window of the System 7000-1MC: the same tools as the 7000M's.
    /// </summary>
    class FireSystem1MCForm : FireSystemMForm
    {
    }
}
