/*
 * A state enum with two values: Activated or Deactivated.
 */
namespace Fitness.Models
{
    public enum ScreenInteractionState
    {
        Activated,
        Deactivated
    }
}
