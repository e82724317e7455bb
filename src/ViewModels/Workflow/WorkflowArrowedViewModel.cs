/*
 * Wraps a workflow and, only when that workflow implements IWorkflowArrowed, adds commands to jump
 * to a step and to finish, and copies the workflow's expanded state onto each step view model. For
 * any other workflow both commands stay null and WithSteppers is false, and the methods here check
 * that before using them. The event subscription made in the constructor is removed in OnDispose.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Workflow;
using System.Windows.Controls;

namespace Maps.Plugins.ViewModels.Workflow
{
    public sealed class WorkflowArrowedViewModel : WorkflowViewModel
    {
        private readonly IWorkflowArrowed workflowArrowed;

        /// <summary>
        /// True exactly when the constructor found an arrowed workflow, and therefore when both
        /// commands exist.
        /// </summary>
        public bool WithSteppers => workflowArrowed != null;

        public bool StepsExpanded => workflowArrowed != null && workflowArrowed.StepsExpanded;

        public IMapsCommand GoToStepCommand { get; }

        public IMapsCommand FinishCommand { get; }
     
        public WorkflowArrowedViewModel(IWorkflow workflow, IEnumerable<Control> stepControls) : base(workflow, stepControls)
        {
            if (workflow is IWorkflowArrowed)
            {
                workflowArrowed = workflow as IWorkflowArrowed;
                workflowArrowed.ExpandStepsChanged += ExpandStepsChanged;

                // Finishing moves to the next step and is enabled only on the last step while the
                // workflow reports that a next step is available.
                FinishCommand = new MapsCommand(
                    _ => ((IWorkflow)workflowArrowed).MoveNext(),
                    () => { return OnLastStep && ((IWorkflow)workflowArrowed).NextStepAvailable(); },
                    nameof(FinishCommand));

                // Any parameter that is not an IWorkflowArrowedStep is turned away by CanGoToStep.
                GoToStepCommand = new MapsCommand(
                    param => workflowArrowed.GoToStep(param as IWorkflowArrowedStep),
                    CanGoToStep,
                    nameof(GoToStepCommand));
            }
            
            // Raised after the constructor sets workflowArrowed, so bindings read the final value.
            OnPropertyChanged(nameof(WithSteppers));
        }
        
        protected override void OnDispose(bool disposing)
        {
            if (disposing && workflowArrowed != null)
            {
                workflowArrowed.ExpandStepsChanged -= ExpandStepsChanged;
            }

            base.OnDispose(disposing);
        }

        private bool CanGoToStep(object param)
        {
            if(!(param is IWorkflowArrowedStep))
            {
                return false;
            }

            return workflowArrowed.CanGoToStep((param as IWorkflowArrowedStep));
           
        }

        protected override void UpdateCanMoveNextPrevious()
        {
            base.UpdateCanMoveNextPrevious();

            // Guarded because the commands are null when the workflow is not arrowed.
            if (WithSteppers)
            {
                GoToStepCommand.RaiseCanExecuteChanged();
                FinishCommand.RaiseCanExecuteChanged();
            }
        }

     

        private void ExpandStepsChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(StepsExpanded));
            // Copies the workflow-wide expanded flag onto every step view model.
            foreach(WorkflowStepViewModel step in Steps)
            {
                step.IsExpanded = StepsExpanded;
            }

        }
    }
}
