/*
 * Distinguishes a client application from a service, for example in registry targets.
 */
namespace DORTAVO.Remoting
{
    /// <summary>
    /// アプリケーションの種類
    /// </summary>
    public enum ApplicationType
    {
        Client,
        Service,
    }
}
