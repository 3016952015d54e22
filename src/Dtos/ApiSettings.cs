/*
 * Holds the base address that both clients put in front of every request path.
 */
namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public class ApiSettings
    {        
        public string BaseUrl { get; set; }
    }
}
