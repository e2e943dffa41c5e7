/*
 * The phases a workout can be in; ExercisingViewModel.State holds one of them.
 */
namespace Fitness.Models
{
    public enum WorkoutState
    {
        Loading,
        Playing,
        Paused,
        OnHold
    }
}
