namespace EufyWorld
{
    // placeholder: filled by its issue
    public class CloudServer : IStartable
    {
        public CloudServer(World world, Broker broker) { }
        public string address { get { return string.Empty; } }
        public void Start() { }
        public void Dispose() { }
    }
}
