namespace MpvNet
{
    /// <summary>The program's single player and app state, reached from every window.</summary>
    public static class Global
    {
        public static readonly Player Player = new Player();
        public static readonly App App = new App();
    }
}
