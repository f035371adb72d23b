namespace Brimerel.MIP.AI.AIServices
{
    /// <summary>
    /// Connection state and address of the service, as BaseAIService's IBaseAIService region holds them.
    /// </summary>
    public interface IBaseAIService
    {
        bool IsConnected { get; }
        bool IsPMSConnected { get; }
        void SetServerURI(string uri);
    }
}
