namespace EufyWorld
{
    // placeholder: filled by its issue
    public class Broker : IStartable
    {
        public Broker(World world) { }
        public string address { get { return string.Empty; } }
        public void Start() { }
        public void Dispose() { }
    }
}
