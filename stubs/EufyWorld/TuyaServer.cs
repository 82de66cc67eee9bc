namespace EufyWorld
{
    // placeholder: filled by its issue
    public class TuyaServer : IStartable
    {
        public TuyaServer(World world, WorldRobot robot) { }
        public string address { get { return string.Empty; } }
        public void Start() { }
        public void Dispose() { }
    }
}
