internal class Program
{
    /// <summary>
    /// The first class to start in the Program thread when running the main executable. 
    /// </summary>
    /// <param name="args">Trivial arguments for future development. </param>

    private static void Main(string[] args)
    {
        // The using declaration disposes the game and its graphics resources once Run returns.
        using var game = new StarmadeRemake.Game1();
        // Run blocks until the window closes or Exit is called.
        game.Run();
    }
}
