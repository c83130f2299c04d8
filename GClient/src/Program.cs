/// <summary>
/// Pins the working directory to the app folder, installs logging, then runs and disposes the game.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        GClient.Diagnostics.ClientLog.Install();
        using var game = new GClient.Game1();
        game.Run();
    }
}
