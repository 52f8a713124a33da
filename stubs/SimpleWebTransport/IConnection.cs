// Stand-in for SimpleWebTransport's IConnection (JamesFrowen.SimpleWeb; the Unity package is not on any registry).
namespace JamesFrowen.SimpleWeb
{
    /// <summary>One client connection of a SimpleWebServer; Id is unique per server run.</summary>
    public interface IConnection
    {
        int Id { get; }
    }
}
