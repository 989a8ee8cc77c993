/*
 * A proxy server from the settings, with the login it needs when IsAuthenticationNeeded is set.
 */
namespace GoogleParser.Models
{
    public class Proxy
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool IsAuthenticationNeeded { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
