/*
 * A view model that exposes the squat count, the workout state and user interface visibility to
 * bindings through INotifyPropertyChanged. Each SquatService.CountChanged event is passed on as a
 * SquatCount change, so bound views read Count again. State and IsUserInterfaceVisible raise a
 * notification only when their value actually changes.
 */
using Fitness.Models;
using Fitness.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fitness.ViewModels
{
    public class ExercisingViewModel : INotifyPropertyChanged
    {
        private WorkoutState state;
        private bool isUserInterfaceVisible;

        public ExercisingViewModel(SquatService squatService)
        {
            SquatService = squatService;
            SquatService.CountChanged += (sender, e) => OnPropertyChanged(nameof(SquatCount));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SquatService SquatService { get; }

        public int SquatCount => SquatService.Count;

        public WorkoutState State
        {
            get => state;
            set => Set(ref state, value);
        }

        public bool IsUserInterfaceVisible
        {
            get => isUserInterfaceVisible;
            set => Set(ref isUserInterfaceVisible, value);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, such as State, so the
        /// notification names the property that was set; assigning an equal value raises nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
