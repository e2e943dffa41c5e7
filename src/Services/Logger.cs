/*
 * Writes warnings to standard output, prefixed with "W/Fitness: ".
 */
namespace Fitness.Services
{
    public static class Logger
    {
        public static void Warn(string message)
        {
            System.Console.WriteLine($"W/Fitness: {message}");
        }
    }
}
