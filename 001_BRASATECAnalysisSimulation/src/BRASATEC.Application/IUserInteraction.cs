namespace BRASATEC.Application
{
    /// <summary>
    /// The caller's channel for interactive messages to the user; handed through to the analyses.
    /// </summary>
    public interface IUserInteraction
    {
    }
}
