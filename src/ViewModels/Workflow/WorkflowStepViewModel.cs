/*
 * Wraps an IWorkflowStep and its Control for binding, keeping its own current-step and expanded
 * flags. The completed and locked state lives on the step: setters write through to it, and the
 * step's CompletedChanged and LockedChanged events are turned into property-change notifications.
 * The constructor checks once whether the step is arrowed, which decides if the stepper icon and
 * position are read from it. OnDispose detaches both event handlers.
 */
using System;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.ViewModels.Workflow
{
    public class WorkflowStepViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigned in the constructor and never changed afterwards, so it always matches the
        /// step's type.
        /// </summary>
        private readonly bool isArrowed = false;

        private bool isCurrentStep;

        private bool isExpanded;

        public bool IsCurrentStep
        {
            get => isCurrentStep;
            set
            {
                isCurrentStep = value;
                OnPropertyChanged(nameof(IsCurrentStep));
            }
        }

        public IWorkflowStep Step { get; }

        public bool IsCompleted
        {
            get => Step.IsCompleted;
            set
            {
                Step.IsCompleted = value;
                OnPropertyChanged(nameof(IsCompleted));
            }
        }

        public bool IsLocked
        {
            get => Step.IsLocked;
            set
            {
                Step.IsLocked = value;
                OnPropertyChanged(nameof(IsLocked));
            }
        }

        public string Name => Step.Name;

        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// Null for plain steps. The cast cannot yield null here because Step is get-only and was
        /// checked when isArrowed was set.
        /// </summary>
        public string StepperIcon => isArrowed ? (Step as IWorkflowArrowedStep).ArrowedStepperResourceName : null;

        /// <summary>
        /// Plain steps report default(StepPosition).
        /// </summary>
        public StepPosition StepperPosition => isArrowed ? (Step as IWorkflowArrowedStep).Position : default(StepPosition);

        public Control Control { get; }

        public WorkflowStepViewModel(IWorkflowStep step, Control control)
        {
            Step = step;
            // These subscriptions let the step keep this view model reachable until OnDispose
            // removes them.
            Step.CompletedChanged += CompletedOrLockedChanged;
            Step.LockedChanged += CompletedOrLockedChanged;
            Control = control;
            isArrowed = step is IWorkflowArrowedStep;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing && Step != null)
            {
                Step.CompletedChanged -= CompletedOrLockedChanged;
                Step.LockedChanged -= CompletedOrLockedChanged;
            }
            
            base.OnDispose(disposing);
        }

        /// <summary>
        /// One handler serves both events and ignores the sender, so both properties are always
        /// re-raised together.
        /// </summary>
        private void CompletedOrLockedChanged(object sender, EventArgs eventArgs)
        {
            // Updates the IsCompleted/IsLocked properties in view model (since in Step there is no event for property changed)
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsLocked));
        }
    }
}
